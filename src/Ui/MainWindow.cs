using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using eldeDor.App;
using eldeDor.Browser;
using eldeDor.Storage;

namespace eldeDor.Ui;

/// <summary>
/// The browser window: a tab strip over a toolbar (back, forward, reload, address bar) and the pages
/// themselves.
/// </summary>
internal sealed partial class MainWindow : BorderlessForm, ITabHost
{
    /// <summary>
    /// Closed-tab addresses kept for reopening; past this many, the oldest is dropped first.
    /// </summary>
    private const int MaxClosedTabs = 20;

    private readonly PaneDivider _passwordsDivider;
    private PasswordsPane? _passwords;
    private readonly TabStrip _strip = new();
    private readonly Panel _toolbar = new();
    private readonly Panel _urlHost = new();
    private readonly TextBox _url = new();
    private readonly Button _back;
    private readonly Button _forward;
    private readonly Button _reload;
    private readonly LocationPin _locationPin = new();
    private readonly BookmarksBar _bookmarks = new();
    private readonly FindBar _find = new();
    private readonly PermissionBar _permission = new();
    private readonly AppLinkBar _appLink = new();
    private readonly UrlSuggestions _suggest;
    private readonly Panel _content = new();
    private readonly Panel _passwordsHost = new() { Dock = DockStyle.Right, Visible = false };
    private readonly BlankSlate _slate = new();
    private readonly CertificateWarning _certificate = new();
    /// <summary>
    /// Set once OnFormClosing has gone ahead; every event handler and bridge checks it, so nothing
    /// is posted to or redrawn on a window that is being torn down.
    /// </summary>
    private bool _closing;

    private ContextMenuStrip? _windowMenu;
    private ContextMenuStrip? _locationMenu;
    private ToolStripMenuItem? _locAlwaysItem;
    private ToolStripMenuItem? _locOnceItem;
    private ToolStripMenuItem? _locNeverItem;
    private DarkMenu.HeaderItem? _locEnabledItem;
    /// <summary>
    /// The origin the location menu was opened for, captured when it opens, so a choice made from
    /// it applies to that site even if the page has moved on since.
    /// </summary>
    private string? _locationMenuOrigin;
    /// <summary>
    /// Tick count when the location menu last closed; a click within 250 ms of it is the same click
    /// that closed it.
    /// </summary>
    private long _locationMenuClosedAt;
    private ContextMenuStrip? _bookmarkFolderMenu;
    private ContextMenuStrip? _bookmarkItemMenu;
    private ContextMenuStrip? _tabMenu;
    private ToolStripMenuItem? _closeOthersItem;
    private ToolStripMenuItem? _closeRightItem;
    /// <summary>
    /// The tab the tab menu was opened on; its items act on this index rather than on the active
    /// tab.
    /// </summary>
    private int _tabMenuIndex = -1;
    private long _windowMenuClosedAt;
    private Rectangle _windowMenuAnchor;
    private readonly List<BrowserTab> _tabs = new();
    private readonly List<string> _closedTabs = new();
    private int _active = -1;
    /// <summary>
    /// Volatile because it may be read off the UI thread; it is written only on the UI thread.
    /// </summary>
    private volatile bool _fullScreen;
    private bool _borderless;
    /// <summary>
    /// Null when no page holds fullscreen. A page can hold it inside a window that was already
    /// fullscreen, in which case _fullScreenForPage stays false.
    /// </summary>
    private BrowserTab? _pageFullScreen;        // the page that has the window
    /// <summary>
    /// When true, the page ending its fullscreen also ends the window's; when false, the window
    /// stays fullscreen after the page lets go.
    /// </summary>
    private bool _fullScreenForPage;            // and this fullscreen is the page's doing
    private readonly FullScreenNotice _fullScreenNotice = new();
    /// <summary>
    /// The normal-state frame to go back to, recorded before the window spans the screen.
    /// </summary>
    private Rectangle _beforeFullScreen;
    private bool _maximizedBeforeFullScreen;
    private readonly DarkTip _navTip = new();
    internal bool IsPrivate { get; }
    private const string DashboardUrl = "eldedor://dashboard/";
    private const string AboutUrl = "eldedor://about/";
    private const string SettingsUrl = "eldedor://settings/";
    private const string HistoryUrl = "eldedor://history/";
    private const string DownloadsUrl = "eldedor://downloads/";
    private const string BookmarksUrl = "eldedor://bookmarks/";
    private const string PrivateStartPage = "about:blank";
    /// <summary>
    /// Hosts of internal pages that are reloaded when the language changes. The settings page is
    /// not among them.
    /// </summary>
    private static readonly string[] ReadPages = { "dashboard", "about", "history", "downloads", "bookmarks" };

