/*
 * Runs the browser's main window end to end. Each test starts from a fresh BrowserAppContext whose
 * first window has finished loading the about page. It then acts through the window's own methods
 * and shortcuts, through private members reached by reflection, or through real keys and clicks
 * sent with xdotool. It polls with WaitFor until the tabs, the stores or the vault reach the
 * expected state. Pages come from Served, a small HttpListener on a loopback port. Several tests
 * put the vault settings they change back in finally blocks, since the vault outlives each test,
 * and Dispose exits every window and waits until none remain.
 */
using System.Net;
using System.Reflection;
using eldeDor.App;
using eldeDor.Browser;
using eldeDor.Passwords;
using eldeDor.Storage;
using eldeDor.Ui;
using static eldeDor.Tests.TestProfile;

namespace eldeDor.Tests;

/// <summary>The window jobs, through MainWindow as BrowserAppContext creates it, with the message loop pumped here.</summary>
public class WindowTests : IDisposable
{
    /// <summary>
    /// Not readonly because the restart test replaces the context; Dispose then exits whichever
    /// context is current.
    /// </summary>
    private BrowserAppContext _app;

    public WindowTests()
    {
        // Pinned before the context is built, so every test begins with one tab on the about page,
        // no restored session and zoom level 0.
        Vault.Current.Update(d =>
        {
            d.Settings.RestoreSession = false;
            d.Settings.Homepage = "eldedor://about/";
            d.Settings.NewTabPage = "about:blank";
            d.CurrentZoomLevel = 0;
        });
        _app = new BrowserAppContext([]);
        // Blocks until the homepage has finished loading and shows text, so no test races the
        // first load.
        WaitFor(() => Window.Active is { IsLoading: false, Url: "eldedor://about/" } tab && tab.Control.Text.Length > 0);
    }

    public void Dispose()
    {
        // Closing is only requested here; the wait below keeps the next test's context from
        // meeting windows that are still closing.
        _app.ExitAll();
        WaitFor(() => !_app.Windows.Any());
    }

    /// <summary>
    /// Always the first window in the list, even after a test opens more windows.
    /// </summary>
    private MainWindow Window => _app.Windows.First();

    /// <summary>Types into the address field and presses Enter, as a user does.</summary>
    private void Type(MainWindow window, string text)
    {
        // Found by accessible name; Press then delivers Enter to the box itself, without the
        // display.
        var box = Find<TextBox>(window, b => b.AccessibleName == "Address and search");
        box.Text = text;
        Press(box, Keys.Enter);
    }

    /// <summary>
    /// Waits until the engine has settled on the address, then pumps once more so the control's
    /// text catches up before it is checked.
    /// </summary>
    private void Shown(string url)
    {
        WaitFor(() => Settled(Window.Active!, url));
        Application.DoEvents();
        Assert.NotEmpty(Window.Active!.Control.Text);
    }

    /// <summary>The engine has committed and finished this address; the tab's own Url is set before the load starts.</summary>
    private static bool Settled(BrowserTab tab, string url) =>
        !tab.IsLoading && tab.Url == url && tab.Control is CefSharp.WinForms.ChromiumWebBrowser { IsBrowserInitialized: true } web && web.GetBrowser().MainFrame.Url == url;

    [Fact]
    public void TheWindowOpensHomeAndTypedTextLoadsOrSearches()
    {
        Assert.Contains(AppInfo.Version, Window.Active!.Control.Text);
        Type(Window, "history");
        Shown("eldedor://history/");
        // The template now points at a loopback port; the test expects the load to fail, so the
        // tab's title becomes "Cannot open page".
        Vault.Current.Update(d => d.Settings.SearchTemplate = "http://127.0.0.1:9/?q={q}");
        try
        {
            Type(Window, "two words");
            // The {q} slot receives the escaped text: "two words" becomes two%20words.
            WaitFor(() => Window.Active!.Url == "http://127.0.0.1:9/?q=two%20words" && Window.Active.Title == "Cannot open page");
        }
        finally { Vault.Current.Update(d => d.Settings.SearchTemplate = "https://duckduckgo.com/?q={q}"); }
    }

