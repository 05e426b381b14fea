using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms.Host;
using eldeDor.App;
using eldeDor.Browser;
using eldeDor.Storage;

namespace eldeDor.Ui;

// The window menu and the tab context menu, the tabs themselves, location and the ITabHost bridges.
internal sealed partial class MainWindow
{
    private void ShowWindowMenu(Rectangle button)
    {
        // A click that has just closed the menu must not open it again at once.
        if (Environment.TickCount64 - _windowMenuClosedAt < 250) return;

        var menu = _windowMenu ?? (_windowMenu = BuildWindowMenu());
        // Kept in screen coordinates, because the menu's actions read the anchor after the strip
        // may have moved.
        _windowMenuAnchor = _strip.RectangleToScreen(button);
        _strip.SetMenuOpen(true);
        DarkMenu.Show(menu, _strip, new Point(button.Right, button.Bottom + Dpi.Px(this, 2)),
        ToolStripDropDownDirection.BelowLeft);
    }

    private ContextMenuStrip BuildWindowMenu()
    {
        // Built by AppMenu, with MenuPlace saying which groups belong to this place.
        var menu = AppMenu.Build(MenuPlace.Window, () => this, () => _windowMenuAnchor);

        menu.Closed += (_, _) =>
        {
            _windowMenuClosedAt = Environment.TickCount64;
            _strip.SetMenuOpen(false);
        };
        return menu;
    }

    private void ShowTabMenu(int index, Point at)
    {
        if (index < 0 || index >= _tabs.Count) return;
        _tabMenuIndex = index;
        var menu = _tabMenu ?? (_tabMenu = BuildTabMenu());
        // The items are updated on every opening, because the menu is built once and reused.
        _closeOthersItem!.Enabled = _tabs.Count > 1;
        _closeRightItem!.Enabled = index < _tabs.Count - 1;
        DarkMenu.Show(menu, _strip, at, ToolStripDropDownDirection.Default);
    }

    private ContextMenuStrip BuildTabMenu()
    {
        var menu = DarkMenu.Create();
        _closeOthersItem = new ToolStripMenuItem(Locale.T("Close other tabs"), null, (_, _) => CloseOtherTabs(_tabMenuIndex));
        _closeRightItem = new ToolStripMenuItem(Locale.T("Close tabs to the right"), null, (_, _) => CloseTabsToTheRight(_tabMenuIndex));

        menu.Items.Add(_closeOthersItem);
        menu.Items.Add(_closeRightItem);
        return menu;
    }

    private void CloseOtherTabs(int keep)
    {
        if (keep < 0 || keep >= _tabs.Count) return;
        var kept = _tabs[keep];
        // From the right end first, so closing a tab does not move the indexes still to come; then
        // from the kept tab leftwards.
        for (var i = _tabs.Count - 1; i > keep; i--) CloseTab(i, reselect: false);
        for (var i = keep - 1; i >= 0; i--) CloseTab(i, reselect: false);
        // Reset so that SelectTab cannot skip the kept tab as one already selected.
        _active = -1;
        SelectTab(_tabs.IndexOf(kept));
    }

    private void CloseTabsToTheRight(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        for (var i = _tabs.Count - 1; i > index; i--) CloseTab(i, reselect: false);
        // The shown tab stays when it lies left of those closed; else the clicked tab is shown.
        var next = _active < index ? _active : index;
        _active = -1;
        SelectTab(next);
    }

    // ---- tabs ----------------------------------------------------------

    /// <summary>
    /// One preferences page, across every browser window: if any of them has it open it is that page
    /// brought forward, and it is only a new tab or window when none has it.
    /// </summary>
    internal void OpenSettings()
    {
        var context = BrowserAppContext.Current;

        // A private window never shows settings itself: it looks in the other windows, then opens a
        // normal one.
        if (!IsPrivate && RevealSettings()) return;

        // Only normal windows are searched; a private window is never asked to show settings.
        if (context != null)
            foreach (var elsewhere in context.Windows)
                if (!ReferenceEquals(elsewhere, this) && !elsewhere.IsPrivate && elsewhere.RevealSettings())
                {
                    elsewhere.Show();
                    // Show alone does not bring another window to the front.
                    Workspaces.Activate(elsewhere.Handle);
                    return;
                }

        if (IsPrivate)
        {
            context?.OpenWindow(new[] { SettingsUrl }, isPrivate: false);
            return;
        }
        AddTab(SettingsUrl);
    }

    private bool RevealSettings()
    {
        var existing = _tabs.FindIndex(t => IsInternalPage(t.Url, "settings"));
        if (existing < 0) return false;
        SelectTab(existing);
        return true;
    }

