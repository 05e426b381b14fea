namespace eldeDor.Headless;

/// <summary>
/// Lists the three outcomes of asking a host to stop.
/// </summary>
internal enum HostStopOutcome { Gone, StillStopping, NotAsked }