    /// <summary>
    /// Both pages are visited first so history holds them, and a partial address then matches
    /// exactly one suggestion.
    /// </summary>
    [Fact]
    public void ASuggestionIsTakenWithDownAndEnterOrWithAClick()
    {
        // Two servers on different ports, so each typed host:port matches only its own history
        // entry.
        using var first = Serve("<title>first</title>one");
        using var second = Serve("<title>second</title>two");
        Type(Window, first.Url);
        Shown(first.Url);
        Type(Window, second.Url);
        Shown(second.Url);
        var box = Find<TextBox>(Window, b => b.AccessibleName == "Address and search");
        var list = Find<ListBox>(Window, _ => true);
        void Suggest(string url)
        {
            box.Focus();
            box.Text = url.Substring("http://".Length, url.Length - "http://".Length - 1);
            WaitFor(() => list.Visible && list.Items.Count == 1);
            // The display is told that the list is up, before anything clicks it.
            Application.DoEvents();
        }

        Suggest(first.Url);
        // Down moves from the box into the list, and Enter on the list opens the chosen entry.
        Press(box, Keys.Down);
        Press(list, Keys.Enter);
        Shown(first.Url);

        Suggest(second.Url);
        // A real click at 5,5 inside the list's window lands on its first and only row.
        Xdotool($"mousemove --window {list.Handle} 5 5 click 1");
        Shown(second.Url);
    }

    /// <summary>
    /// Three tabs are open: about, history and downloads. Each Ctrl+W goes through the display, so
    /// it only reaches the window's shortcuts inside OnThePage.
    /// </summary>
    [Fact]
    public void CtrlWTwiceClosesTwoTabs()
    {
        Window.OpenHistory();
        Window.OpenDownloads();
        Shown("eldedor://downloads/");
        OnThePage(() =>
        {
            Xdotool("key ctrl+w");
            WaitFor(() => Window.TabCount == 2);
            Xdotool("key ctrl+w");
            WaitFor(() => Window.TabCount == 1);
        });
    }

    /// <summary>
    /// The click at 12,12 in the page lands on the link, the page's first and only content.
    /// </summary>
    [Fact]
    public void ALinkToANewWindowOpensATabAndADownloadLinkToNothingFails()
    {
        using var opener = Serve("<title>opener</title><a href='data:text/html,opened' target='_blank'>open</a>");
        Type(Window, opener.Url);
        Shown(opener.Url);
        Xdotool($"mousemove --window {Window.Active!.Control.Handle} 12 12 click 1");
        // A target=_blank link becomes a second tab in the same window rather than a new window.
        WaitFor(() => Window.TabCount == 2 && Window.Active!.Control.Text == "opened ");

        using var gone = Serve("<title>gone</title><a href='/report.bin' download='kept.bin'>get</a>");
        // Back to the opener's tab, so the typed address replaces that page and not the one just
        // opened.
        Window.SelectTab(0);
        Type(Window, gone.Url);
        Shown(gone.Url);
        Xdotool($"mousemove --window {Window.Active!.Control.Handle} 12 12 click 1");
        // Served answers 404 for any path but "/", so the download of /report.bin fails.
        WaitFor(() => DownloadCenter.Recent().Any(r => r.Url == gone.Url + "report.bin" && r.State == DownloadState.Failed));
        var record = DownloadCenter.Recent().First(r => r.Url == gone.Url + "report.bin");
        // Under the link's own name, made unique beside what the Downloads folder holds.
        Assert.StartsWith("kept", record.FileName);
        Assert.Equal("The file is no longer there", record.Reason);
        // Removed so the failed record does not show up in later tests' download lists.
        DownloadCenter.Remove(record.Id);
        // A download link does not navigate, so the tab stays on the page that held it.
        Assert.Equal(gone.Url, Window.Active.Url);
    }

