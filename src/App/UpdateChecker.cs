using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace eldeDor.App;

/// <summary>
/// The browser's half of the installed app's update.
///
/// <para>
/// eldeDor verifies nothing and installs nothing itself - that belongs to the separately installed
/// <c>psyUpdate</c> updater. This class asks the updater whether there is anything new, reads what it
/// staged, and hands a staged release over to it for installing.
/// </para>
///
/// <para>
/// The answer is read from the updater's <b>exit code</b>: 0 nothing new, 3 refused, 5 something new
/// staged for the next launch.
/// </para>
///
/// <para>
/// Without an updater nothing is checked, and a check reports <see cref="UpdateCheckOutcome.Unavailable"/>.
/// </para>
/// </summary>
internal static class UpdateChecker
{
    /// The channel manifest, which names the newest release.
    private const string ManifestUrl = "https://downloads.example/eldeDor.json";

    /// Where the installer of the newest release can be downloaded.
    internal const string DownloadUrl = "https://downloads.example/eldeDor_Setup.exe";

    /// how often the long-running browser asks whether there is anything new.
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// The least time the checking indicator stays lit, measured from the check's start, so a quick
    /// check can still be seen. A check that staged something is not held.
    private static readonly TimeSpan ShortestCheck = TimeSpan.FromMilliseconds(1500);

    /// How long a running headless host is given to stop before a hand-over.
    private static readonly TimeSpan HostStopTimeout = TimeSpan.FromSeconds(15);