    private int ToolbarHeight => Dpi.Px(this, 34);
    private static Color ColChrome => Theme.Border;
    private static Color ColField => Theme.Field;
    private static Color ColHover => Theme.Shade(Theme.Field, 0.16);
    private static Color ColPressed => Theme.Shade(Theme.Field, 0.28);
    private static Color ColText => Theme.Text;
    private static Color ColOnField => Theme.OnField;

    private int PageMinWidth => Dpi.Px(this, 240);

    internal MainWindow(IEnumerable<string>? startupTabs = null, bool isPrivate = false,
                        bool focusAddress = false, BrowserTab? adopt = null)
    {
        IsPrivate = isPrivate;
        // Set before any tab exists, so the title has to be the one with no page in it.
        Text = WindowTitle(null);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = ColChrome;
        KeyPreview = true;
        // The icon is optional: if it cannot be read from the executable, the window keeps the
        // default.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // The divider resizes the passwords host, and the clamp stops it being dragged below its
        // MinWidth in logical pixels or so wide that the page is squeezed out.
        _passwordsDivider = new PaneDivider(_passwordsHost, ClampPasswordsWidth) { Visible = false };
        // Stored as logical pixels, so a width dragged at one dpi reopens at the same apparent
        // size at another.
        _passwordsDivider.Moved += () => PasswordsPane.LastWidth = Dpi.ToLogical(this, _passwordsHost.Width);

        _back = NavButton("‹", () => Active?.Back());
        _forward = NavButton("›", () => Active?.Forward());
        _reload = NavButton("⟳", ReloadOrStop);
        TipNavButtons();

        BuildLayout();
        // The size is set in logical units scaled to this window's dpi: 1200×780 at 96 dpi becomes
        // 1800×1170 at 144 dpi.
        ClientSize = Dpi.Px(this, new Size(1200, 780));
        ApplyDpi();
        _suggest = new UrlSuggestions(this, _url);
        _suggest.Accepted += NavigateTo;
        _strip.TabSelected += (_, i) => SelectTab(i);
        _strip.TabCloseRequested += (_, i) => CloseTab(i);
        _strip.NewTabRequested += (_, _) => OpenNewTab();
        _strip.TabMenuRequested += (_, e) => ShowTabMenu(e.Index, e.Location);
        // The index comes from the strip and may no longer match the list, so it is checked before
        // the tab is looked up.
        _strip.TabDragStarted += (_, e) => { if (e.Index >= 0 && e.Index < _tabs.Count) TabDrag.Begin(this, _tabs[e.Index], e.Grab); };
        _strip.TabDragMoved += (_, _) => TabDrag.Current?.Update();
        _strip.TabDragEnded += (_, _) => TabDrag.Current?.End();
        _strip.WindowCloseRequested += (_, _) => Close();
        Resize += (_, _) =>
        {
            // On a window that has shrunk, the pane is narrowed so the page keeps at least its
            // minimum width.
            if (_passwordsHost.Visible) _passwordsHost.Width = ClampPasswordsWidth(_passwordsHost.Width);
        };
        _strip.MenuRequested += (_, bounds) => ShowWindowMenu(bounds);
        _strip.UpdateRestartRequested += (_, _) => UpdatePrompt.RestartToInstall(this);
        _strip.DownloadsRequested += (_, _) => OpenDownloads();
        RefreshUpdateBadge();
        UpdateChecker.PendingChanged += OnUpdateStateChanged;
        UpdateChecker.CheckingChanged += OnUpdateStateChanged;
        RefreshDownloadSlot();
        DownloadCenter.Changed += OnDownloadsChanged;
        SyncBookmarksBar();
        BookmarkStore.Changed += OnBookmarksChanged;
        Theme.Changed += OnThemeChanged;
        Locale.Changed += OnLanguageChanged;
        FaviconStore.Changed += OnFaviconChanged;
        _find.Search += (term, forward) => Active?.Find(term, forward);
        _find.Closed += () => { Active?.StopFinding(); FocusPage(); };

        if (adopt != null)
        {
            // A tab dragged out of another window; it takes its pages with it. OnLoad puts it in.
            _adopt = adopt;
        }
        else
        {
            // Blank and whitespace-only addresses are dropped; when none are left, the window
            // opens on the home page.
            var startup = (startupTabs ?? Enumerable.Empty<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
            if (startup.Count == 0) startup.Add(HomeUrl());
            // Added in the background and only then is the first one selected, so exactly one tab
            // control ends up visible.
            foreach (var url in startup) AddTab(url, foreground: false);
            SelectTab(0);
        }

        Shown += (_, _) =>
        {
            // Runs in Shown rather than in the constructor, because focus set before the window is
            // visible does not hold.
            if (focusAddress) FocusAddress();
            else
            {
                Active?.Control.Focus();
                // A blank start page puts the caret in the address field, so the user can type
                // straight away.
                FocusAddressIfBlank();
            }
            ReportUpdateFailure();
        };
    }

    // OnLoad, not the constructor: a window does not know its size, and so its dpi, until it is
    // being shown, and a tab that would carry pages with it has to fit the window.
    protected override void OnLoad(EventArgs e)
    {
        // Cleared before it is attached, so a second call to OnLoad cannot attach the same tab
        // twice.
        var adopted = _adopt;
        if (adopted != null)
        {
            _adopt = null;
            AttachTab(adopted, 0);
        }
        // Runs after the tab is in, so whatever handles Load already finds the window with its
        // tab.
        base.OnLoad(e);
    }

    // A modal dialog disables every window and enables them again when it ends. Windows then gives
    // the focus back to the window that had it, and so its keys; Mono gives it to no control.
    private bool _focusedBeforeModal;

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (!Enabled) _focusedBeforeModal = ContainsFocus;
        else if (_focusedBeforeModal && IsHandleCreated) BeginInvoke(() => (ActiveControl ?? this).Focus());
    }

