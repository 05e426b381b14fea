/*
 * Builds the update menu item's label and enabled state from UpdateChecker's state, and runs the
 * update action. Run installs a staged update straight away when a window is given and the update
 * can be installed; otherwise it runs a check and reports the outcome in a message box, offering a
 * restart when the check staged one. RestartToInstall confirms, asks UpdateChecker to hand over,
 * and on success closes the windows through BrowserAppContext, or calls Application.Exit when
 * there is no context. Every message goes through Say.
 */
using eldeDor.Ui;
using static eldeDor.App.Locale;

namespace eldeDor.App;

/// <summary>What the menus and the tab strip's badge say and do about updates, over UpdateChecker.</summary>
internal static class UpdatePrompt
{
    private const string Caption = "eldeDor";

    /// <summary>
    /// While a check runs, the label shows the version being downloaded if UpdateChecker names one,
    /// else "Checking…". Otherwise it offers the restart only when a pending update exists and
    /// CanInstall accepts it, and falls back to "Check for updates".
    /// </summary>
    internal static string MenuLabel =>
        UpdateChecker.IsChecking
            ? UpdateChecker.DownloadingVersion is { } downloading ? T("Downloading v{version}…", ("version", downloading)) : T("Checking…")
            : UpdateChecker.PendingUpdate() is { } staged && UpdateChecker.CanInstall(staged)
                ? T("Restart to update to v{version}", ("version", staged.Version))
                : T("Check for updates");

    /// <summary>
    /// The item is greyed out during a check; Run still has its own message for the AlreadyChecking
    /// outcome.
    /// </summary>
    internal static bool MenuEnabled => !UpdateChecker.IsChecking;

    /// <summary>Installs what is staged, or checks now and says how the check ended.</summary>
    internal static async void Run(MainWindow? window)
    {
        // Without a window, a staged update is not installed here, because RestartToInstall needs
        // a window; a fresh check runs instead.
        if (window is not null && UpdateChecker.CanInstall(UpdateChecker.PendingUpdate()))
        {
            RestartToInstall(window);
            return;
        }
        // Run is async void, so the window may close while this awaits; the IsDisposed checks
        // below and in Say cover that.
        var result = await UpdateChecker.CheckNowAsync();
        // Cast to object so the tuple matches the (string, object) placeholder parameters.
        var version = ("version", (object)result.Version);
        var text = result.Outcome switch
        {
            UpdateCheckOutcome.UpToDate => T("eldeDor {version} is up to date.", version),
            UpdateCheckOutcome.UpdateStaged => T("eldeDor {version} is downloaded and ready to install.", version),
            UpdateCheckOutcome.UpdateDeclined => T("eldeDor {version} is available, but it was declined for this computer.", version),
            UpdateCheckOutcome.ApplyFailed => T("eldeDor {version} could not be installed last time, so it is not offered again.", version),
            UpdateCheckOutcome.AlreadyChecking => T("A check for updates is already running."),
            UpdateCheckOutcome.Unavailable => T("The updater is not installed, so eldeDor cannot look for updates."),
            UpdateCheckOutcome.Refused => T("The updater refused to look for updates."),
            _ => T("The check for updates failed. Try again later."),
        };
        // Only a freshly staged update with a live window offers a restart; Yes leads to
        // RestartToInstall, which asks its own confirmation before handing over.
        if (result.Outcome == UpdateCheckOutcome.UpdateStaged && window is not null && !window.IsDisposed)
        {
            if (Say(window, text + " " + T("Restart now to install it?"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                RestartToInstall(window);
            return;
        }
        Say(window, text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Confirms, then hands over to the updater; the browser exits so that it can install.</summary>
    internal static void RestartToInstall(MainWindow window)
    {
        // Re-reads the pending update instead of trusting the caller, and returns silently when
        // nothing can be installed.
        var staged = UpdateChecker.PendingUpdate();
        if (!UpdateChecker.CanInstall(staged)) return;
        if (Say(window, T("Close eldeDor and install version {version}? Your windows open again afterwards.", ("version", staged.Version)),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Null means the updater took over; every other result becomes the warning shown below.
        var failure = UpdateChecker.TryHandOverToUpdater() switch
        {
            HandOverResult.HandedOver => null,
            HandOverResult.HostWouldNotStop => T("A headless eldeDor host is running and could not be asked to stop, so the update was not installed."),
            HandOverResult.HostStillStopping => T("A headless eldeDor host is still stopping. Try again in a moment."),
            HandOverResult.AlreadyUnderway => T("The update is already being installed."),
            _ => T("The updater could not be started, so the update was not installed."),
        };
        if (failure is null)
        {
            // ExitAll sets the exiting flag, so each non-private window's session is kept as it
            // closes and reopens after the install.
            if (BrowserAppContext.Current is { } app) app.ExitAll();
            else Application.Exit();
            return;
        }
        Say(window, failure, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>Says, on the first start after it, that the updater could not install a version.</summary>
    internal static void ReportApplyFailure(MainWindow window, string version) =>
        Say(window, T("eldeDor {version} could not be installed. This version keeps running, and that update is not offered again.", ("version", version)),
            MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// A null or disposed window falls back to an unowned box; BoxOptions adds the right-to-left
    /// flags.
    /// </summary>
    private static DialogResult Say(MainWindow? window, string text, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        window is { IsDisposed: false }
            ? MessageBox.Show(window, text, Caption, buttons, icon, MessageBoxDefaultButton.Button1, BoxOptions)
            : MessageBox.Show(text, Caption, buttons, icon, MessageBoxDefaultButton.Button1, BoxOptions);
}