    private static bool IsInternalPage(string url, string host)
    {
        var query = url.IndexOfAny(new[] { '?', '#' });
        return (query >= 0 ? url[..query] : url).TrimEnd('/').Equals("eldedor://" + host, StringComparison.OrdinalIgnoreCase);
    }

    private void CentreUrlBox()
    {
        var inset = Dpi.Px(this, 8);
        // Never negative: a host narrower than the two insets, 16 pixels at 96 dpi, leaves the
        // field at width 0.
        _url.Width = Math.Max(0, _urlHost.ClientSize.Width - inset * 2);
        _url.Left = inset;
        _url.Top = Math.Max(0, (_urlHost.ClientSize.Height - _url.Height) / 2);
    }

    // A drag is the caption's unless the strip has nothing of its own there. IsEmptySpaceAt asks the
    // strip, which knows its tabs and its buttons in its own geometry; the caption asks this,
    // once, in client space.
    protected override bool IsCaptionAt(Point clientPoint)
    {
        if (!_strip.Visible || !_strip.Bounds.Contains(clientPoint)) return false;
        return _strip.IsEmptySpaceAt(_strip.PointToClient(PointToScreen(clientPoint)));
    }

    internal BrowserTab? Active =>
        _active < 0 || _active >= _tabs.Count ? null : _tabs[_active];

    internal int TabCount => _tabs.Count;

    private string HomeUrl()
    {
        if (IsPrivate) return PrivateStartPage;
        var configured = Vault.Current.Settings.Homepage;
        return string.IsNullOrWhiteSpace(configured) ? AboutUrl : configured;
    }

    private string NewTabUrl()
    {
        if (IsPrivate) return PrivateStartPage;
        var configured = Vault.Current.Settings.NewTabPage;
        // An empty setting means about:blank, whereas an empty homepage means the about page.
        return string.IsNullOrWhiteSpace(configured) ? PrivateStartPage : configured;
    }

    private BrowserTab AddTab(string url, bool foreground = true, int? index = null)
    {
        var tab = new BrowserTab(this, url, IsPrivate);
        // Hidden until SelectTab, so a tab added in the background never shows over the active
        // one.
        tab.Control.Visible = false;
        return AddTab(tab, foreground, index);
    }

    // The adopting half of a drag's hand-over (TabDrag): the tab keeps its pages and joins this strip
    // rather than being opened again.
    private BrowserTab AddTab(BrowserTab tab, bool foreground, int? index = null)
    {
        // Clamped into 0..Count, so an index from the strip that is out of range still lands at
        // one end.
        var at = Math.Clamp(index ?? _tabs.Count, 0, _tabs.Count);
        _tabs.Insert(at, tab);
        _strip.Insert(at, new TabStripItem { Title = tab.Title, IsLoading = tab.IsLoading, Site = TopSites.SiteOf(tab.Url) });
        // A tab inserted at or before the active one pushes it one place to the right.
        if (_active >= at) _active++;

        _content.Controls.Add(tab.Control);

        if (foreground)
        {
            SelectTab(at);
            FocusAddressIfBlank();
        }
        return tab;
    }

    // A new tab brings the chrome back first.
    private void OpenNewTab()
    {
        ShowChrome();
        AddTab(NewTabUrl(), foreground: true);
        FocusAddress();
    }

    // Right beside its opener, so related pages stay together.
    private int? BesideOpener(BrowserTab? opener)
    {
        if (opener == null) return null;
        var at = _tabs.IndexOf(opener);
        return at < 0 ? null : at + 1;
    }

    /// <summary>
    /// Pulls the tab out of this window without disposing it, so the page behind it keeps running.
    /// </summary>
    internal void DetachTab(BrowserTab tab)
    {
        var index = _tabs.IndexOf(tab);
        if (index < 0) return;
        var wasActive = index == _active;
        _tabs.RemoveAt(index);
        _strip.RemoveAt(index);

        if (_tabs.Count == 0)
        {
            _active = -1;
            SyncPermissionBar();
            SyncAppLinkBar();
            return;
        }
        if (wasActive)
        {
            // SelectTab would skip the index it already holds, which now belongs to the next tab.
            _active = -1;     // lets SelectTab show its successor
            SelectTab(Math.Min(index, _tabs.Count - 1));
            return;
        }
        if (index < _active)
        {
            _active--;
            // Only the strip's highlight is moved; the visible page stays as it is.
            _strip.SelectedIndex = _active;
        }
    }

    internal void AttachTab(BrowserTab tab, int index)
    {
        // The tab is rehosted before AddTab, so that it reports to this window from then on.
        tab.Rehost(this);
        AddTab(tab, foreground: true, index: index);
    }

    internal int IndexOf(BrowserTab tab) => _tabs.IndexOf(tab);