    private BrowserTab? _adopt;

    private void BuildLayout()
    {
        _content.Dock = DockStyle.Fill;
        _content.BackColor = Color.White;
        _content.Controls.Add(_slate);
        _content.Controls.Add(_certificate);
        _certificate.Cancelled += () => AnswerCertificate(proceed: false);
        _certificate.Proceeded += () => AnswerCertificate(proceed: true);
        _content.Controls.Add(_fullScreenNotice);

        _url.BorderStyle = BorderStyle.None;
        _url.BackColor = ColField;
        _url.ForeColor = ColOnField;
        // Set again in ApplyLanguage; the two must be kept the same.
        _url.PlaceholderText = Locale.T("[ URL | Search ] + Enter");
        _url.AccessibleName = Locale.T("Address and search");
        _url.TabStop = false;
        _url.WordWrap = false;
        _url.KeyDown += UrlKeyDown;
        _url.GotFocus += (_, _) => _url.SelectAll();
        // A click that leaves no selection selects the whole address, the way a click into the
        // field does.
        _url.MouseUp += (_, _) => { if (_url.SelectionLength == 0) _url.SelectAll(); };
        _urlHost.Dock = DockStyle.Fill;
        _urlHost.BackColor = ColField;
        _urlHost.Controls.Add(_url);
        _urlHost.Resize += (_, _) => CentreUrlBox();
        _urlHost.Click += (_, _) => _url.Focus();

        _toolbar.Dock = DockStyle.Top;
        _toolbar.BackColor = ColField;

        _locationPin.MenuRequested += (_, bounds) => ShowLocationMenu(bounds);

        // Docked controls are laid out from the last added inwards:
        // [Back] [Forward] [Reload] [urlHost], the location pin outermost of all.
        _toolbar.Controls.Add(_urlHost);
        // Controls added later dock further out, so this order puts Back on the far left and the
        // address field in the space that is left over.
        _toolbar.Controls.Add(_reload);
        _toolbar.Controls.Add(_forward);
        _toolbar.Controls.Add(_back);
        _toolbar.Controls.Add(_locationPin);

        _permission.Answered += choice => Active?.PendingLocation?.Answer(choice);
        _appLink.Answered += AnswerAppLink;
        _bookmarks.OpenRequested += OpenBookmark;
        _bookmarks.FolderRequested += ShowBookmarkFolder;
        _bookmarks.ItemMenuRequested += ShowBookmarkMenu;

        // The same rule applies to the form: _content is added first so it fills what the strip,
        // toolbar, bookmarks bar and the other bars leave over, and the strip, added last, sits at
        // the very top.
        Controls.Add(_content);
        Controls.Add(_find);
        Controls.Add(_permission);
        Controls.Add(_appLink);
        Controls.Add(_passwordsDivider);
        Controls.Add(_passwordsHost);
        Controls.Add(_bookmarks);
        Controls.Add(_toolbar);
        Controls.Add(_strip);
        if (IsPrivate) _strip.SetPrivate(true);
    }

