/*
 * Lists the ten outcomes an update check can end in.
 */
namespace eldeDor.App;

internal enum UpdateCheckOutcome
{
    UpToDate,
    UpdateStaged,
    UpdateDeclined,
    ApplyFailed,
    AlreadyChecking,
    Unavailable,
    Refused,
    Failed,
    HostWouldNotStop,
    HostStillStopping,
}