    /// <summary>
    /// Whether a screen point is over this window's tab row. <paramref name="slack"/> widens the row
    /// vertically.
    /// </summary>
    internal bool TabRowContains(Point screen, int slack)
    {
        if (_closing || IsDisposed || !IsHandleCreated || WindowState == FormWindowState.Minimized) return false;
        if (!_strip.Visible) return false;
        var row = _strip.RectangleToScreen(_strip.ClientRectangle);
        row.Inflate(0, slack);
        return row.Contains(screen);
    }

    /// <summary>Moves a tab to the slot under the pointer.</summary>
    internal void DragTabTo(BrowserTab tab, Point screen)
    {
        var at = _tabs.IndexOf(tab);
        if (at < 0) return;
        MoveTab(at, _strip.SlotAt(_strip.PointToClient(screen).X));
    }

    /// <summary>
    /// The strip position a tab arriving at this screen point should take - the boundary between two
    /// tab slots, which is how a tab reaches the far end of a strip at all.
    /// </summary>
    internal int InsertionSlotAt(Point screen) => _strip.SlotAt(_strip.PointToClient(screen).X, insertion: true);

    internal Rectangle TabScreenBounds(int index) => _strip.RectangleToScreen(_strip.TabSlotBounds(index));

    internal void FocusPage() => Active?.Control.Focus();

    public void AdoptPopup(ChromiumHostControl popup, string url, BrowserTab? opener)
    {
        if (_closing || IsDisposed) { return; }

        var tab = new BrowserTab(this, popup, url, IsPrivate);
        // Hidden until the posted SelectTab shows it.
        popup.Visible = false;
        AddTab(tab, foreground: false, index: BesideOpener(opener));

        // Selected once the strip has taken it in.
        Post(() =>
        {
            var at = _tabs.IndexOf(tab);
            if (at >= 0) SelectTab(at);
        });
    }

    public void ClosePopup(ChromiumHostControl popup)
    {
        // A popup held by another window is closed by that window.
        if (BrowserTab.ForPopup(popup)?.Host is MainWindow owner && !ReferenceEquals(owner, this))
        {
            owner.ClosePopup(popup);
            return;
        }

        var index = _tabs.FindIndex(t => ReferenceEquals(t.Control, popup));
        if (index >= 0) CloseTab(index);
        popup.Parent?.Controls.Remove(popup);
        // It may already be disposed along with the tab, so a failure here is ignored.
        try { popup.Dispose(); } catch { }
    }

    internal void SelectTab(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        // Selecting the tab already shown does nothing. A tab that is active but hidden, after a
        // detach, is shown again.
        if (_active == index && _tabs[index].Control.Visible) return;
        // Leaving the fullscreen page for another tab: what it filled belongs to it, and comes back to
        // normal when it does.
        if (_pageFullScreen is { } bound && !ReferenceEquals(_tabs[index], bound))
            EndPageFullScreen();

        for (var i = 0; i < _tabs.Count; i++) _tabs[i].Control.Visible = i == index;
        _active = index;
        _strip.SelectedIndex = index;
        _tabs[index].Control.BringToFront();
        SyncChrome(force: true);
        SyncPermissionBar();
        SyncAppLinkBar();
        SyncLocationIndicator();
        SyncBlankSlate();
        SyncCertificateWarning();
    }

    internal void CloseTab(int index) => CloseTab(index, reselect: true);

    private void CloseTab(int index, bool reselect)
    {
        if (index < 0 || index >= _tabs.Count) return;
        var tab = _tabs[index];
        // The page's fullscreen is ended before the tab goes, so the window does not stay
        // fullscreen for a page that is no longer there.
        if (ReferenceEquals(tab, _pageFullScreen)) EndPageFullScreen();
        // An open location prompt is answered, so whoever asked gets a reply rather than waiting
        // for ever.
        tab.PendingLocation?.Answer(LocationChoice.Dismissed);

        // Private and blank tabs are never remembered for reopening.
        if (!IsPrivate && !UrlHelper.IsBlank(tab.Url))
        {
            _closedTabs.Add(tab.Url);
            if (_closedTabs.Count > MaxClosedTabs) _closedTabs.RemoveAt(0);
        }

        _tabs.RemoveAt(index);
        _strip.RemoveAt(index);

        // A popup is not a child of the content panel.
        if (!tab.IsPopup) _content.Controls.Remove(tab.Control);
        // Windows moves the focus off a removed control, so the window's keys still arrive; Mono leaves it there.
        if (tab.Control.Focused) Focus();
        tab.Dispose();

        if (_tabs.Count == 0)
        {
            // The last tab to close closes the window.
            Close();
            return;
        }

        // Callers that close several tabs skip reselecting and select once at the end.
        if (!reselect) return;
        // Closing another tab keeps the one shown; closing the shown one shows its neighbour.
        var next = index == _active ? Math.Min(index, _tabs.Count - 1) : _active > index ? _active - 1 : _active;
        _active = -1;
        SelectTab(next);
    }

