namespace eldeDor.App;

/// <summary>
/// How an update check ended, including when the host would not stop.
/// </summary>
internal enum UpdateCheckOutcome
{
    UpToDate,
    Ready,
    ReadyButDeclined,
    ApplyFailed,
    AlreadyChecking,
    UpdaterMissing,
    Refused,
    Failed,
    HostWouldNotStop,
    HostStillStopping,
}
