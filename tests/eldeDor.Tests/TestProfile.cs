using System.Runtime.CompilerServices;
using eldeDor.App;
using eldeDor.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eldeDor.Tests;

/// <summary>
/// Points the profile at a fresh temporary folder before any store or AppInfo member is touched,
/// and leaves there a vault in the older format, as an earlier build would have.
/// </summary>
internal static class TestProfile
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "eldeDor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("ELDEDOR_PASSWORDMAP_API", PasswordMapServer.Api);
        // An exception in a window's handler fails its test, rather than waiting on an error dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        ProtectedJsonFile.Save(AppInfo.VaultPath, new VaultData
        {
            LegacyLastLocation = "https://legacy.example/last",
            LegacyWinX = 10, LegacyWinY = 20, LegacyWinW = 800, LegacyWinH = 600,
            LegacyWindowState = FormWindowState.Maximized,
            LegacyHistory = ["https://legacy.example/one", "https://legacy.example/two"],
        });
        eldeDor.Browser.CefBootstrap.Initialize();

        // The desktop's handler registry: eldetest: links and folders go to a script that notes what it was handed.
        Directory.CreateDirectory(Path.Combine(Root, "data", "applications"));
        File.WriteAllText(Path.Combine(Root, "opened.sh"), $"echo \"$1\" > '{Opened}'\n");
        File.WriteAllText(Path.Combine(Root, "data", "applications", "eldetest.desktop"),
            $"[Desktop Entry]\nType=Application\nName=Elde Test\nExec=sh {Root}/opened.sh %u\n");
        File.WriteAllText(Path.Combine(Root, "config", "mimeapps.list"),
            "[Default Applications]\nx-scheme-handler/eldetest=eldetest.desktop\ninode/directory=eldetest.desktop\n");

        // The first touch of the stores migrates that vault; seen here, before any test can change
        // history or the window sessions.
        LegacySessions = Vault.Current.WindowSessions;
        _ = HistoryStore.Current;
        for (var i = 0; i < 50 && !MigratedHistoryWritten; i++)
        {
            Thread.Sleep(100);
            MigratedHistoryWritten = File.Exists(AppInfo.HistoryPath)
                && ProtectedJsonFile.Load<HistoryData>(AppInfo.HistoryPath).Entries.Any(e => e.Url == "https://legacy.example/two");
        }
    }

    internal static List<WindowSession> LegacySessions = [];

    /// <summary>Whether the migrated history reached its file with nothing recorded after it.</summary>
    internal static bool MigratedHistoryWritten;

    /// <summary>
    /// Runs act on the next dialog with this title once it is up. One that never comes closes
    /// whatever modal window stands instead, so the test fails rather than waits forever.
    /// </summary>
    internal static void OnDialog(string title, Action<Form> act)
    {
        var started = Environment.TickCount;
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (dialog is null && Environment.TickCount - started < 15000) return;
            timer.Dispose();
            if (dialog is not null) act(dialog);
            else foreach (var modal in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) modal.Close();
        };
        timer.Start();
    }

    private static readonly string Opened = Path.Combine(Root, "opened");

    /// <summary>Waits until the desktop has been handed this address or folder.</summary>
    internal static void WaitOpened(string target)
    {
        WaitFor(() => File.Exists(Opened) && File.ReadAllText(Opened).Trim() == target);
        File.Delete(Opened);
    }

    /// <summary>Waits, pumping this thread's messages, for a store's write, a page, a window or a process to get there.</summary>
    internal static void WaitFor(Func<bool> done, int seconds = 20)
    {
        for (var i = 0; i < seconds * 50 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done());
    }

    /// <summary>The first control under root, root included, of this type that matches.</summary>
    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root is T found && match(found) ? found : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c is not null)!;

    /// <summary>A key pressed in the control, as the keyboard delivers it.</summary>
    internal static void Press(Control control, Keys key) =>
        typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(control, [new KeyEventArgs(key)]);
}