    private void MoveTab(int from, int to)
    {
        if (from == to) return;
        if (from < 0 || from >= _tabs.Count) return;
        if (to < 0 || to >= _tabs.Count) return;

        var tab = _tabs[from];
        _tabs.RemoveAt(from);
        _tabs.Insert(to, tab);
        // The active tab keeps its identity through the move; IndexAfterMove works out its new
        // position.
        _active = TabStrip.IndexAfterMove(_active, from, to);
        _strip.MoveTab(from, to);
    }

    private void ReopenClosedTab()
    {
        if (_closedTabs.Count == 0) return;
        var url = _closedTabs[^1];
        _closedTabs.RemoveAt(_closedTabs.Count - 1);
        OpenInNewTab(url, foreground: true);
    }

    private void SyncChrome(bool force = false)
    {
        var tab = Active;
        if (tab == null) return;
        // Does not overwrite what the user is typing, unless forced, which happens on a tab
        // switch.
        if (force || !_url.Focused) _url.Text = tab.Url;
        _back.Enabled = tab.CanGoBack;
        _forward.Enabled = tab.CanGoForward;
        _reload.Text = tab.IsLoading ? "✕" : "⟳";
        Text = WindowTitle(tab);
    }

    // The label that names the whole window. A private window says so in the title.
    private string WindowTitle(BrowserTab? tab)
    {
        var page = tab?.Title;
        var version = AppInfo.Version;
        // The version is appended untranslated in normal windows; only private titles go through
        // Locale.
        if (string.IsNullOrWhiteSpace(page)) return IsPrivate ? Locale.T("Private — eldeDor v{version}", ("version", version)) : "eldeDor v" + version;
        return IsPrivate ? Locale.T("Private — {title} | eldeDor v{version}", ("title", page), ("version", version)) : page + " | eldeDor v" + version;
    }

    // Shown over the content panel only while the active page is blank.
    private void SyncBlankSlate()
    {
        if (_closing || IsDisposed) return;
        var blank = UrlHelper.IsBlank(Active?.Url);
        _slate.Visible = blank;
        if (blank) _slate.BringToFront();
    }

    private void ReloadOrStop()
    {
        var tab = Active;
        if (tab == null) return;
        if (tab.IsLoading) tab.Stop();
        else tab.Reload();
    }

    private void FocusAddressIfBlank()
    {
        if (!UrlHelper.IsBlank(_url.Text)) return;
        FocusAddress();
    }

    private void FocusAddress()
    {
        _url.Focus();
        _url.SelectAll();
    }

    /// <summary>Opens Chromium's developer tools for the active tab.</summary>
    internal void ShowDevTools() => Active?.ShowDevTools();

    private void NavigateTo(string input)
    {
        var tab = Active;
        if (tab == null) return;
        _suggest.Hide();
        // A program's own address is the program's to read: handed to the program that holds
        // that scheme, and it never becomes this page.
        if (AppLinks.AppFor(input) != null)
        {
            // The page never navigates to it; the address bar is put back to the page's own
            // address.
            AppLinks.Open(input.Trim());
            SyncChrome(force: true);   // the field held it as typed; the page did not move
            _content.Focus();
            return;
        }
        if (!tab.Navigate(input))
        {
            MessageBox.Show(this, Locale.T("eldeDor will not open that kind of address from the address bar."),
                            Locale.T("Blocked"), MessageBoxButtons.OK, MessageBoxIcon.Warning,
                            MessageBoxDefaultButton.Button1, Locale.BoxOptions);
            return;
        }
        _content.Focus();
    }

    private void UrlKeyDown(object? sender, KeyEventArgs e)
    {
        // The suggestion list first: while it is up, the arrows and Tab are its, and a field that
        // keeps the key takes the next character somewhere it was not meant to go.
        if (_suggest.HandleBoxKeyDown(e)) { e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            // Enter goes to the highlighted suggestion's target, or to the text as typed.
            NavigateTo(_suggest.TargetOf(_url.Text));
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            _url.Text = Active?.Url ?? "";
            _content.Focus();
        }
    }

    // Shortcuts run while the address field, the passwords pane or the find bar has the focus too,
    // except Escape, which those fields handle themselves.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var typing = _url.Focused || (_passwords?.ContainsFocus ?? false) || _find.ContainsFocus;
        var action = Shortcuts.FromKeys(keyData);
        // While the user is typing, Escape (Stop) and keys with no action are left to the focused
        // field.
        if (typing && action is ShortcutAction.None or ShortcutAction.Stop)
            return base.ProcessCmdKey(ref msg, keyData);