    // Every pixel constant, rescaled together. RescaleConstantsForDpi runs only while the window is
    // being built, and a window on a second monitor is built at that monitor's dpi and then moved
    // onto another; so OnDpiChanged restates them all, and ApplyDpi is the one place they live.
    private void ApplyDpi()
    {
        MinimumSize = Dpi.Px(this, new Size(420, 300));
        _toolbar.Height = ToolbarHeight;
        foreach (var b in new[] { _back, _forward, _reload }) b.Width = Dpi.Px(this, 36);
        CentreUrlBox();
        // Taken from the stored logical width, not from the current pixel width, so that repeated
        // dpi changes do not pile up rounding errors.
        _passwordsHost.Width = ClampPasswordsWidth(Dpi.Px(this, PasswordsPane.LastWidth));
    }

    protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
    {
        base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
        // Sized before this ran, so it is still at one dpi's pixels while the cache says another's.
        if (!Visible && StartPosition == FormStartPosition.CenterScreen) ClientSize = Dpi.Px(this, new Size(1200, 780));
        ApplyDpi();
    }

    // ---- fullscreen and borderless -----------------------------------

    private bool Bare => _fullScreen || _borderless;

    private void ToggleFullScreen()
    {
        if (_fullScreen) LeaveFullScreen(); else EnterFullScreen();
    }

    private void EnterFullScreen()
    {
        if (_fullScreen || WindowState == FormWindowState.Minimized) return;

        // The screen is asked before anything else changes: once the window has spanned it,
        // FromControl has nothing to say to it.
        var screen = Screen.FromControl(this).Bounds;
        // Only the normal-state frame is kept: when the window is maximised, RestoreBounds gives
        // the frame it will return to.
        _beforeFullScreen = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _maximizedBeforeFullScreen = WindowState == FormWindowState.Maximized;
        _fullScreen = true;
        _fullScreenForPage = false;

        SuspendLayout();
        // With no sizing edges, the frame cannot be dragged while it fills the screen.
        EdgeMode = BorderlessForm.Edges.None;
        SyncBareChrome();
        // The state is reset to Normal before Bounds is set, since a maximised window ignores
        // Bounds.
        WindowState = FormWindowState.Normal;
        Bounds = screen;
        ResumeLayout();
        FocusPage();
    }

    private void LeaveFullScreen()
    {
        if (!_fullScreen) return;
        // Releases the page first, so the page's own fullscreen never outlasts the window's.
        ReleasePage();
        _fullScreen = false;
        _fullScreenForPage = false;

        SuspendLayout();
        EdgeMode = _borderless ? BorderlessForm.Edges.None : BorderlessForm.Edges.Sizing;
        // Back to Normal before the old frame is applied, and maximised again only afterwards, so
        // that RestoreBounds comes out as that frame.
        WindowState = FormWindowState.Normal;
        Bounds = _beforeFullScreen;
        if (_maximizedBeforeFullScreen) WindowState = FormWindowState.Maximized;
        SyncBareChrome();
        ResumeLayout();
    }

    // Whether the window is in fullscreen.
    public bool IsFullScreen => _fullScreen;

    // A page asking for the window. Granted only to the active tab of a window that is not
    // minimised; any other page is told to leave fullscreen again.
    public void PageFullScreen(BrowserTab tab, bool fullscreen)
    {
        if (!fullscreen)
        {
            // An exit from a page that is not the one holding the window is ignored.
            if (!ReferenceEquals(_pageFullScreen, tab)) return;
            _pageFullScreen = null;
            _fullScreenNotice.Withdraw();
            if (_fullScreenForPage) LeaveFullScreen();
            return;
        }

        if (!ReferenceEquals(tab, Active) || WindowState == FormWindowState.Minimized)
        {
            // The tab is refused: it is sent back out so it does not stay believing it fills the
            // window.
            tab.ExitFullScreen();
            return;
        }

        _pageFullScreen = tab;
        if (!_fullScreen)
        {
            EnterFullScreen();
            // Recorded only if the window actually entered fullscreen; EnterFullScreen does
            // nothing while the window is minimised.
            _fullScreenForPage = _fullScreen;
        }
        _fullScreenNotice.Flash();
    }

