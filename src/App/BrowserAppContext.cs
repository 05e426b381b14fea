using eldeDor.Browser;
using eldeDor.Passwords;
using eldeDor.Storage;
using eldeDor.Ui;

namespace eldeDor.App;

/// <summary>
/// The browser's application: its windows, the tray icon, the window sessions kept between runs,
/// and the one orderly exit once the last window has closed.
/// </summary>
internal sealed class BrowserAppContext : ApplicationContext
{
    private readonly List<MainWindow> _windows = [];
    /// <summary>The sessions to reopen next time: the windows still open when the browser closed.</summary>
    private readonly List<WindowSession> _kept = [];
    private readonly NotifyIcon _tray;
    private MainWindow? _lastActive;
    private bool _exiting;
    private bool _ended;

    /// <param name="urls">Addresses handed to the program at its start; they open in a window of their own.</param>
    internal BrowserAppContext(IReadOnlyList<string> urls)
    {
        Current = this;
        _tray = new NotifyIcon
        {
            Text = "eldeDor",
            Icon = ProgramIcon(),
            ContextMenuStrip = AppMenu.Build(MenuPlace.Tray, () => _lastActive ?? _windows.LastOrDefault()),
            Visible = true,
        };

        var restored = false;
        if (Vault.Current.Settings.RestoreSession)
            foreach (var session in Vault.Current.WindowSessions)
            {
                var window = new MainWindow(session.Tabs);
                window.ApplyPlacement(session);
                window.SelectTab(session.ActiveTab);
                Show(window);
                restored = true;
            }
        if (urls.Count > 0 || !restored) OpenWindow(urls);
    }

    internal static BrowserAppContext? Current { get; private set; }

    internal IEnumerable<MainWindow> Windows => _windows.ToList();

    internal MainWindow OpenWindow(IEnumerable<string>? urls = null, bool isPrivate = false)
    {
        var window = new MainWindow(urls, isPrivate);
        Show(window);
        return window;
    }

    /// <summary>Takes a window into the application and shows it.</summary>
    internal void Show(MainWindow window)
    {
        _windows.Add(window);
        window.Activated += (_, _) => _lastActive = window;
        window.FormClosed += (_, _) => Closed(window);
        window.Show();
    }

    /// <summary>
    /// Called while the window's tabs are still alive. A window closed on its own while other
    /// windows stay is not reopened next time; the last one, and every window at Exit, is.
    /// </summary>
    internal void OnWindowClosing(MainWindow window)
    {
        if (window.IsPrivate) return;
        if (!_exiting && _windows.Any(w => !ReferenceEquals(w, window) && !w.IsPrivate)) return;
        if (window.CaptureSession() is { } session) _kept.Add(session);
        Vault.Current.SaveWindowSessions([.. _kept]);
    }

    /// <summary>The tray's Exit: every window closes, and the program ends.</summary>
    internal void ExitAll()
    {
        _exiting = true;
        foreach (var window in _windows.ToList()) window.Close();
        if (_windows.Count == 0) End();
    }

    private void Closed(MainWindow window)
    {
        _windows.Remove(window);
        if (ReferenceEquals(_lastActive, window)) _lastActive = null;
        if (_windows.Count == 0) End();
    }

    /// <summary>Once: everything the stores hold goes to disk, the vault key and a copied password are let go.</summary>
    private void End()
    {
        if (_ended) return;
        _ended = true;
        Vault.Current.FlushNow();
        HistoryStore.Current.FlushNow();
        FaviconStore.Current.FlushNow();
        BookmarkStore.FlushNow();
        DownloadCenter.FlushNow();
        PasswordStore.Shutdown();
        PasswordClipboard.ClearIfOurs();
        _tray.Visible = false;
        _tray.Dispose();
        Current = null;
        ExitThread();
    }

    private static Icon ProgramIcon()
    {
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
        catch (Exception) { return SystemIcons.Application; }
    }
}
