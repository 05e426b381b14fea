namespace eldeDor.Headless;

/// <summary>
/// Lists the four states a headless instance passes through.
/// </summary>
internal enum InstanceState { Loading, Ready, Crashed, Closed }