    // The page, whoever it was, is no longer filling the window.
    private void EndPageFullScreen()
    {
        if (_pageFullScreen == null) return;
        if (_fullScreenForPage) LeaveFullScreen(); else ReleasePage();
    }

    // Lets the page out of its own fullscreen without changing the window.
    private void ReleasePage()
    {
        var tab = _pageFullScreen;
        if (tab == null) return;
        _pageFullScreen = null;
        _fullScreenNotice.Withdraw();
        tab.ExitFullScreen();
    }

    // True if anything actually stood down; false and the key goes where it was going.
    private bool Escape()
    {
        if (_pageFullScreen != null) { EndPageFullScreen(); return true; }
        if (_fullScreen) { LeaveFullScreen(); return true; }
        var doing = Active;
        // The third thing Escape does: with no fullscreen to leave, it stops a page that is
        // loading.
        if (doing is { IsLoading: true }) { doing.Stop(); return true; }
        return false;
    }

    private void ToggleBorderless()
    {
        // Leaving fullscreen this way lands in borderless.
        if (_fullScreen) { _borderless = true; LeaveFullScreen(); return; }

        _borderless = !_borderless;
        EdgeMode = _borderless ? BorderlessForm.Edges.None : BorderlessForm.Edges.Sizing;
        SyncBareChrome();
        if (_borderless) FocusPage();
    }

    // Anything that needs the browser's own view of itself - the find bar, the address bar - gets it
    // back first; a key a hidden field swallows goes nowhere at all.
    private void ShowChrome()
    {
        if (!Bare) return;
        _borderless = false;
        if (_fullScreen) LeaveFullScreen();
        else
        {
            EdgeMode = BorderlessForm.Edges.Sizing;
            SyncBareChrome();
        }
    }

    private void SyncBareChrome()
    {
        var bare = Bare;
        _strip.Visible = !bare;
        _toolbar.Visible = !bare;
        // The bookmarks bar comes back only if the user has it turned on.
        _bookmarks.Visible = !bare && BookmarkStore.BarVisible;
        // The passwords pane is shown again only if it is open; hiding it while the window is bare
        // does not close it.
        var passwords = !bare && _passwords != null;
        _passwordsHost.Visible = passwords;
        _passwordsDivider.Visible = passwords;
    }

    /// <summary>Where this window goes back to when it is neither fullscreen nor maximised.</summary>
    internal Rectangle RestoreFrame => _fullScreen
        ? _beforeFullScreen
       : WindowState != FormWindowState.Normal ? RestoreBounds : Bounds;

    private bool RestoresMaximized => _fullScreen
        ? _maximizedBeforeFullScreen
        : WindowState == FormWindowState.Maximized;