    private static int _started; // checks once per process
    private static int _running; // an overlapping check is not started, only reported on
    private static int _handingOver; // one hand-over at a time
    internal static string UpdaterLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "psyUpdate", "psyUpdate.log");

    private const int ExitSuccess = 0;
    /// <summary>
    /// These values are the updater's exit codes. Any other code is treated as a failure.
    /// </summary>
    private const int ExitUpdateStaged = 5;
    private const int ExitRefused = 3;

    /// <summary>
    /// Whether a check is under way right now.
    /// </summary>
    internal static bool IsChecking => Volatile.Read(ref _running) != 0;

    /// <summary>
    /// The release a check is downloading right now: the manifest's version once the updater starts
    /// downloading it, null while nothing is - so the sidebar can say which build it is fetching rather
    /// than only that it is busy.
    /// </summary>
    private static string? _downloading;

    internal static string? DownloadingVersion => Volatile.Read(ref _downloading);

    private static int _lastClean; // whether the last completed check ended cleanly: 0 no, 1 yes

    /// <summary>
    /// Whether the last completed check exited cleanly, with nothing new or with a release staged.
    /// False before any check has run.
    /// </summary>
    internal static bool LastCheckWasClean => Volatile.Read(ref _lastClean) != 0;

    /// <summary>
    /// Raised after each check, since the staged release may have changed. A subscriber marshals onto
    /// the UI thread itself.
    /// </summary>
    internal static event Action? PendingChanged;

    /// <summary>
    /// Raised when a check begins or ends, or starts downloading a release. Same contract as
    /// <see cref="PendingChanged"/>: the subscriber marshals onto the UI thread itself.
    /// </summary>
    internal static event Action? CheckingChanged;

    /// <summary>
    /// The release the updater has staged that is newer than this build, or null.
    /// </summary>
    internal static StagedUpdate? PendingUpdate()
    {
        var marker = ReadMarker();
        return marker is not null && IsNewerThanRunning(marker.Version) ? marker : null;
    }

    /// <summary>
    /// The release a previous attempt to <b>apply</b> could not bring in, returned once and then
    /// cleared. Null when there is nothing failing to report.
    /// </summary>
    internal static string? TakeApplyFailureToReport() => Interlocked.Exchange(ref _failureToReport, null);

    private static string? _failureToReport;

    /// <summary>
    /// Whether the last attempt to apply the named release failed.
    /// </summary>
    /// <remarks>
    /// Keyed on the version the attempt failed for rather than a flag of its own, so moving past that
    /// release clears it for good and staging a <b>different</b> one does not inherit an old failure.
    /// </remarks>
    internal static bool ApplyFailedFor(string version) =>
        string.Equals(Storage.Vault.Current.Read(d => d.UpdateApplyFailed), version, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the named staged update can still be installed: it is neither declined nor already failed.
    /// </summary>
    internal static bool CanInstall([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] StagedUpdate? staged) =>
        staged is not null && !staged.Declined && !ApplyFailedFor(staged.Version);

    /// <summary>
    /// Sees whether the apply a previous launch started went through: if the attempted release is
    /// <b>still newer</b> than this build, it is remembered as failed unless the operator declined it;
    /// otherwise the record is cleared.
    /// </summary>
    internal static void EvaluateLastApplyAttempt()
    {
        var attempted = Storage.Vault.Current.Read(d => d.UpdateApplyAttempted);
        if (string.IsNullOrWhiteSpace(attempted)) return;

        // A version that does not parse counts as not newer, so it takes this path and clears the
        // record without flagging a failure.
        if (!IsNewerThanRunning(attempted))
        {
            // The running build is the attempted one or newer: the apply went through.
            Storage.Vault.Current.Update(d =>
            {
                d.UpdateApplyAttempted = null;
                d.UpdateApplyFailed = null;
            });
            return;
        }

        // A release the operator declined is not a failed apply.
        var marker = ReadMarker();
        // The decline only counts for the same release. A marker that has since moved on to
        // another version does not excuse the attempted one.
        var declined = marker is not null && marker.Declined &&
                       string.Equals(marker.Version, attempted, StringComparison.OrdinalIgnoreCase);

        // The attempt record is cleared in either case, so a release is evaluated only on the
        // launch straight after its hand-over.
        Storage.Vault.Current.Update(d =>
        {
            d.UpdateApplyAttempted = null;
            d.UpdateApplyFailed = declined ? null : attempted;
        });

        // The failure is held in memory only for this launch. The persisted UpdateApplyFailed is
        // what keeps the release from being offered again on later launches.
        if (!declined) Volatile.Write(ref _failureToReport, attempted);
    }

    /// <summary>
    /// The updater's staging marker, under a folder of <b>psyUpdate's own</b> rather than this
    /// browser's, because the updater writes it and the browser only reads it.
    /// </summary>
    private static string MarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "psyUpdate", "staged", "eldeDor.json");

    /// <summary>
    /// Where the machine's updater is installed, under Program Files. ELDEDOR_UPDATER, when set,
    /// names it instead (Program Files is empty under Mono).
    /// </summary>
    private static string UpdaterPath => Environment.GetEnvironmentVariable("ELDEDOR_UPDATER") is { Length: > 0 } updater ? updater : Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "psyUpdate", "psyUpdate.exe");

    /// <summary>
    /// Hands the staged release to the updater to install once this browser has exited. Only one
    /// hand-over runs at a time.
    /// </summary>
    internal static HandOverResult TryHandOverToUpdater()
    {
        // The exchange sets the flag and tests it in one step, so two callers racing here cannot
        // both get past it.
        if (Interlocked.Exchange(ref _handingOver, 1) != 0) return HandOverResult.AlreadyUnderway;
        var result = HandOverResult.NotHandedOver;

        try
        {
            result = HandOver();
            return result;
        }
        finally
        {
            // Only a hand-over that did not happen can be tried again. Once the updater has been told
            // to apply, this browser is on its way out.
            if (result is not HandOverResult.HandedOver) Volatile.Write(ref _handingOver, 0);
        }
    }

    private static HandOverResult HandOver()
    {
        try
        {
            var staged = ReadMarker();
            if (staged is null) return HandOverResult.NotHandedOver;
            if (staged.Declined) return HandOverResult.NotHandedOver;

            if (!IsNewerThanRunning(staged.Version)) return HandOverResult.NotHandedOver;

            // The updater has to be installed to take the release over.
            var updater = UpdaterPath;
            if (!File.Exists(updater)) return HandOverResult.NotHandedOver;

            // An updater that cannot be opened for reading is not started.
            try
            {
                // The handle is opened and dropped at once. This only proves the file is readable
                // before anything is stopped.
                using var _ = File.Open(updater, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
            }
            catch (IOException)
            {
                return HandOverResult.NotHandedOver;
            }
            catch (UnauthorizedAccessException)
            {
                return HandOverResult.NotHandedOver;
            }

            // A running headless host has to stop first; the updater then waits for THIS process to
            // exit before it installs.
            switch (Headless.HostStopper.StopRunningHost(HostStopTimeout))
            {
                // These two outcomes abort the hand-over. Any other outcome falls through to
                // starting the updater.
                case Headless.HostStopOutcome.StillStopping:
                    return HandOverResult.HostStillStopping;
                case Headless.HostStopOutcome.NotAsked:
                    return HandOverResult.HostWouldNotStop;
            }

            var psi = NewUpdaterStart(updater, "apply");
            // Passing this process's id lets the updater wait for the browser to exit before
            // replacing its files.
            psi.ArgumentList.Add("--waitForPid");
            psi.ArgumentList.Add(Environment.ProcessId.ToString());

            // The attempt is recorded before this browser exits, so the next launch can tell whether
            // the apply went through.
            using (var process = Process.Start(psi))
            {
                // This is written only after Process.Start returned, and FlushNow makes it durable
                // before the browser exits. A crash before the flush leaves no attempt recorded,
                // so the next launch reports no failure.
                Storage.Vault.Current.Update(d => d.UpdateApplyAttempted = staged.Version);
                Storage.Vault.Current.FlushNow();
                return HandOverResult.HandedOver;
            }
        }
        catch (Exception)
        {
            return HandOverResult.NotHandedOver;
        }
    }

    /// <summary>
    /// Starts the background loop once. Safe to call from every startup path; only the first call does
    /// anything, and every call after it is one interlocked exchange.
    /// </summary>
    internal static void TryStartOncePerProcess()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;

        Task.Run(async () =>
        {
            while (RunBackgroundCheck())
                await Task.Delay(CheckInterval);
        });
    }

    /// <summary>
    /// One background pass: a check, then the archive capture and notification. Returns whether to
    /// check again later, which is false when the updater could not be run or the device was refused.
    /// </summary>
    private static bool RunBackgroundCheck()
    {
        // A pass that finds a check already running skips this round but still returns true, so
        // the background loop keeps its schedule.
        if (Interlocked.Exchange(ref _running, 1) != 0) return true;

        int? exit = null;
        var startedAt = Stopwatch.GetTimestamp();
        RaiseCheckingChanged();
        try
        {
            exit = RunCheck();
        }
        finally
        {
            // See ShortestCheck.
            var rest = Linger(startedAt, exit);
            // The background pass runs on a pool thread, so sleeping here blocks only that worker.
            // The delay runs before _running is cleared, so the indicator stays lit for the full
            // time.
            if (rest > TimeSpan.Zero) Thread.Sleep(rest);
            MarkClean(exit);
            // _running is cleared before the marker is read and PendingChanged is raised. A new
            // check could start in that gap, but it only re-reads the same marker.
            Volatile.Write(ref _running, 0);
            RaiseCheckingChanged();
        }

        // This runs after the indicator has gone out, so a slow capture does not keep the sidebar
        // showing a check in progress.
        VersionArchive.Capture(ReadMarker()?.SetupPath);
        RaisePendingChanged();
        // Only exit 3 or a missing or unstartable updater ends the loop. Any other exit code,
        // including an unknown failure, keeps the six-hourly retry going.
        return exit is not (null or ExitRefused);
    }

    /// <summary>
    /// An interactive check, for the Updates button: the same single-runner guarantee as the background
    /// one, but the caller gets the result back.
    /// </summary>
    internal static async Task<UpdateCheckResult> CheckNowAsync()
    {
        if (Interlocked.Exchange(ref _running, 1) != 0)
            return new UpdateCheckResult(UpdateCheckOutcome.AlreadyChecking, AppInfo.Version, 0);

        var startedAt = Stopwatch.GetTimestamp();
        RaiseCheckingChanged();
        int? exit = null;
        try
        {
            // The check is slow - a process and possibly a download - so it runs on a worker rather
            // than from the window's own thread. Null means the updater could not be started.
            exit = await Task.Run(RunCheck);
        }
        finally
        {
            // This waits without blocking a thread, unlike the background pass, because this call
            // may come from the window's own thread.
            var rest = Linger(startedAt, exit);
            if (rest > TimeSpan.Zero) await Task.Delay(rest); // the sidebar's indicator - see ShortestCheck
            MarkClean(exit);
            Volatile.Write(ref _running, 0);
            RaiseCheckingChanged();
        }

        VersionArchive.Capture(ReadMarker()?.SetupPath);
        RaisePendingChanged();
        return Interpret(exit);
    }

    /// <summary>
    /// How much longer to keep a check's indicator lit so it shows for at least
    /// <see cref="ShortestCheck"/> from the start. Zero for a check that staged something, and once
    /// that time is behind it.
    /// </summary>
    private static TimeSpan Linger(long startedAt, int? exit) =>
        exit is ExitUpdateStaged
            ? TimeSpan.Zero
            : ShortestCheck - Stopwatch.GetElapsedTime(startedAt);

    /// <summary>Tells the subscribers the staged release may have changed, without letting a handler
    /// throw back into the loop they were called from.</summary>
    private static void RaisePendingChanged()
    {
        // Handlers are invoked on the checking thread. An exception from one is swallowed and
        // stops later subscribers for this raise only.
        try { PendingChanged?.Invoke(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Records whether the last check came back clean: exit 0 or 5.
    /// </summary>
    private static void MarkClean(int? exit) => Volatile.Write(ref _lastClean,
        exit is ExitSuccess or ExitUpdateStaged ? 1 : 0);

    private static void RaiseCheckingChanged()
    {
        try { CheckingChanged?.Invoke(); }
        catch (Exception) { }
    }

    // ---- outcome ------------------------------------------------------------

    /// <summary>
    /// Reads the check's result off its exit code, and off whether the updater is even there to ask.
    /// </summary>
    /// <remarks>
    /// Without an exit code the updater is either missing, which reads as unavailable, or could not
    /// be started, which reads as a failure.
    /// </remarks>
    private static UpdateCheckResult Interpret(int? exit)
    {
        // An updater that cannot be found reads as Unavailable. One that exists but would not
        // start reads as Failed.
        if (exit is null)
            return new UpdateCheckResult(File.Exists(UpdaterPath) ? UpdateCheckOutcome.Failed : UpdateCheckOutcome.Unavailable,
                                         AppInfo.Version, 0);

        // A newer staged release is reported whatever the exit code was, since the marker may name it
        // after either a clean exit or a staging one.
        var marker = ReadMarker();
        // A marker newer than this build wins over the exit code. Even exit 3 or an unknown code
        // reports the staged release, with declined checked first and then a failed apply.
        if (marker is not null && IsNewerThanRunning(marker.Version))
            return new UpdateCheckResult(marker.Declined ? UpdateCheckOutcome.UpdateDeclined :
                                         ApplyFailedFor(marker.Version) ? UpdateCheckOutcome.ApplyFailed :
                                         UpdateCheckOutcome.UpdateStaged, marker.Version, exit.Value);

        // Exit 5 with no newer marker, for example an unreadable marker, still reads as up to date
        // rather than as a failure.
        var outcome = exit is ExitSuccess or ExitUpdateStaged ? UpdateCheckOutcome.UpToDate
                    : exit is ExitRefused ? UpdateCheckOutcome.Refused
                    : UpdateCheckOutcome.Failed;

        return new UpdateCheckResult(outcome, AppInfo.Version, exit.Value);
    }

    /// <summary>
    /// Runs one check and returns the updater's exit code, or null if it could not be started. The
    /// updater's stdout is read for the release it is downloading, which the Updates button names
    /// while it works. Nothing here logs that output: psyUpdate writes its own <c>psyUpdate.log</c>.
    /// </summary>
    private static int? RunCheck()
    {
        try
        {
            var updater = UpdaterPath;
            if (!File.Exists(updater)) return null;

            var psi = NewUpdaterStart(updater, "check");
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;

            using var process = Process.Start(psi);
            if (process is null) return null;

            string? manifest = null;
            process.OutputDataReceived += (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;

                // The manifest line names the release this check is about; a later download line means
                // that release is being fetched.
                const string manifestPrefix = "INFO: Manifest ";
                var at = e.Data.IndexOf(manifestPrefix, StringComparison.Ordinal);
                if (at >= 0)
                {
                    var rest = e.Data[(at + manifestPrefix.Length)..];
                    var comma = rest.IndexOf(',');
                    // A manifest line with no comma, or with the comma first, clears the name, so
                    // a later download line is not attributed to an earlier release.
                    manifest = comma > 0 ? ForDisplay(rest[..comma].Trim()) : null;
                    return;
                }

                // Download lines seen before any manifest line are ignored, so DownloadingVersion
                // is only ever a manifest's version.
                if (manifest is null) return;

                const string downloading = "INFO: Downloading ";
                if (e.Data.IndexOf(downloading, StringComparison.Ordinal) < 0) return;

                Volatile.Write(ref _downloading, manifest);
                RaiseCheckingChanged();
            };
            // Standard error is redirected and must be read, otherwise the updater could block
            // once the pipe buffer fills. Its contents are discarded.
            process.ErrorDataReceived += (_, _) => { /* drained, not logged */ };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous output handlers to
            // finish, so _downloading is not written after the finally clears it.
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // This is cleared on every exit path, including failure, so the sidebar never names a
            // download from a finished check.
            Volatile.Write(ref _downloading, null);
        }
    }

    /// <summary>Trims a release version to its display form, dropping trailing zero components.</summary>
    private static string ForDisplay(string version) =>
        Version.TryParse(Normalise(version), out var v)
            ? v.Revision > 0 ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}"
              : v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}"
              : $"{v.Major}.{v.Minor}"
            : version;

    /// <summary>
    /// The updater's start info, shared by a check and an apply: no window, and the channel and the
    /// install it works on.
    /// </summary>
    private static ProcessStartInfo NewUpdaterStart(string updater, string mode)
    {
        var psi = new ProcessStartInfo
        {
            FileName = updater,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(updater)!,
        };
        psi.ArgumentList.Add("--mode");
        psi.ArgumentList.Add(mode);
        psi.ArgumentList.Add("--manifestUrl");
        psi.ArgumentList.Add(ManifestUrl);
        psi.ArgumentList.Add("--installDir");
        // The trailing backslash is trimmed, so a quoted path argument does not end in an escaped
        // quote.
        psi.ArgumentList.Add(AppContext.BaseDirectory.TrimEnd('\\'));
        psi.ArgumentList.Add("--exe");
        psi.ArgumentList.Add("eldeDor.exe");
        return psi;
    }

    private static StagedUpdate? ReadMarker()
    {
        var path = MarkerPath;
        if (!File.Exists(path)) return null;

        try
        {
            // A marker that holds JSON null deserializes to null, which is the same as having no
            // marker.
            return System.Text.Json.JsonSerializer.Deserialize(File.ReadAllText(path), StagedUpdateJson.Default.StagedUpdate);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException)
        {
            // A marker that cannot be read is treated as absent rather than aborting the check.
            return null;
        }
    }

    /// <summary>Whether a staged release is newer than the one running; never nags for an older one.</summary>
    private static bool IsNewerThanRunning(string stagedVersion)
    {
        if (!Version.TryParse(Normalise(stagedVersion), out var staged)) return false;
        // When the running version cannot be parsed, nothing is ever newer, so no release is
        // offered or handed over.
        if (!Version.TryParse(Normalise(AppInfo.Version), out var running)) return false;
        return staged > running;
    }

    /// <summary>Version.TryParse wants at least two components; a marker must not be read as unparseable for that.</summary>
    private static string Normalise(string v) => v.Contains('.') ? v : v + ".0";
}

/// <summary>
/// The result of one user-initiated check: what happened, and which release it is about.
/// </summary>
/// <param name="Outcome">What the check came to.</param>
/// <param name="Version">
/// The staged release when a newer one was found, otherwise this build's version.
/// </param>
/// <param name="ExitCode">
/// The updater's exit code, or 0 when the updater could not be started or no check was run.
/// </param>
internal readonly record struct UpdateCheckResult(UpdateCheckOutcome Outcome, string Version, int ExitCode);

/// <summary>
/// The staging marker psyUpdate writes for a downloaded release.
/// </summary>
internal sealed class StagedUpdate
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("setupPath")]
    public string SetupPath { get; set; } = "";

    /// <summary>
    /// The operator declined this exact release, so it is not offered again.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("declined")]
    public bool Declined { get; set; }
}

/// <summary>Reads the staging marker without reflection.</summary>
[System.Text.Json.Serialization.JsonSerializable(typeof(StagedUpdate))]
internal sealed partial class StagedUpdateJson : System.Text.Json.Serialization.JsonSerializerContext
{
}
