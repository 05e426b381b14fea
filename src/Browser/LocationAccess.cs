namespace eldeDor.Browser;

/// <summary>
/// Lists the three answers a location access check can give.
/// </summary>
internal enum LocationAccess { Allowed, Refused, Unavailable }