        // Unhandled shortcuts, such as Escape with nothing to stand down, carry on to the base
        // class.
        if (action is not ShortcutAction.None && RunShortcutCore(action)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Runs one browser shortcut; used by the menus.</summary>
    public void RunShortcut(ShortcutAction action) => RunShortcutCore(action);

    private bool RunShortcutCore(ShortcutAction action)
    {
        var tab = Active;
        switch (action)
        {
            case ShortcutAction.NewTab: OpenNewTab(); return true;
            // With no active tab this passes -1, and CloseTab ignores it.
            case ShortcutAction.CloseTab: CloseTab(_active); return true;
            case ShortcutAction.ReopenClosedTab: ReopenClosedTab(); return true;
            case ShortcutAction.NewWindow: BrowserAppContext.Current?.OpenWindow(); return true;
            case ShortcutAction.NewPrivateWindow: BrowserAppContext.Current?.OpenWindow(isPrivate: true); return true;
            case ShortcutAction.NextTab: CycleTab(1); return true;
            case ShortcutAction.PrevTab: CycleTab(-1); return true;
            case ShortcutAction.SelectTab1: SelectTab(0); return true;
            case ShortcutAction.SelectTab2: SelectTab(1); return true;
            case ShortcutAction.SelectTab3: SelectTab(2); return true;
            case ShortcutAction.SelectTab4: SelectTab(3); return true;
            case ShortcutAction.SelectTab5: SelectTab(4); return true;
            case ShortcutAction.SelectTab6: SelectTab(5); return true;
            case ShortcutAction.SelectTab7: SelectTab(6); return true;
            case ShortcutAction.SelectTab8: SelectTab(7); return true;
            case ShortcutAction.SelectLastTab: SelectTab(_tabs.Count - 1); return true;
            case ShortcutAction.FocusAddressBar: ShowChrome(); FocusAddress(); return true;
            case ShortcutAction.FullScreen: ToggleFullScreen(); return true;
            case ShortcutAction.Borderless: ToggleBorderless(); return true;
            case ShortcutAction.Find: _find.Open(); return true;
            case ShortcutAction.FindNext: _find.FindAgain(forward: true); return true;
            case ShortcutAction.FindPrev: _find.FindAgain(forward: false); return true;
            case ShortcutAction.Reload: tab?.Reload(); return true;
            case ShortcutAction.HardReload: tab?.Reload(ignoreCache: true); return true;
            case ShortcutAction.Stop: return Escape();
            case ShortcutAction.Back: tab?.Back(); return true;
            case ShortcutAction.Forward: tab?.Forward(); return true;
            case ShortcutAction.DevTools: ShowDevTools(); return true;
            case ShortcutAction.Home: NavigateTo(HomeUrl()); return true;
            case ShortcutAction.History: OpenHistory(); return true;
            case ShortcutAction.Downloads: OpenDownloads(); return true;
            case ShortcutAction.Settings: OpenSettings(); return true;
            case ShortcutAction.AddBookmark: AddBookmark(); return true;
            case ShortcutAction.Bookmarks: OpenBookmarks(); return true;
            case ShortcutAction.ToggleBookmarksBar: BookmarkStore.SetBarVisible(!BookmarkStore.BarVisible); return true;
            case ShortcutAction.ZoomIn: StepZoom(1); return true;
            case ShortcutAction.ZoomOut: StepZoom(-1); return true;
            case ShortcutAction.ZoomReset: SetZoom(0); return true;
            default: return false;
        }
    }

    private void CycleTab(int delta)
    {
        if (_tabs.Count < 2) return;
        // Wraps round at either end: from 0 going back by 1 with 5 tabs gives (0-1+5)%5 = 4.
        var next = (_active + delta + _tabs.Count) % _tabs.Count;
        SelectTab(next);
    }

    /// <summary>
    /// Steps from the stored level, not from the tab's own, and the level is applied to every tab
    /// in the window.
    /// </summary>
    private void StepZoom(int delta) => SetZoom(Vault.Current.Read(d => d.CurrentZoomLevel) + delta);

    private void SetZoom(double level)
    {
        // Kept between -8 and 9; a private window applies it but does not store it.
        level = Math.Clamp(level, -8, 9);
        foreach (var tab in _tabs) tab.ApplyZoom(level);
        if (!IsPrivate) Vault.Current.Update(d => d.CurrentZoomLevel = level);
    }

    // ---- location --------------------------------------------------

    public void AskLocation(BrowserTab tab, ulong promptId, string origin, Action<LocationChoice> answer)
    {
        // Only one location prompt per tab; a second one is dismissed at once.
        if (tab.PendingLocation != null) { answer(LocationChoice.Dismissed); return; }

        tab.PendingLocation = new LocationRequest(promptId, origin, choice =>
        {
            tab.PendingLocation = null;
            // The tab may have moved to another window since it asked: that window's bar is the
            // one to update.
            if (tab.Host is MainWindow owner) owner.SyncPermissionBar();
            else SyncPermissionBar();
            answer(choice);
        });
        SyncPermissionBar();
    }

    public void CancelLocation(BrowserTab tab, ulong promptId)
    {
        var request = tab.PendingLocation;
        if (request == null || request.PromptId != promptId) return;
        request.Answer(LocationChoice.Dismissed);
    }

    // The unknown certificate: asked only if the tab is still open in this window.
    public void AskCertificate(BrowserTab tab, string url)
    {
        // Tabs that have left this window, or a window that is closing, are not asked.
        if (_closing || IsDisposed || _tabs.IndexOf(tab) < 0) return;
        tab.PendingCertificate = new CertificateQuestion(url,
            eldeDor.Browser.CertificatePolicy.SiteOf(url) ?? url,
            eldeDor.Browser.CertificatePolicy.HostOf(url));
        if (ReferenceEquals(tab, Active))
        {
            SyncCertificateWarning();
            // When the window has the focus, the warning's Cancel takes it.
            if (ContainsFocus || Form.ActiveForm == this) _certificate.FocusCancel();
        }
    }

    private void SyncCertificateWarning()
    {
        if (_closing || IsDisposed) return;
        var asked = Active?.PendingCertificate;
        if (asked == null) { _certificate.Visible = false; return; }
        _certificate.Ask(asked.Host);
        _certificate.Visible = true;
        _certificate.BringToFront();
    }

    private void AnswerCertificate(bool proceed)
    {
        var tab = Active;
        var asked = tab?.PendingCertificate;
        if (asked == null) return;
        // Cleared before navigating, so the warning is hidden and not answered twice.
        tab!.PendingCertificate = null;
        SyncCertificateWarning();
        if (proceed)
        {
            // Proceeded to: the site is trusted, and what was asked for is loaded.
            eldeDor.Browser.CertificatePolicy.Trust(tab, asked.Site);
            tab.Navigate(asked.Url);
        }
        else
        {
            // Cancelled: a blank page, not the page that was refused.
            tab.Navigate(PrivateStartPage);
        }
        tab.Control.Focus();
    }

    // An address that belongs to an installed program. It asks first: following it sends the
    // browser somewhere else.
    public void AskAppLink(BrowserTab tab, string url, string asker)
    {
        if (_closing || IsDisposed || _tabs.IndexOf(tab) < 0) return;
        var scheme = AppLinks.AppFor(url);
        if (scheme == null) { Diagnostics.Step("applink: no program, or refused"); return; }
        tab.PendingAppLink = new AppLinkQuestion(url, scheme, asker, UrlHelper.Origin(tab.Url));
        if (ReferenceEquals(tab, Active)) SyncAppLinkBar();
    }

    private void AnswerAppLink(bool open)
    {
        var tab = Active;
        var asked = tab?.PendingAppLink;
        if (asked == null) return;
        tab!.PendingAppLink = null;
        SyncAppLinkBar();
        if (open) AppLinks.Open(asked.Url);
    }

    private void SyncAppLinkBar()
    {
        if (_closing || IsDisposed) return;
        var asked = Active?.PendingAppLink;
        if (asked != null) _appLink.Ask(asked);
        else _appLink.Hide();
    }

    private void SyncPermissionBar()
    {
        if (_closing || IsDisposed) return;
        var request = Active?.PendingLocation;
        if (request == null) _permission.Hide();
        else _permission.Ask(request.Origin);
    }

    private void SyncLocationIndicator()
    {
        if (_closing || IsDisposed) return;
        var tab = Active;
        if (tab == null || !Vault.Current.Settings.LocationEnabled) { _locationPin.SetState(LocationIndicator.Hidden); return; }

        // Private tabs have no origin, so no saved decision is looked up for them.
        var origin = tab.IsPrivate ? null : UrlHelper.Origin(tab.Url);
        var saved = Vault.Current.LocationDecision(origin);
        // Shown as in use either for a live grant or for a saved "always allow".
        if (tab.LocationOrigin != null || saved == true) _locationPin.SetState(LocationIndicator.InUse);
        else _locationPin.SetState(origin == null ? LocationIndicator.Unavailable : LocationIndicator.Available);
    }

    private void ShowLocationMenu(Rectangle button)
    {
        if (Environment.TickCount64 - _locationMenuClosedAt < 250) return;   // as for the window menu

        var tab = Active;
        if (tab == null) return;

        // Prefers the site that was granted or refused over the page's own origin, which may have
        // changed since.
        _locationMenuOrigin = tab.LocationOrigin ?? tab.LocationRefusedOrigin ?? (tab.IsPrivate ? null : UrlHelper.Origin(tab.Url));
        var menu = _locationMenu ??= BuildLocationMenu();

        var enabled = Vault.Current.Settings.LocationEnabled;
        var decision = _locationMenuOrigin is { } o && !tab.IsPrivate ? Vault.Current.LocationDecision(o) : null;

        _locEnabledItem!.Text = enabled ? Locale.T("Location Services: Enabled") : Locale.T("Location Services: Disabled");

        // Site rows are shown but disabled while Location Services is off or there is no site.
        var siteActive = enabled && _locationMenuOrigin != null;
        foreach (var item in new[] { _locAlwaysItem!, _locOnceItem!, _locNeverItem! }) item.Enabled = siteActive;

        _locAlwaysItem!.Checked = siteActive && decision == true;
        _locNeverItem!.Checked = siteActive && decision == false;
        // "This time" is shown as checked only for a live grant with no saved decision behind it.
        _locOnceItem!.Checked = siteActive && decision is null && tab.LocationOrigin != null;

        _locAlwaysItem.Text = SiteLabel(Locale.T("Always allow"));
        _locOnceItem.Text = SiteLabel(Locale.T("Allow this time"));
        _locNeverItem.Text = SiteLabel(Locale.T("Disallow"));

        _locationPin.SetMenuOpen(true);
        DarkMenu.Show(menu, _locationPin, new Point(button.Right, button.Bottom + Dpi.Px(this, 2)), ToolStripDropDownDirection.BelowLeft);
    }

    private string SiteLabel(string verb) => _locationMenuOrigin is { } origin ? verb + "  —  " + UrlHelper.HostLabel(origin) : verb;

    private ContextMenuStrip BuildLocationMenu()
    {
        var menu = DarkMenu.Create();

        _locAlwaysItem = new ToolStripMenuItem(Locale.T("Always allow"), null, (_, _) => ApplyLocationChoice(LocationChoice.Always));
        _locOnceItem = new ToolStripMenuItem(Locale.T("Allow this time"), null, (_, _) => ApplyLocationChoice(LocationChoice.Once));
        _locNeverItem = new ToolStripMenuItem(Locale.T("Disallow"), null, (_, _) => ApplyLocationChoice(LocationChoice.Never));
        _locEnabledItem = new DarkMenu.HeaderItem(Locale.T("Location Services: Enabled"), (_, _) => ToggleLocationServices());

        menu.Items.Add(_locEnabledItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_locAlwaysItem);
        menu.Items.Add(_locOnceItem);
        menu.Items.Add(_locNeverItem);

        menu.Closed += (_, _) =>
        {
            _locationMenuClosedAt = Environment.TickCount64;
            _locationPin.SetMenuOpen(false);
        };
        return menu;
    }

    private void ApplyLocationChoice(LocationChoice choice)
    {
        var tab = Active;
        var origin = _locationMenuOrigin;
        if (tab == null || origin == null) return;

        // A pending prompt from the same site is answered with the same choice.
        var request = tab.PendingLocation;
        // An open prompt is answered only if it comes from the same origin the menu was opened
        // for.
        if (request != null && request.Origin == origin) request.Answer(choice);

        switch (choice)
        {
            case LocationChoice.Always:   Vault.Current.SetLocationDecision(origin, true); break;
            case LocationChoice.Never:    Vault.Current.SetLocationDecision(origin, false); break;
            // "Once" deletes any saved decision, so the site is asked again the next time.
            case LocationChoice.Once:     Vault.Current.ForgetLocationDecision(origin); break;
        }

        if (choice == LocationChoice.Never) tab.RevokeLocation();
        else tab.ApplyLocationPermission(origin);
        SyncLocationIndicator();
    }

    // Location Services' own on/off switch; turning it off revokes every tab's access.
    private void ToggleLocationServices()
    {
        var on = !Vault.Current.Settings.LocationEnabled;
        Vault.Current.Update(d => d.Settings.LocationEnabled = on);
        // Written to storage at once rather than with the next ordinary save.
        Vault.Current.FlushNow();
        if (!on) foreach (var tab in _tabs) tab.RevokeLocation();
        SyncLocationIndicator();
    }

    // ---- worker-thread bridges (ITabHost) ----------------------------

    // Checked first: once closing has begun or the handle is gone there is nothing to post to.
    public bool Post(Action action)
    {
        if (_closing || IsDisposed || !IsHandleCreated) return false;
        try
        {
            // Runs inline when already on the UI thread, so a call from there happens before Post
            // returns.
            if (InvokeRequired) BeginInvoke(action);
            else action();
            return true;
        }
        catch (ObjectDisposedException) { return false; }
        // The handle can be destroyed between the check above and the call.
        catch (InvalidOperationException) { return false; }
    }

    public void Send(Action action)
    {
        if (_closing || IsDisposed) return;
        try
        {
            if (InvokeRequired) Invoke(action);
            else action();
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Posted to the UI thread; answer gets null both when the dialog is cancelled and when it
    /// throws.
    /// </summary>
    public bool AskSaveAs(string suggestedPath, Action<string?> answer) => Post(() =>
    {
        string? path = null;
        try
        {
            Diagnostics.Step("download: dialog opening");
            path = SaveAsDialog.Ask(this, suggestedPath);
            Diagnostics.Step("download: dialog closed " + (path ?? "<cancelled>"));
        }
        catch (Exception) { }
        answer(path);
    });

    public void OpenInNewTab(string url, bool foreground, BrowserTab? opener = null) => AddTab(url, foreground, BesideOpener(opener));

    // A new window of the same kind as this one.
    public void OpenInNewWindow(string url) => BrowserAppContext.Current?.OpenWindow(new[] { url }, IsPrivate);

    public void OnTabChanged(BrowserTab tab)
    {
        var index = _tabs.IndexOf(tab);
        if (index < 0) return;
        _strip.Update(index, tab.Title, tab.IsLoading, TopSites.SiteOf(tab.Url));
        // The bars and the address field are refreshed only for the tab being shown.
        if (index == _active) { SyncChrome(); SyncLocationIndicator(); SyncBlankSlate(); SyncCertificateWarning(); SyncAppLinkBar(); }
    }

    // The window as a window, for the session: every tab's own address (blank pages excluded), the
    // tab that was foreground, and where the window is.
    internal WindowSession? CaptureSession()
    {
        if (IsPrivate) return null;
        var frame = RestoreFrame;
        return new WindowSession
        {
            Tabs = _tabs.Select(t => t.Url).Where(u => !UrlHelper.IsBlank(u)).ToList(),
            // Counted among the kept tabs: each blank tab before the active one is left out.
            ActiveTab = Math.Max(0, _active - _tabs.Take(Math.Max(0, _active)).Count(t => UrlHelper.IsBlank(t.Url))),
            X = frame.X, Y = frame.Y, W = frame.Width, H = frame.Height,
            State = RestoresMaximized ? FormWindowState.Maximized : FormWindowState.Normal,
        };
    }

    // A saved frame is used only while it lands somewhere a window can be seen: a window restored
    // off every current screen's reach (a monitor gone since last run) is moved onto a screen instead.
    internal void ApplyPlacement(WindowSession s)
    {
        if (s.X is not {} x || s.Y is not {} y || s.W is not {} w || s.H is not {} h) return;
        // Frames too small to use are ignored, and the window keeps its centred default.
        if (w < Dpi.Px(this, 300) || h < Dpi.Px(this, 200)) return;

        var frame = new Rectangle(x, y, w, h);
        var screen = Screen.FromRectangle(frame).WorkingArea;
        // A frame that shares no area with the nearest working area is moved 40 logical pixels in
        // from its top-left corner and shrunk to fit.
        if (!screen.IntersectsWith(frame))
        {
            frame.X = screen.Left + Dpi.Px(this, 40);
            frame.Y = screen.Top + Dpi.Px(this, 40);
            frame.Width = Math.Min(frame.Width, screen.Width);
            frame.Height = Math.Min(frame.Height, screen.Height);
        }

        // Set to Manual here, so that RescaleConstantsForDpi no longer resizes the window when it
        // is scaled.
        StartPosition = FormStartPosition.Manual;
        Bounds = frame;
        WindowState = s.State == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Nothing is torn down if a handler has cancelled the close.
        if (e.Cancel) return;

        // Set before unsubscribing, so that any event already on its way finds the window closing
        // and does nothing.
        _closing = true;
        UpdateChecker.PendingChanged -= OnUpdateStateChanged;
        UpdateChecker.CheckingChanged -= OnUpdateStateChanged;
        DownloadCenter.Changed -= OnDownloadsChanged;
        BookmarkStore.Changed -= OnBookmarksChanged;
        Theme.Changed -= OnThemeChanged;
        Locale.Changed -= OnLanguageChanged;
        FaviconStore.Changed -= OnFaviconChanged;
        BrowserAppContext.Current?.OnWindowClosing(this);
        // Pending prompts are answered before the tabs are disposed, so the callbacks still find
        // their tabs.
        foreach (var tab in _tabs) tab.PendingLocation?.Answer(LocationChoice.Dismissed);
        foreach (var tab in _tabs) tab.Dispose();
        _tabs.Clear();
        _suggest.Dispose();
        _passwords?.Dispose();
        _windowMenu?.Dispose();
        _tabMenu?.Dispose();
        _locationMenu?.Dispose();
        _bookmarkFolderMenu?.Dispose();
        _bookmarkItemMenu?.Dispose();
        _navTip.Dispose();
    }
}
