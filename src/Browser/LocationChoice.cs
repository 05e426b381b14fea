namespace eldeDor.Browser;

/// <summary>
/// Lists the four choices a location prompt can be answered with.
/// </summary>
internal enum LocationChoice { Dismissed, Once, Always, Never }