    private Button NavButton(string glyph, Action onClick)
    {
        var button = new Button
        {
            Text = glyph,
            Dock = DockStyle.Left,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 13f, GraphicsUnit.Point),
            FlatAppearance = { BorderSize = 0 },
        };
        ThemeNavButton(button);
        button.Click += (_, _) => onClick();
        return button;
    }

    private void TipNavButtons()
    {
        _navTip.SetToolTip(_back, Locale.T("Back (Alt+Left)"));
        _navTip.SetToolTip(_forward, Locale.T("Forward (Alt+Right)"));
        _navTip.SetToolTip(_reload, Locale.T("Reload (Ctrl+R)"));
    }

    private void OnUpdateStateChanged()
    {
        // Can be raised from another thread, so the work is marshalled over; the catches cover a
        // handle that is destroyed between the check and the call.
        if (_closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(RefreshUpdateBadge); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private bool _wasChecking;

    private void RefreshUpdateBadge()
    {
        var pending = UpdateChecker.PendingUpdate();
        var checking = UpdateChecker.IsChecking;
        // The version is shown only when the pending update can be installed, and CanInstall is
        // what vouches for pending not being null here.
        _strip.SetUpdateReady(UpdateChecker.CanInstall(pending) ? pending!.Version : null);
        _strip.SetChecking(checking, UpdateChecker.DownloadingVersion);
        // The up-to-date flash is shown only as a check finishes, that is on the change from
        // checking to not checking, and only when that check was clean and found nothing.
        if (_wasChecking && !checking && pending == null && UpdateChecker.LastCheckWasClean)
            _strip.FlashUpToDate();
        _wasChecking = checking;
    }

    private void OnDownloadsChanged()
    {
        if (_closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(RefreshDownloadSlot); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void RefreshDownloadSlot() => _strip.SetDownloads(DownloadCenter.Status());

    internal void OpenDashboard() => OpenInternalPage(DashboardUrl, "dashboard");

    /// <summary>The browser's own page about itself.</summary>
    internal void OpenAbout() => OpenInternalPage(AboutUrl, "about");

    internal void OpenHistory() => OpenInternalPage(HistoryUrl, "history");

    internal void OpenDownloads() => OpenInternalPage(DownloadsUrl, "downloads");

    internal void OpenBookmarks() => OpenInternalPage(BookmarksUrl, "bookmarks");

    // A pane of this window rather than a window of its own.
    internal void ShowPasswords()
    {
        ShowChrome();
        if (_passwords == null)
        {
            // Created on first use and then kept; the pane's own close button disposes it through
            // ClosePasswords.
            _passwords = new PasswordsPane(url => OpenInNewTab(url, foreground: true), ClosePasswords)
            { Dock = DockStyle.Fill };
            _passwordsHost.Controls.Add(_passwords);
            // LastWidth keeps the width the user last dragged the pane to.
            _passwordsHost.Width = ClampPasswordsWidth(Dpi.Px(this, PasswordsPane.LastWidth));
            _passwordsDivider.Visible = true;
            _passwordsHost.Visible = true;
        }
        // The pane is brought forward each time it is asked for, including when it is already
        // open.
        _passwords.FocusFirst();
    }

    private void ClosePasswords()
    {
        if (_passwords is not { } pane) return;
        // Cleared first, so SyncBareChrome, which reads it, no longer counts the pane as open.
        _passwords = null;
        _passwordsHost.Visible = false;
        _passwordsDivider.Visible = false;
        _passwordsHost.Controls.Remove(pane);
        pane.Dispose();
        Active?.Control.Focus();
    }

    // What it may be: the pane's MinWidth at least, and never so wide that the page beside it
    // vanishes - PageMinWidth for the page, the divider's Thickness for the seam between them.
    private int ClampPasswordsWidth(int width) =>
        Math.Clamp(width, Dpi.Px(this, PasswordsPane.MinWidth),
            Math.Max(Dpi.Px(this, PasswordsPane.MinWidth), DisplayRectangle.Width - Dpi.Px(this, PaneDivider.Thickness) - PageMinWidth));

    private void OpenInternalPage(string url, string host)
    {
        // A private window opens the page in a normal window rather than in a tab of its own.
        if (IsPrivate)
        {
            // A private window hands the page to a normal window, so these pages never open inside
            // it.
            BrowserAppContext.Current?.OpenWindow(new[] { url }, isPrivate: false);
            return;
        }

        // Only one tab per internal page: an open one is brought forward and reloaded rather than
        // opened a second time.
        var existing = _tabs.FindIndex(t => IsInternalPage(t.Url, host));
        if (existing >= 0)
        {
            SelectTab(existing);
            Active?.Reload();
            return;
        }
        AddTab(url);
    }

    private void ReportUpdateFailure()
    {
        var detail = UpdateChecker.TakeApplyFailureToReport();
        if (detail != null) UpdatePrompt.ReportApplyFailure(this, detail);
    }

    private void OnBookmarksChanged()
    {
        if (_closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(SyncBookmarksBar); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void SyncBookmarksBar()
    {
        if (_closing || IsDisposed) return;
        _bookmarks.SetItems(BookmarkStore.BarItems());
        _bookmarks.Visible = BookmarkStore.BarVisible && !Bare;
    }

    private void OpenBookmark(string url, bool newTab)
    {
        if (newTab) OpenInNewTab(url, foreground: false); else NavigateTo(url);
    }

    private void ShowBookmarkFolder(List<BookmarkNode> contents, Rectangle bounds)
    {
        // Each opening rebuilds the menu with the current folder contents; the previous one is
        // disposed first.
        _bookmarkFolderMenu?.Dispose();
        var menu = _bookmarkFolderMenu = DarkMenu.Create();
        FillBookmarkMenu(menu.Items, contents);
        menu.Closed += (_, _) => _bookmarks.ClearOpen();
        DarkMenu.Show(menu, _bookmarks, new Point(bounds.Left, bounds.Bottom + Dpi.Px(this, 2)),
        ToolStripDropDownDirection.Default);
    }

    private void FillBookmarkMenu(ToolStripItemCollection into, List<BookmarkNode> nodes)
    {
        if (nodes.Count == 0)
        {
            into.Add(new ToolStripMenuItem(Locale.T("(empty)")) { Enabled = false });
            return;
        }
        foreach (var node in nodes)
        {
            if (node.IsFolder)
            {
                var folder = new ToolStripMenuItem(node.Title);
                DarkMenu.Style(folder.DropDown);
                FillBookmarkMenu(folder.DropDownItems, node.Children);
                into.Add(folder);
            }
            else
            {
                // Copied into a local, so each menu item's handler holds its own address.
                var url = node.Url;
                into.Add(new ToolStripMenuItem(node.Title, null, (_, _) => OpenBookmark(url, newTab: false)));
            }
        }
    }

    // The context menu of a bookmark, of a folder, or of the bar itself.
    private void ShowBookmarkMenu(BookmarkNode? node, Point at)
    {
        _bookmarkItemMenu?.Dispose();
        var menu = _bookmarkItemMenu = DarkMenu.Create();
        if (node is { IsFolder: false })
        {
            var url = node.Url;
            var id = node.Id;
            menu.Items.Add(new ToolStripMenuItem(Locale.T("Open"), null, (_, _) => OpenBookmark(url, newTab: false)));
            menu.Items.Add(new ToolStripMenuItem(Locale.T("Open in new tab"), null, (_, _) => OpenBookmark(url, newTab: true)));
            menu.Items.Add(new ToolStripMenuItem(Locale.T("Edit..."), null, (_, _) => EditBookmark(id)));
            menu.Items.Add(new ToolStripMenuItem(Locale.T("Remove"), null, (_, _) => BookmarkStore.Remove(id)));
            menu.Items.Add(new ToolStripSeparator());
        }
        else if (node != null)
        {
            var id = node.Id;
            menu.Items.Add(new ToolStripMenuItem(Locale.T("Rename or move..."), null, (_, _) => OpenBookmarkEditor(id)));
            menu.Items.Add(new ToolStripMenuItem(Locale.T("Remove..."), null, (_, _) => RemoveBookmarkFolder(id)));
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add(new ToolStripMenuItem(Locale.T("Add this page..."), null, (_, _) => AddBookmark()) { Enabled = CanBookmarkActive });
        menu.Items.Add(new ToolStripMenuItem(Locale.T("Show all bookmarks"), null, (_, _) => OpenBookmarks()));
        menu.Items.Add(new ToolStripMenuItem(Locale.T("Hide bookmarks bar"), null,
            (_, _) => BookmarkStore.SetBarVisible(false)));
        DarkMenu.Show(menu, _bookmarks, at, ToolStripDropDownDirection.Default);
    }

    private bool CanBookmarkActive
    {
        get
        {
            var tab = Active;
            return tab != null && !UrlHelper.IsBlank(tab.Url) && UrlHelper.IsBookmarkable(tab.Url);
        }
    }

    private void AddBookmark()
    {
        var tab = Active;
        if (tab == null || !CanBookmarkActive) return;
        var existing = BookmarkStore.FindByUrl(tab.Url);
        // A page that is already bookmarked goes to the edit dialog rather than being added a
        // second time.
        if (existing != null) { EditBookmark(existing.Id); return; }  // the dialog that Edit opens
        var answer = BookmarkDialog.Ask(this, tab.Title, tab.Url);
        if (answer.Outcome != BookmarkOutcome.Saved) return;
        BookmarkStore.Add(answer.Title, answer.Url, answer.FolderId);
        // Called after every add; the store decides whether this one is the first.
        BookmarkStore.RevealBarOnFirstBookmark();
    }

    // Edit goes through the same dialog as Add.
    private void EditBookmark(string id)
    {
        var node = BookmarkStore.Node(id);
        if (node is not { IsFolder: false }) return;
        var answer = BookmarkDialog.Edit(this, node, BookmarkStore.ParentIdOf(id));
        if (answer.Outcome != BookmarkOutcome.Saved) return;
        BookmarkStore.Rename(id, answer.Title);
        BookmarkStore.SetUrl(id, answer.Url);
        BookmarkStore.Move(id, answer.FolderId);
    }

    // Folders are renamed and moved on the bookmarks page.
    private void OpenBookmarkEditor(string id)
    {
        var url = "eldedor://bookmarks/?" + "edit=" + Uri.EscapeDataString(id);
        if (IsPrivate)
        {
            BrowserAppContext.Current?.OpenWindow(new[] { url }, isPrivate: false);
            return;
        }
        var existing = _tabs.FindIndex(t => IsInternalPage(t.Url, "bookmarks"));
        if (existing >= 0)
        {
            SelectTab(existing);
            Active?.Navigate(url);
            return;
        }
        AddTab(url);
    }

    private void RemoveBookmarkFolder(string id)
    {
        var node = BookmarkStore.Node(id);
        if (node == null) return;
        var weight = BookmarkStore.Weight(id);
        // An empty folder is removed without asking; one that holds bookmarks asks first, with No
        // as the default.
        if (weight > 0 && MessageBox.Show(this,
            Locale.N("{name} holds {count} bookmarks.\n\nRemove the folder and everything in it?", weight, ("name", node.Title)),
            Locale.T("Remove folder"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2, Locale.BoxOptions) != DialogResult.Yes) return;
        BookmarkStore.Remove(id);
    }

    private void OnThemeChanged()
    {
        if (_closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(ApplyTheme); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    // Favicons arrive after the pages do: the tab strip and the bar draw what they are holding when
    // they are first laid out, so the glyph does not appear until something invalidates it.
    private void OnFaviconChanged(string site)
    {
        if (_closing || IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(() =>
            {
                // The cached icon for the site is dropped, so the redraw picks up the new one.
                Favicons.Forget(site);
                _strip.Invalidate();
                _bookmarks.RefreshIcons();
            });
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void ApplyTheme()
    {
        BackColor = ColChrome;
        _url.BackColor = ColField; _url.ForeColor = ColOnField;
        _urlHost.BackColor = ColField;
        _toolbar.BackColor = ColField;
        foreach (var b in new[] { _back, _forward, _reload }) ThemeNavButton(b);
        _locationPin.BackColor = ColField;
        _locationPin.Invalidate();
        _find.ApplyTheme();
        _permission.ApplyTheme();
        _appLink.ApplyTheme();
        _suggest.ApplyTheme();
        _bookmarks.ApplyTheme();
        _passwords?.ApplyTheme();
        _passwordsDivider.Invalidate();
        SyncLocationIndicator();
        SyncBookmarksBar();
        _strip.Invalidate();
    }

    private static void ThemeNavButton(Button b)
    {
        b.ForeColor = ColOnField;
        b.BackColor = ColField;
        b.FlatAppearance.MouseOverBackColor = ColHover;
        b.FlatAppearance.MouseDownBackColor = ColPressed;
    }

    private void OnLanguageChanged()
    {
        if (_closing || IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(ApplyLanguage); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    internal void ApplyLanguage()
    {
        if (_closing || IsDisposed) return;
        Text = WindowTitle(Active);
        TipNavButtons();
        _url.PlaceholderText = Locale.T("[ URL | Search ] + Enter");
        _url.AccessibleName = Locale.T("Address and search");
        // Built lazily: the tab menu is rebuilt in the new language the next time it is opened.
        _tabMenu?.Dispose();
        _tabMenu = null;
        _closeOthersItem = null;
        _closeRightItem = null;
        _locationPin.ApplyLanguage();
        _find.ApplyLanguage();
        _permission.ApplyLanguage();
        _appLink.ApplyLanguage();
        _certificate.ApplyLanguage();
        _fullScreenNotice.ApplyLanguage();
        _slate.ApplyLanguage();
        _strip.ApplyLanguage();
        _bookmarks.ApplyLanguage();
        _passwords?.ApplyLanguage();
        ReloadInternalPages();
    }

    // Internal pages are rendered in the language in force when they load, so they are reloaded.
    private void ReloadInternalPages()
    {
        foreach (var tab in _tabs)
            if (ReadPages.Any(host => IsInternalPage(tab.Url, host))) tab.Reload();
    }
}