    /// <summary>
    /// The save button is labelled in the current language, so it is "Save" the first time and
    /// "Speichern" after the switch to German.
    /// </summary>
    [Fact]
    public void TheLanguageSavedInSettingsChangesTheWindowAndThePagesAtOnce()
    {
        Window.OpenSettings();
        Shown("eldedor://settings/");
        void Choose(string listed, string save)
        {
            var page = Window.Active!.Control;
            var languages = Find<ComboBox>(page, c => c.AccessibleName == "language");
            languages.SelectedIndex = languages.Items.IndexOf(listed);
            Find<Button>(page, b => b.Text == save).PerformClick();
            Shown("eldedor://settings/?saved=1");
        }
        string SettingsRow()
        {
            // Opens the private window menu by reflection and reads the private field that holds
            // it, repeating until it is visible.
            var menu = (ContextMenuStrip?)null;
            // A menu closed a moment ago does not open again at once.
            WaitFor(() =>
            {
                typeof(MainWindow).GetMethod("ShowWindowMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Window, [Rectangle.Empty]);
                menu = (ContextMenuStrip?)typeof(MainWindow).GetField("_windowMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Window);
                return menu is { Visible: true };
            });
            // Index 5 is the settings row in this menu's item order; a change to that order
            // changes this index.
            var row = menu!.Items[5].Text;
            menu.Close();
            return row;
        }

        try
        {
            Choose("Deutsch", "Save");
            Assert.Contains("Einstellungen", Window.Active!.Control.Text);
            Assert.Equal("Einstellungen", SettingsRow());
            Assert.Equal("German", Vault.Current.Settings.Language);
            Choose("English", "Speichern");
            Assert.Contains("Settings", Window.Active!.Control.Text);
            Assert.Equal("Settings", SettingsRow());
        }
        finally { Vault.Current.Update(d => d.Settings.Language = "English"); Locale.Use("English"); }
    }

    /// <summary>Keys and clicks as the display delivers them: to the window under the pointer or with the focus, and on to its control.</summary>
    private static void Xdotool(string arguments) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", arguments) { UseShellExecute = false })!.WaitForExit();

    /// <summary>Runs with the focus where a click on the page leaves it and the display's keys going to the window.</summary>
    private void OnThePage(Action act)
    {
        // The page control gets the focus first, so keys arrive where a click on the page would
        // send them. The filter is removed in finally so other tests' pumping is not affected.
        // windowfocus --sync returns only once the display has focused the window.
        Window.Active!.Control.Focus();
        Application.AddMessageFilter(KeyLoop.Instance);
        try
        {
            Xdotool($"windowfocus --sync {Window.Handle}");
            act();
        }
        finally { Application.RemoveMessageFilter(KeyLoop.Instance); }
    }

    /// <summary>What the message loop does with a key and DoEvents does not: the focused control and its parents, the window's shortcuts among them, see it first.</summary>
    private sealed class KeyLoop : IMessageFilter
    {
        /// <summary>
        /// A single shared instance, so RemoveMessageFilter takes away the same object that was
        /// added.
        /// </summary>
        internal static readonly KeyLoop Instance = new();

        /// <summary>
        /// Only messages with these two codes, aimed at a handle that belongs to a WinForms
        /// control, are offered to PreProcessMessage. A true result consumes the message, so a
        /// shortcut handled there is not delivered a second time.
        /// </summary>
        public bool PreFilterMessage(ref Message m) =>
            m.Msg is 0x100 or 0x104 && Control.FromHandle(m.HWnd) is { } focused && focused.PreProcessMessage(ref m);
    }

    /// <summary>
    /// The bookmark is added after the bookmarks page is shown, so seeing it appear proves that
    /// Reload fetched the page again.
    /// </summary>
    [Fact]
    public void BackForwardAndReloadMoveThroughTheTabsHistory()
    {
        Type(Window, "bookmarks");
        Shown("eldedor://bookmarks/");
        Window.RunShortcut(ShortcutAction.Back);
        Shown("eldedor://about/");
        Window.RunShortcut(ShortcutAction.Forward);
        Shown("eldedor://bookmarks/");
        var kept = BookmarkStore.Add("Reloaded", "https://reloaded.example/", BookmarkStore.RootId);
        Window.RunShortcut(ShortcutAction.Reload);
        WaitFor(() => Window.Active!.Control.Text.Contains("Reloaded"));
        BookmarkStore.Remove(kept);
    }

    /// <summary>
    /// Trace: NewTab gives 2 tabs, and the new one goes to downloads. CloseTab leaves 1, and
    /// ReopenClosedTab brings downloads back at index 1. NextTab wraps to index 0 and PrevTab wraps
    /// back to 1.
    /// </summary>
    [Fact]
    public void TabsOpenCloseReopenAndCycle()
    {
        Window.RunShortcut(ShortcutAction.NewTab);
        Assert.Equal(2, Window.TabCount);
        Type(Window, "downloads");
        Shown("eldedor://downloads/");
        Window.RunShortcut(ShortcutAction.CloseTab);
        Assert.Equal(1, Window.TabCount);
        Window.RunShortcut(ShortcutAction.ReopenClosedTab);
        Shown("eldedor://downloads/");
        Window.RunShortcut(ShortcutAction.NextTab);
        Assert.Equal("eldedor://about/", Window.Active!.Url);
        Window.RunShortcut(ShortcutAction.PrevTab);
        Assert.Equal("eldedor://downloads/", Window.Active!.Url);
        Window.RunShortcut(ShortcutAction.SelectTab1);
        Assert.Equal(0, Window.IndexOf(Window.Active!));
        Window.RunShortcut(ShortcutAction.SelectLastTab);
        Assert.Equal(1, Window.IndexOf(Window.Active!));
        // A tab closed from the strip while another is shown leaves that one shown.
        Window.RunShortcut(ShortcutAction.NewTab);
        // Closing tab 0 while the blank new tab at index 2 is shown leaves 2 tabs with the blank
        // one still active.
        Window.CloseTab(0);
        Assert.Equal(("about:blank", 2), (Window.Active!.Url, Window.TabCount));
    }

    /// <summary>
    /// The private page is loaded, then history is checked for its address, using a limit of 1000
    /// that is well above what these tests record.
    /// </summary>
    [Fact]
    public void APrivateWindowRecordsNoHistoryAndOpensInternalPagesInANormalWindow()
    {
        using var server = Serve("<title>secret</title>private page");
        Window.RunShortcut(ShortcutAction.NewPrivateWindow);
        var secret = _app.Windows.Single(w => w.IsPrivate);
        Type(secret, server.Url);
        WaitFor(() => secret.Active is { IsLoading: false, Title: "secret" });
        Assert.DoesNotContain(HistoryStore.Current.Recent(1000), e => e.Url == server.Url);

        secret.RunShortcut(ShortcutAction.History);
        // History asked for in a private window opens a new normal window, making three: the main,
        // the private and the new one.
        WaitFor(() => _app.Windows.Count() == 3);
        Assert.Equal("eldedor://history/", _app.Windows.Last(w => !w.IsPrivate).Active!.Url);
        Window.RunShortcut(ShortcutAction.NewWindow);
        Assert.Equal(4, _app.Windows.Count());
    }

    /// <summary>
    /// Each zoom step moves CurrentZoomLevel by one from the 0 that the constructor sets: 0, 1, 2,
    /// then 1 and back to 0 on reset.
    /// </summary>
    [Fact]
    public void ZoomIsKeptInTheVaultAndFullScreenAndBorderlessHideTheChrome()
    {
        Window.RunShortcut(ShortcutAction.ZoomIn);
        Window.RunShortcut(ShortcutAction.ZoomIn);
        Assert.Equal(2, Vault.Current.Read(d => d.CurrentZoomLevel));
        Window.RunShortcut(ShortcutAction.ZoomOut);
        Assert.Equal(1, Vault.Current.Read(d => d.CurrentZoomLevel));
        Window.RunShortcut(ShortcutAction.ZoomReset);
        Assert.Equal(0, Vault.Current.Read(d => d.CurrentZoomLevel));

        // The control two levels above the address box is the one whose visibility these
        // assertions follow.
        var address = Find<TextBox>(Window, b => b.AccessibleName == "Address and search");
        Window.RunShortcut(ShortcutAction.FullScreen);
        Assert.True(Window.IsFullScreen);
        Assert.False(address.Parent!.Parent!.Visible);
        // Stop leaves full screen here; Borderless instead toggles the same control each time it
        // runs.
        Window.RunShortcut(ShortcutAction.Stop);
        Assert.False(Window.IsFullScreen);
        Assert.True(address.Parent!.Parent!.Visible);
        Window.RunShortcut(ShortcutAction.Borderless);
        Assert.False(address.Parent!.Parent!.Visible);
        Window.RunShortcut(ShortcutAction.Borderless);
        Assert.True(address.Parent!.Parent!.Visible);
    }

    /// <summary>
    /// Tabs: about (0), history (1), dashboard (2) and settings (3). Opening history again reuses
    /// tab 1, and OpenAbout selects tab 0 instead of adding one, so 4 tabs remain.
    /// </summary>
    [Fact]
    public void EachInternalPageOpensFromTheMenuAndReusesItsTab()
    {
        Window.OpenHistory();
        Shown("eldedor://history/");
        Window.OpenDashboard();
        Shown("eldedor://dashboard/");
        Window.OpenHistory();
        Shown("eldedor://history/");
        Window.OpenSettings();
        Shown("eldedor://settings/");
        Window.OpenAbout();
        Assert.Equal(4, Window.TabCount);
        Assert.Equal(0, Window.IndexOf(Window.Active!));
    }

    [Fact]
    public void CtrlDBookmarksThePageAndTheBarShowsIt()
    {
        using var server = Serve("<title>Worth keeping</title>keep me");
        Type(Window, server.Url);
        WaitFor(() => Window.Active is { IsLoading: false, Title: "Worth keeping" });
        BookmarkStore.SetBarVisible(true);
        // Registered before Ctrl+D is pressed, so the handler is waiting when the dialog appears.
        // It picks the first folder and confirms.
        TestProfile.OnDialog("Add bookmark", dialog =>
        {
            // Filed at the top, where the bar shows it.
            Find<ComboBox>(dialog, _ => true).SelectedIndex = 0;
            Xdotool("key Return");
        });
        OnThePage(() =>
        {
            Xdotool("key ctrl+d");
            WaitFor(() => BookmarkStore.FindByUrl(server.Url) is not null);
            // The window has its keys back once the dialog has closed.
            Xdotool("key ctrl+t");
            WaitFor(() => Window.TabCount == 2);
        });
        var kept = BookmarkStore.FindByUrl(server.Url);
        Assert.Equal("Worth keeping", kept.Title);
        Assert.Contains(BookmarkStore.BarItems(), n => n.Id == kept.Id);
        WaitFor(() => Find<BookmarksBar>(Window, _ => true).Visible);

        // Tab 0 holds the bookmarked page. AddBookmark on a page already bookmarked opens "Edit
        // bookmark", where Answer presses Remove.
        Window.SelectTab(0);
        Answer("Edit bookmark", "Remove");
        Window.RunShortcut(ShortcutAction.AddBookmark);
        Assert.Null(BookmarkStore.FindByUrl(server.Url));
    }

    /// <summary>
    /// The script's window.open becomes a tab at index 1, beside its opener, which pushes the blank
    /// tab to index 2 and makes 3 tabs.
    /// </summary>
    [Fact]
    public void APagesWindowOpenBecomesATabBesideItsOpener()
    {
        using var server = Serve("<title>opener</title><script>window.open('data:text/html,popped');</script>");
        Window.RunShortcut(ShortcutAction.NewTab);
        Window.SelectTab(0);
        Type(Window, server.Url);
        WaitFor(() => Window.TabCount == 3);
        Window.SelectTab(1);
        WaitFor(() => Window.Active!.Control.Text == "popped ");
    }

    /// <summary>
    /// Location is enabled so that the request reaches the bar. The page's success callback does
    /// nothing, so only the error callback can change the title, and the test waits for it to write
    /// "code 2".
    /// </summary>
    [Fact]
    public void ALocationRequestIsAnsweredFromTheBarAndRemembered()
    {
        using var server = Serve("<title>map</title><script>navigator.geolocation.getCurrentPosition(function(){}, function(e){ document.title = 'code ' + e.code; });</script>");
        Vault.Current.Update(d => d.Settings.LocationEnabled = true);
        Type(Window, server.Url);
        var bar = Find<PermissionBar>(Window, _ => true);
        WaitFor(() => bar.Visible);
        Find<Button>(bar, b => b.Text == "Always").PerformClick();
        WaitFor(() => Window.Active!.Title == "code 2");
        // The decision is stored under the origin without its trailing slash.
        Assert.True(Vault.Current.LocationDecision(server.Url.TrimEnd('/')));
        Assert.False(bar.Visible);
    }

    /// <summary>
    /// Cancel only hides the bar. Reload runs the page's script again, which raises the bar a
    /// second time, and Open then passes the address on to the desktop.
    /// </summary>
    [Fact]
    public void ALinkToAnotherProgramAsksFirstAndIsHandedToTheProgramTheDesktopNames()
    {
        using var server = Serve("<title>links</title><script>location.href = 'eldetest:hello';</script>");
        Type(Window, server.Url);
        var bar = Find<AppLinkBar>(Window, _ => true);
        WaitFor(() => bar.Visible);
        Assert.Equal("eldetest", Window.Active!.PendingAppLink!.App);
        Find<Button>(bar, b => b.Text == "Cancel").PerformClick();
        Assert.False(bar.Visible);
        Window.RunShortcut(ShortcutAction.Reload);
        WaitFor(() => bar.Visible);
        Find<Button>(bar, b => b.Text == "Open").PerformClick();
        Assert.False(bar.Visible);
        TestProfile.WaitOpened("eldetest:hello");
    }

    /// <summary>
    /// Tabs before the restart: about, history and a blank new tab, with history selected. The
    /// restored list holds only about and history.
    /// </summary>
    [Fact]
    public void TheWindowSessionsComeBackAfterARestart()
    {
        Vault.Current.Update(d => d.Settings.RestoreSession = true);
        Window.OpenHistory();
        Shown("eldedor://history/");
        Window.RunShortcut(ShortcutAction.NewTab);
        Window.SelectTab(1);
        _app.ExitAll();
        WaitFor(() => !_app.Windows.Any());

        // Assigned to _app so that Dispose closes the restored window as well.
        _app = new BrowserAppContext([]);
        var restored = Assert.Single(_app.Windows);
        Assert.Equal(["eldedor://about/", "eldedor://history/"], restored.CaptureSession()!.Tabs);
        Assert.Equal("eldedor://history/", restored.Active!.Url);
        Vault.Current.Update(d => d.Settings.RestoreSession = false);
    }

    /// <summary>
    /// The right-click is simulated by calling the protected OnMouseDown, 10,5 inside the second
    /// tab's slot.
    /// </summary>
    [Fact]
    public void TheTabMenuClosesTabsToTheRightAndTheOthers()
    {
        for (var i = 0; i < 3; i++) Window.RunShortcut(ShortcutAction.NewTab);
        var strip = Find<TabStrip>(Window, _ => true);
        var second = strip.TabSlotBounds(1);
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(strip, [new MouseEventArgs(MouseButtons.Right, 1, second.X + 10, second.Y + 5, 0)]);
        var menu = (ContextMenuStrip)typeof(MainWindow).GetField("_tabMenu", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Window)!;
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Close tabs to the right").PerformClick();
        // Four tabs with the last one shown; closing those right of slot 1 leaves 2, and the
        // active tab moves to index 1.
        Assert.Equal((2, 1), (Window.TabCount, Window.IndexOf(Window.Active!)));
        // The shown tab stays when it lies left of those closed.
        for (var i = 0; i < 2; i++) Window.RunShortcut(ShortcutAction.NewTab);
        Window.SelectTab(0);
        // The menu is not reopened, so it still refers to slot 1: tabs 2 and 3 go, and the shown
        // tab 0 stays.
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Close tabs to the right").PerformClick();
        Assert.Equal((2, 0), (Window.TabCount, Window.IndexOf(Window.Active!)));
        // Everything but slot 1 closes, and slot 1 holds a blank new tab.
        menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Close other tabs").PerformClick();
        Assert.Equal(1, Window.TabCount);
        Assert.Equal("about:blank", Window.Active!.Url);
    }

    [Fact]
    public void FindInPageOpensWithItsKeyAndEscapeClosesIt()
    {
        var find = Find<FindBar>(Window, _ => true);
        // FindNext and FindPrev run against the typed text. Escape pressed in the box then hides
        // the bar.
        Window.RunShortcut(ShortcutAction.Find);
        Assert.True(find.Visible);
        var box = Find<TextBox>(find, _ => true);
        box.Text = "Version";
        Window.RunShortcut(ShortcutAction.FindNext);
        Window.RunShortcut(ShortcutAction.FindPrev);
        Press(box, Keys.Escape);
        Assert.False(find.Visible);
    }

    /// <summary>
    /// The ✕ button disposes the pane rather than only hiding it.
    /// </summary>
    [Fact]
    public void ThePasswordsPaneOpensAndCloses()
    {
        Window.ShowPasswords();
        var pane = Find<PasswordsPane>(Window, _ => true);
        Assert.True(pane.Parent!.Visible);
        Find<Button>(pane, b => b.Text == "✕").PerformClick();
        WaitFor(() => pane.IsDisposed);

        // Opened at its narrowest while locked, then unlocked: ⋮ and Lock stand left of ✕, inside the pane.
        PasswordMapServer.EnsureRunning();
        // Each step waits for the one before: sign out, recover the account "narrow", then lock.
        // LastWidth at MinWidth makes the pane open at its narrowest.
        Done(PasswordStore.SignOut());
        Done(PasswordStore.Recover(PasswordStore.DefaultService, "narrow", false, PasswordMapServer.ResetPassword, null, "master of narrow"));
        Done(PasswordStore.Lock());
        PasswordsPane.LastWidth = PasswordsPane.MinWidth;
        Window.ShowPasswords();
        pane = Find<PasswordsPane>(Window, _ => true);
        Done(PasswordStore.Unlock("master of narrow"));
        var (close, more, lockButton) = (Find<Button>(pane, b => b.Text == "✕"), Find<Button>(pane, b => b.Text == "⋮"), Find<Button>(pane, b => b.Text == "Lock"));
        WaitFor(() => lockButton.Visible);
        // The expected order from right to left is ✕, then ⋮, then Lock, with Lock not pushed past
        // the pane's left edge.
        Assert.True(more.Right <= close.Left && lockButton.Right <= more.Left && lockButton.Left >= 0, $"{lockButton.Bounds} {more.Bounds} {close.Bounds}");
    }

    /// <summary>
    /// Polls until the task has finished in any state.
    /// </summary>
    private static void Done(Task task) => WaitFor(() => task.IsCompleted);

    /// <summary>
    /// Cancel hides the warning and leaves the tab settled on about:blank. Proceed continues to the
    /// address. With invalid certificates allowed, MustAsk returns false.
    /// </summary>
    [Fact]
    public void TheCertificateWarningCancelsAndProceeds()
    {
        var tab = Window.Active!;
        var warning = Find<CertificateWarning>(Window, _ => true);
        Window.AskCertificate(tab, "https://self-signed.example/");
        Assert.True(warning.Visible);
        Find<Button>(warning, b => b.Text == "Cancel").PerformClick();
        Assert.False(warning.Visible);
        WaitFor(() => Settled(tab, "about:blank"));

        Window.AskCertificate(tab, "https://self-signed.example/");
        Find<Button>(warning, b => b.Text == "Proceed").PerformClick();
        Assert.False(warning.Visible);
        WaitFor(() => tab.Url == "https://self-signed.example/");
        Vault.Current.Update(d => d.Settings.AllowInvalidCertificates = true);
        try { Assert.False(CertificatePolicy.MustAsk(tab, "https://self-signed.example/")); }
        finally { Vault.Current.Update(d => d.Settings.AllowInvalidCertificates = false); }
    }

    /// <summary>Answers the next dialog with this title by pressing one of its buttons.</summary>
    private static void Answer(string title, string button) =>
        TestProfile.OnDialog(title, dialog => Find<Button>(dialog, b => b.Text == button).PerformClick());

    /// <summary>A page served on this machine, for as long as the test holds it.</summary>
    internal static Served Serve(string html) => new(html);

    /// <summary>
    /// Serves one HTML page at "/" from a loopback port on a background loop, answering 404 for any
    /// other path, until Dispose closes the listener.
    /// </summary>
    internal sealed class Served : IDisposable
    {
        private readonly HttpListener _listener = new();

        internal Served(string html)
        {
            // HttpListener prefixes must end with "/", which also makes Url the page's own
            // address.
            Url = $"http://127.0.0.1:{PasswordMapServer.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Encoded once and written for every request to "/".
            var body = System.Text.Encoding.UTF8.GetBytes(html);
            _ = Task.Run(async () =>
            {
                // Requests are answered one at a time, in the order they arrive.
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The content type is set even on a 404, so the engine renders whatever body
                    // comes back as HTML.
                    context.Response.ContentType = "text/html";
                    // The page is all there is.
                    if (context.Request.Url.AbsolutePath != "/") context.Response.StatusCode = 404;
                    else await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    // Closing the response sends it; a 404 goes out with an empty body.
                    context.Response.Close();
                }
            });
        }

        internal string Url { get; }

        /// <summary>
        /// Closing the listener releases the port and stops the page from answering.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
