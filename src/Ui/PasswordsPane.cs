/*
 * A WinForms control for a password vault. It shows one of several pages: sign-in, unlock,
 * recover, change password, devices, the entry list or a single entry. The constructor builds
 * every page once and stacks them hidden inside _pages. Render picks the page to show from
 * PasswordStore.State and the pane's own flags (_recovering, _subPage, _entryOpen, _editing). Each
 * user action goes through Do, which runs one async store call at a time, shows the message it
 * returns through Say, and then calls Render again. Store changes come in through the static
 * Changed event and are passed to the UI thread with BeginInvoke. Pixel sizes and strings are
 * registered as setters in _sizes and _texts, so a DPI or language change replays them without
 * rebuilding the pane.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using eldeDor.App;
using eldeDor.Passwords;
using static eldeDor.App.Locale;

namespace eldeDor.Ui;

/// <summary>
/// The Passwords companion: where they sign in, register an account, unlock,
/// and read, change, copy and generate entries. Everything happens in this
/// pane - it never navigates the page except to open an entry's address or
/// the chosen service's registration page.
/// </summary>
internal sealed class PasswordsPane : UserControl
{
    // The narrowest width the pane can be, and a comfortable default.
    internal const int MinWidth = 280;
    /// <summary>
    /// Static, so every instance of the pane shares one value; it starts at DefaultWidth.
    /// </summary>
    internal static int LastWidth { get; set; } = DefaultWidth;
    internal const int DefaultWidth = 380;

    /// <summary>
    /// A width in logical pixels that ButtonWidth scales. It is the least width for the notice
    /// bar's buttons and for Edit, Delete, Save and Cancel; longer text makes them wider.
    /// </summary>
    private const int NoticeButton = 84;

    /// <summary>
    /// NoPrefix keeps an ampersand in an entry name from being drawn as an underline marker.
    /// EndEllipsis trims text that is too wide with "…" instead of wrapping it, because rows and
    /// the footer are a single line.
    /// </summary>
    private const TextFormatFlags RowText = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

    /// <summary>
    /// Static so that the nested Footer can get the same 14-pixel padding for its own DPI, which it
    /// cannot do through an instance of the pane.
    /// </summary>
    private static int PadOn(Control c) => Dpi.Px(c, 14);
    private int Pad => PadOn(this);
    /// <summary>
    /// These logical sizes pass through Dpi.Px each time they are read, so any setter that uses
    /// them picks up the current DPI when ApplySizes replays it.
    /// </summary>
    private int FieldHeight => Dpi.Px(this, 26);
    private int ButtonHeight => Dpi.Px(this, 28);
    private int Gap => Dpi.Px(this, 6);
    private int RowHeight => Dpi.Px(this, 36);

    /// <summary>
    /// Given by the host. It is called with the address of an entry that PasswordEntry.LinkFor
    /// accepted, or with the chosen service's RegisterUrl.
    /// </summary>
    private readonly Action<string> _openAddress;
    /// <summary>
    /// Called from the close button through BeginInvoke, so it runs after the click event has
    /// returned.
    /// </summary>
    private readonly Action _close;

    private readonly Panel _header = new() { Dock = DockStyle.Top };
    private readonly Label _title = new() { AutoSize = true };
    // The server is a pull-down of the known services, so which one this is
    // is always on screen and never needs typing.
    private readonly Label _server = new() { AutoSize = false, BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false };
    /// <summary>
    /// These buttons and menus are created in the constructor, not in field initialisers, because
    /// MakeButton and DarkMenu.Create need the instance (Sized, Worded and the anchor closures).
    /// </summary>
    private readonly Button _serverDrop;
    private readonly ContextMenuStrip _serverMenu;
    private readonly Button _lockButton;
    private readonly Button _moreButton;
    private readonly ContextMenuStrip _moreMenu;
    private readonly Button _closeButton;

    /// <summary>
    /// Hidden until RenderNotice finds a notice. It stays hidden while the vault is not unlocked.
    /// </summary>
    private readonly Panel _noticeBar = new() { Dock = DockStyle.Top, Visible = false };
    private readonly Label _noticeText = new() { AutoSize = false, UseMnemonic = false };
    private readonly TextBox _noticePassword = new();
    private readonly Button _noticeGo;
    private readonly Button _noticeAlt;

    /// <summary>
    /// Shown only while the vault is unlocked; Render sets it from PasswordStore.User, Host and
    /// Status.
    /// </summary>
    private readonly Footer _footer = new() { Dock = DockStyle.Bottom, Visible = false };
    /// <summary>
    /// The fallback message line. Say writes here only when no page with its own form message is
    /// visible, for example the list or an entry.
    /// </summary>
    private readonly Label _message = new() { Dock = DockStyle.Bottom, UseMnemonic = false };
    private readonly Panel _pages = new() { Dock = DockStyle.Fill };

    // One message line per form page (sign in, unlock, recover, change) so
    // that showing a page cannot leave an error from a moment ago showing
    // where the user is about to look.
    private readonly Dictionary<Control, Label> _formMessages = new();

    /// <summary>
    /// Each FlowLayoutPanel page is made by Stack in the constructor, so it scrolls and is refitted
    /// on resize.
    /// </summary>
    private readonly FlowLayoutPanel _signInPage;
    private readonly TextBox _signInUser = new();
    private readonly TextBox _signInPassword = new();
    private readonly CheckBox _signInKeep = new();
    /// <summary>
    /// Starts at the store's default service. The server menu changes it, and SignIn, Register and
    /// Recover read it when they run.
    /// </summary>
    private PasswordService _chosen = PasswordStore.DefaultService;
    private readonly Button _register;
    private readonly Button _signInGo;

    private readonly FlowLayoutPanel _unlockPage;
    private readonly Label _unlockServer = new() { AutoSize = true, UseMnemonic = false, Tag = "ink" };
    private readonly Label _unlockUser = new() { AutoSize = true, UseMnemonic = false, Tag = "ink" };
    private readonly TextBox _unlockPassword = new();
    private readonly Button _unlockSignOut;
    private readonly Button _unlockGo;

    private readonly FlowLayoutPanel _recoverPage;
    private readonly TextBox _recoverUser = new();
    private readonly TextBox _recoverReset = new();
    private readonly RadioButton _recoverKeep = new();
    private readonly RadioButton _recoverFresh = new();
    private readonly TextBox _recoverOld = new();
    private readonly CheckBox _recoverUseReset = new();
    private readonly TextBox _recoverNew = new();
    private readonly TextBox _recoverConfirm = new();
    private readonly CheckBox _recoverFreshSure = new();
    private readonly Button _recoverGo;

    private readonly FlowLayoutPanel _changePage;
    private readonly TextBox _changeCurrent = new();
    private readonly TextBox _changeNew = new();
    private readonly TextBox _changeConfirm = new();
    private readonly Button _changeGo;

    private readonly FlowLayoutPanel _devicesPage;

    private readonly Panel _listPage = new() { Dock = DockStyle.Fill };
    private readonly TextBox _search = new();
    private readonly ListBox _list = new();
    private readonly Label _empty = new() { AutoSize = false, TextAlign = ContentAlignment.TopCenter, Dock = DockStyle.Top, UseMnemonic = false };

    private readonly FlowLayoutPanel _entryPage;
    private readonly Label _banner = new() { AutoSize = true, UseMnemonic = false };
    private readonly TextBox _name = new();
    private readonly TextBox _url = new();
    private readonly TextBox _login = new();
    private readonly TextBox _password = new();
    private readonly TextBox _notes = new();
    private readonly Button _open;
    private readonly Button _copyLogin;
    private readonly Button _show;
    private readonly Button _copyPassword;
    private readonly Button _generate;
    private readonly Button _edit;
    private readonly Button _delete;
    private readonly Button _save;
    private readonly Button _cancel;
    private readonly ContextMenuStrip _generateMenu;

    /// <summary>
    /// A value that matches no state, so the first Render always counts as a change of state. If
    /// the store is already unlocked, that first call also clears the master-password boxes and
    /// resets _recovering.
    /// </summary>
    private PasswordsState _shownState = (PasswordsState)(-1);
    /// <summary>
    /// The change or devices page shown over the list while unlocked (the recover page too, when
    /// ResetPending sends the user there). Null means the list or the open entry is showing.
    /// </summary>
    private Control? _subPage;
    /// <summary>
    /// While true, the recover page takes the place of the sign-in or unlock page. It is set by
    /// OfferRecovery and cleared by the back heading, a successful Recover, or reaching Unlocked.
    /// </summary>
    private bool _recovering;
    private bool _entryOpen;
    /// <summary>
    /// The uuid of the open or edited entry. It is null while a new entry is being written, which
    /// is how SaveEdit and Marked tell new from existing.
    /// </summary>
    private string? _selected;
    private bool _editing;
    /// <summary>
    /// Guards Do: while one operation is running, further calls to Do return at once and do
    /// nothing.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The view last loaded into the entry fields. RefreshEntry reloads them only when the store's
    /// view differs from this one, and setting it to null forces a reload.
    /// </summary>
    private PasswordView? _shown;
    /// <summary>
    /// The hovered row, or -1 for none. _hotZone is 0 on the row body, 1 over the login copy
    /// button, 2 over the password copy button, and -1 over a copy button whose field is empty.
    /// </summary>
    private int _hotRow = -1;
    private int _hotZone;

    private readonly ToolTip _tip = new();

    /// <summary>
    /// The pages are made first and the buttons next, because the Build methods below wire up,
    /// place and add these ready-made controls.
    /// </summary>
    internal PasswordsPane(Action<string> openAddress, Action close)
    {
        _openAddress = openAddress;
        _close = close;

        _signInPage = Stack();
        _unlockPage = Stack();
        _recoverPage = Stack();
        _changePage = Stack();
        _devicesPage = Stack();
        _entryPage = Stack();

        _lockButton = MakeButton(() => T("Lock"), Kind.Plain, 56);
        _moreButton = MakeButton("⋮", Kind.Plain, 34);
        _closeButton = MakeButton("✕", Kind.Plain, 34);
        _moreMenu = DarkMenu.Create(() => _moreButton.RectangleToScreen(_moreButton.ClientRectangle));
        _noticeGo = MakeButton(() => T("Sign in"), Kind.Go, NoticeButton);
        _noticeAlt = MakeButton(() => T("Discard"), Kind.Plain, NoticeButton);
        _serverDrop = MakeButton("▾", Kind.Plain, 30);
        _serverMenu = DarkMenu.Create(() => _server.RectangleToScreen(_server.ClientRectangle));
        _register = MakeButton(() => T("Register"), Kind.Aside, 92);
        _signInGo = MakeButton(() => T("Sign in"), Kind.Go, 92);
        _unlockSignOut = MakeButton(() => T("Sign out"), Kind.Aside, 92);
        _unlockGo = MakeButton(() => T("Unlock"), Kind.Go, 92);
        _recoverGo = MakeButton(() => T("Recover"), Kind.Go, 92);
        _changeGo = MakeButton(() => T("Change"), Kind.Go, 92);

        _open = MakeButton(() => T("Open"), Kind.Plain, 60);
        _copyLogin = MakeButton(() => T("Copy"), Kind.Plain, 60);
        _show = MakeButton(ShowLabel, Kind.Plain, 64);
        _copyPassword = MakeButton(() => T("Copy"), Kind.Plain, 64);
        _generate = MakeButton(() => T("Generate"), Kind.Plain, 92);
        _edit = MakeButton(() => T("Edit"), Kind.Go, NoticeButton);
        _delete = MakeButton(() => T("Delete"), Kind.Plain, NoticeButton);
        _save = MakeButton(() => T("Save"), Kind.Go, NoticeButton);
        _cancel = MakeButton(() => T("Cancel"), Kind.Plain, NoticeButton);
        _generateMenu = DarkMenu.Create(() => _generate.RectangleToScreen(_generate.ClientRectangle));

        // The starting size is 380 by 600 logical pixels; docking lays out everything else inside
        // it.
        Size = Dpi.Px(this, new Size(DefaultWidth, 600));

        // Sized runs the setter now and keeps it, so the footer's and the message line's heights
        // and padding follow later DPI changes.
        Sized(_footer, () => _footer.Height = Dpi.Px(this, 26));
        Sized(_message, () =>
        {
            _message.Height = Dpi.Px(this, 40);
            _message.Padding = new Padding(Pad, Dpi.Px(this, 4), Pad, Dpi.Px(this, 4));
        });

        // Every Build call must come before WatchKeys, because WatchKeys only hooks the controls
        // that exist when it runs.
        BuildHeader();
        BuildNotice();
        BuildSignIn();
        BuildUnlock();
        BuildRecover();
        BuildChange();
        BuildList();
        BuildEntry();

        // Docking starts from the control added last, so the strips are carved
        // out first and the pages fill what is left. The notice bar sits above
        // the pages so it is visible whichever page is showing.
        Controls.Add(_pages);
        Controls.Add(_message);
        Controls.Add(_footer);
        Controls.Add(_noticeBar);
        Controls.Add(_header);

        // All pages go into _pages hidden. Render later makes exactly the chosen one visible.
        foreach (var page in new Control[] { _signInPage, _unlockPage, _recoverPage, _changePage, _devicesPage, _listPage, _entryPage })
        {
            page.Visible = false;
            _pages.Controls.Add(page);
        }

        // Hooks KeyDown on every child, at any depth, so Escape and Enter work whichever control
        // has focus. FillDevices hooks the rows it adds later.
        WatchKeys(this);
        ApplyTheme();
        // Both events are static, so the pane must unsubscribe in Dispose; otherwise the static
        // event would keep a reference to it.
        PasswordStore.Changed += OnStoreChanged;
        PasswordClipboard.LastChanged += OnCopiedChanged;
        // The first Render chooses the page from whatever state the store is already in.
        Render();
    }

    /// <summary>
    /// The context menus and the tooltip are not in any Controls collection, so base.Dispose does
    /// not reach them. They are disposed here, after the secrets in the text boxes have been wiped.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            PasswordStore.Changed -= OnStoreChanged;
            PasswordClipboard.LastChanged -= OnCopiedChanged;
            ClearSecrets();
            _tip.Dispose();
            _moreMenu.Dispose();
            _serverMenu.Dispose();
            _generateMenu.Dispose();
        }
        base.Dispose(disposing);
    }

    // Every pixel size is worked out through Dpi.Px, so a DPI change
    // re-applies them all.
    protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
    {
        // The base scaling runs first, and the pane's own Dpi.Px values are then laid over
        // whatever it changed.
        base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
        ApplySizes();
    }

    /// <summary>
    /// Re-runs every size-shaped setter. Called when the DPI or the language
    /// changes.
    /// </summary>
    private void ApplySizes()
    {
        // Setters whose control has been disposed are dropped first; FillDevices throws away rows
        // on every refresh. ToList copies the list, so a setter that registers another one does
        // not break the loop.
        _sizes.RemoveAll(s => s.Owner.IsDisposed);
        foreach (var (_, apply) in _sizes.ToList())
        {
            apply();
        }
        // FitStack runs after the setters because stretched widths depend on the padding they have
        // just set. _listPage is not here because it is a docked Panel, not a stack.
        foreach (var page in new[] { _signInPage, _unlockPage, _recoverPage, _changePage, _devicesPage, _entryPage })
        {
            FitStack(page);
        }
        PerformLayout();
        Invalidate(true);
    }

    /// <summary>
    /// The setter runs at once so the control is right from the start. The owner is kept so that
    /// its entry can be dropped after it is disposed.
    /// </summary>
    private void Sized(Control owner, Action apply)
    {
        _sizes.Add((owner, apply));
        apply();
    }

    // One place every string on the surface comes from, so a language change
    // takes effect without rebuilding a pane that may be mid-entry.
    private void Worded(Control owner, Action apply)
    {
        // Runs now and again on every ApplyLanguage. The owner is kept for the same pruning as
        // _sizes.
        _texts.Add((owner, apply));
        apply();
    }

    /// <summary>
    /// Pairs of control and setter. ApplySizes and ApplyLanguage replay them in the order they were
    /// registered.
    /// </summary>
    private readonly List<(Control Owner, Action Apply)> _sizes = new();
    private readonly List<(Control Owner, Action Apply)> _texts = new();

    /// <summary>
    /// Where the pane puts the caret when it is shown: the login or password
    /// box when signed out, the password box when locked, and the search box
    /// on the list.
    /// </summary>
    internal void FocusFirst()
    {
        // Signed out with a login already typed, the password box gets focus. Unlocked with an
        // entry or a sub-page open, target is null and the pane itself takes focus.
        Control? target = PasswordStore.State switch
        {
            PasswordsState.SignedOut => _recovering ? _recoverReset : _signInUser.Text.Length > 0 ? _signInPassword : _signInUser,
            PasswordsState.Locked => _recovering ? _recoverReset : _unlockPassword,
            _ => _entryOpen || _subPage != null ? null : _search,
        };
        (target ?? this).Focus();
    }

    // The row that was copied from is marked while the clipboard holds it,
    // so the list is redrawn when that changes.
    private void OnCopiedChanged()
    {
        // A list that is not showing is not redrawn; FillList and Render draw it again when it
        // comes back.
        if (IsDisposed || !_listPage.Visible)
        {
            return;
        }
        _list.Invalidate();
    }

    /// <summary>
    /// The Changed handler can be raised off the UI thread, so Render is queued onto the UI thread,
    /// never called directly.
    /// </summary>
    private void OnStoreChanged()
    {
        // The store may change from another thread; the pane is redrawn on
        // its own.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try
        {
            // BeginInvoke needs a window handle, hence the IsHandleCreated check above. The two
            // catches cover the window going away between that check and this call.
            BeginInvoke(Render);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
            // Shutdown race between IsHandleCreated and the native window's teardown.
        }
    }

    /// <summary>
    /// Recurses through the whole tree. Controls added after this call are not hooked unless
    /// WatchKeys is run on them, as FillDevices does.
    /// </summary>
    private void WatchKeys(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            child.KeyDown += OnKey;
            WatchKeys(child);
        }
    }

    /// <summary>
    /// Escape steps back one level at a time: from editing to the entry, from the entry to the
    /// list, from a sub-page to the list. Only when there is nowhere to go back to does the key
    /// pass on unhandled.
    /// </summary>
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            if (_editing)
            {
                CancelEdit();
            }
            else if (_entryOpen)
            {
                CloseEntry();
            }
            else if (_subPage != null)
            {
                ShowSub(null);
            }
            else
            {
                return;
            }
            e.SuppressKeyPress = true;
            return;
        }

        // Shift+Enter and other combinations are left alone; only a bare Enter is handled.
        if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None)
        {
            return;
        }
        // Enter on the list opens the selected row; with nothing selected, OpenEntry returns at
        // once.
        if (sender == _list)
        {
            OpenEntry(_list.SelectedIndex);
            e.SuppressKeyPress = true;
            return;
        }

        // Enter in a single-line box presses its form's button; the notes box
        // keeps the key.
        if (sender is not TextBox box || box == _notes)
        {
            return;
        }
        // The box's page decides the button: Enter in _unlockPassword presses Unlock. The search
        // box and the entry boxes map to null, so Enter does nothing special there.
        Button? go = box == _noticePassword ? _noticeGo
            : _signInPage.Contains(box) ? _signInGo
            : _unlockPage.Contains(box) ? _unlockGo
            : _recoverPage.Contains(box) ? _recoverGo
            : _changePage.Contains(box) ? _changeGo
            : null;
        if (go == null)
        {
            return;
        }
        e.SuppressKeyPress = true;
        // PerformClick goes through the button's Click handler, so Enter follows the same path as
        // a mouse click.
        go.PerformClick();
    }

    private void BuildHeader()
    {
        // Dpi.Scaled gives a 12-point bold title font sized for this control's DPI.
        _title.Font = Dpi.Scaled(_title, new Font(Font.FontFamily, 12f, FontStyle.Bold));
        Worded(_title, () => _title.Text = T("Passwords"));

        // PlaceHeader lays out from the right edge, so it is registered and also called again from
        // Render.
        Sized(_header, PlaceHeader);
        _lockButton.Anchor = _moreButton.Anchor = _closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        // The close callback is queued so that it runs only after this click handler has finished.
        _closeButton.Click += (_, _) => BeginInvoke(_close);
        // The lambda returns null, so after locking Do shows no message line.
        _lockButton.Click += (_, _) => Do(async () =>
        {
            await PasswordStore.Lock();
            return null;
        });
        // Opens the menu just below the button, 2 pixels down.
        _moreButton.Click += (_, _) => DarkMenu.Show(_moreMenu, _moreButton, new Point(0, _moreButton.Height + Dpi.Px(this, 2)), ToolStripDropDownDirection.Default);
        // The items are rebuilt on each opening, so their enabled state matches the notice at that
        // moment.
        _moreMenu.Opening += (_, _) => BuildMoreMenu();

        _header.Controls.AddRange(new Control[] { _title, _lockButton, _moreButton, _closeButton });
    }

    private void PlaceHeader()
    {
        _header.Size = new Size(Width, Dpi.Px(this, 48));
        _title.Location = new Point(Pad, Dpi.Px(this, 12));
        var top = Dpi.Px(this, 10);
        _closeButton.Location = new Point(_header.Width - Pad / 2 - _closeButton.Width, top);
        _moreButton.Location = new Point(_closeButton.Left - Gap - _moreButton.Width, top);
        _lockButton.Location = new Point(_moreButton.Left - Gap - _lockButton.Width, top);
    }

    // Rebuilt on every open so the items that only make sense in one state
    // track it.
    private void BuildMoreMenu()
    {
        // While the store waits for a fresh sign-in (SignInAgain or VaultReplaced), Sync, Devices
        // and Change Password are greyed out. Remove Local Data is enabled only when a local copy
        // is kept.
        _moreMenu.Items.Clear();
        var needsSignIn = PasswordStore.Notice is PasswordsNotice.SignInAgain or PasswordsNotice.VaultReplaced;
        AddItem(T("New"), true, () => BeginEdit(null));
        AddItem(T("Sync Now"), !needsSignIn, () => Do(PasswordStore.Sync));
        AddItem(T("Signed-In Devices"), !needsSignIn, () => ShowDevices());
        AddItem(T("Change Master Password"), !needsSignIn, () => ShowSub(_changePage, _changeCurrent));
        AddItem(T("Remove Local Data"), PasswordStore.KeepCopy, () => RemoveLocalData());
        AddItem(T("Sign-Out"), true, () => SignOut());

        // Each item runs its action on click; a disabled item shows but cannot be picked.
        void AddItem(string text, bool enabled, Action act)
        {
            _moreMenu.Items.Add(new ToolStripMenuItem(text, null, (_, _) => act()) { Enabled = enabled });
        }
    }

    private void BuildNotice()
    {
        // The box is masked and its placeholder doubles as its accessible name; it is shown only
        // for the two sign-in notices.
        StyleBox(_noticePassword, () => T("Master password"), secret: true);

        Sized(_noticeBar, PlaceNotice);
        _noticeText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _noticeGo.Anchor = _noticeAlt.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _noticePassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        // Both buttons go through NoticeAction. The primary flag matters only for Rescue, where it
        // means Add rather than Discard.
        _noticeGo.Click += (_, _) => NoticeAction(true);
        _noticeAlt.Click += (_, _) => NoticeAction(false);

        _noticeBar.Controls.AddRange(new Control[] { _noticeText, _noticePassword, _noticeGo, _noticeAlt });
    }

    private void BuildSignIn()
    {
        var page = _signInPage;

        // The server picker: a label showing the chosen host with a drop
        // button beside it; both open the list of services.
        var picker = new Panel { Tag = "stretch" };
        Sized(picker, () =>
        {
            // The drop button is pinned to the picker's right edge. The label fills the rest, less
            // a 2-pixel gap: with a 30-pixel button on a 320-pixel picker, the label is 288 pixels
            // wide.
            picker.Size = new Size(Dpi.Px(this, 320), FieldHeight);
            picker.Margin = Dpi.Px(this, new Padding(0, 0, 0, 10));
            _serverDrop.Height = FieldHeight;
            _serverDrop.Location = new Point(picker.Width - _serverDrop.Width, 0);
            _server.SetBounds(0, 0, _serverDrop.Left - Dpi.Px(this, 2), FieldHeight);
            _server.Padding = Dpi.Px(this, new Padding(3, 0, 0, 0));
        });
        _serverDrop.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _server.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // The label shows the default service until a menu pick changes both _chosen and this
        // text.
        _server.Text = _chosen.Host;
        Worded(_server, () => _server.AccessibleName = T("Server"));
        picker.Controls.Add(_server);
        picker.Controls.Add(_serverDrop);

        // One menu item per known service. Each closure captures its own loop variable, so a pick
        // sets that item's service.
        foreach (var service in PasswordStore.Services)
        {
            _serverMenu.Items.Add(new ToolStripMenuItem(service.Host, null, (_, _) =>
            {
                _chosen = service;
                _server.Text = service.Host;
            }));
        }
        // The label and the drop button open the same menu, placed under the label.
        _server.Click += (_, _) => DarkMenu.Show(_serverMenu, _server, new Point(0, _server.Height + Dpi.Px(this, 2)));
        _serverDrop.Click += (_, _) => DarkMenu.Show(_serverMenu, _server, new Point(0, _server.Height + Dpi.Px(this, 2)));

        page.Controls.Add(picker);
        page.Controls.Add(Stretch(Box(_signInUser, () => T("Login"))));
        page.Controls.Add(Stretch(Box(_signInPassword, () => T("Password"), secret: true)));

        // Opens the registration page of whichever service is chosen at the moment of the click.
        _register.Click += (_, _) => _openAddress(_chosen.RegisterUrl);
        _signInGo.Click += (_, _) => SignIn();
        page.Controls.Add(RowRight(_register, _signInGo));
        StyleCheck(_signInKeep, () => T("Keep an encrypted copy on this machine"));
        // Checked by default. Recover reads this same checkbox when it passes the keep-a-copy
        // choice to the store.
        _signInKeep.Checked = true;
        page.Controls.Add(Centred(_signInKeep));
        // FormMessage records this label as the page's message line, so Say writes here while the
        // sign-in page is visible.
        page.Controls.Add(FormMessage(page));
    }

    private void BuildUnlock()
    {
        var page = _unlockPage;

        // Render sets the text of both labels from the store's host and user. The "ink" tag gives
        // them the main text colour in ApplyThemeTo.
        page.Controls.Add(_unlockServer);
        Sized(_unlockUser, () => _unlockUser.Margin = Dpi.Px(this, new Padding(0, 4, 0, 12)));
        page.Controls.Add(_unlockUser);
        page.Controls.Add(Stretch(Box(_unlockPassword, () => T("Password"), secret: true)));

        _unlockSignOut.Click += (_, _) => SignOut();
        _unlockGo.Click += (_, _) => Unlock();
        page.Controls.Add(RowRight(_unlockSignOut, _unlockGo));
        page.Controls.Add(FormMessage(page));
    }

    private void BuildRecover()
    {
        var page = _recoverPage;
        // _recovering is cleared before ShowSub, so the Render inside it falls back to the sign-in
        // or unlock page.
        page.Controls.Add(BackHeading(() => T("Finish the password reset"), () =>
        {
            _recovering = false;
            ShowSub(null);
        }));
        page.Controls.Add(Prose(() =>
            T("The website reset your password, and your entries are still locked under the old master password.")));
        page.Controls.Add(Stretch(Box(_recoverUser, () => T("Login"))));
        page.Controls.Add(Stretch(Box(_recoverReset, () => T("The password the reset set"), secret: true)));

        // The two things this page can be for.
        StyleRadio(_recoverKeep, () => T("Keep my entries"));
        StyleRadio(_recoverFresh, () => T("Start over with an empty vault"));
        // Keep is selected by default; SyncRecover shows the fields that go with it.
        _recoverKeep.Checked = true;
        var radios = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        Sized(radios, () => radios.Margin = Dpi.Px(this, new Padding(0, 0, 0, 6)));
        radios.Controls.Add(_recoverKeep);
        radios.Controls.Add(_recoverFresh);
        page.Controls.Add(radios);

        // Whether these fields show is set by SyncRecover, which Render calls each time this page
        // is shown.
        page.Controls.Add(Stretch(Box(_recoverOld, () => T("Old master password"), secret: true)));
        StyleCheck(_recoverUseReset, () => T("Make the reset password my master password"));
        _recoverUseReset.Checked = true;
        page.Controls.Add(_recoverUseReset);
        page.Controls.Add(Stretch(Box(_recoverNew, () => T("New master password"), secret: true)));
        page.Controls.Add(Stretch(Box(_recoverConfirm, () => T("The same again"), secret: true)));
        StyleCheck(_recoverFreshSure, () => T("Yes, start over without the old entries"));
        page.Controls.Add(_recoverFreshSure);

        _recoverGo.Click += (_, _) => Recover();
        page.Controls.Add(RowRight(_recoverGo));
        page.Controls.Add(FormMessage(page));

        // Only Keep is watched: selecting Fresh unchecks Keep, so this one handler fires for both
        // radios.
        _recoverKeep.CheckedChanged += (_, _) => SyncRecover();
        _recoverUseReset.CheckedChanged += (_, _) => SyncRecover();
    }

    /// <summary>
    /// With Keep and "use reset" both checked, the old-password box shows and the start-over box,
    /// new and confirm are hidden. With Fresh and "use reset" unchecked, the start-over box, new
    /// and confirm show.
    /// </summary>
    private void SyncRecover()
    {
        var keep = _recoverKeep.Checked;
        _recoverOld.Visible = keep;
        _recoverFreshSure.Visible = !keep;
        _recoverNew.Visible = _recoverConfirm.Visible = !_recoverUseReset.Checked;
        // Signed out, the page also asks whose password was reset; locked,
        // the login is already known.
        _recoverUser.Visible = PasswordStore.State == PasswordsState.SignedOut;
    }

    /// <summary>
    /// Fields are cleared by ShowSub each time this page is opened, not here.
    /// </summary>
    private void BuildChange()
    {
        var page = _changePage;
        page.Controls.Add(BackHeading(() => T("Change master password"), () => ShowSub(null)));
        page.Controls.Add(Prose(() => T("It becomes your website login too, and every other device is signed out. Your entries are not re-encrypted.")));
        page.Controls.Add(Stretch(Box(_changeCurrent, () => T("Current master password"), secret: true)));
        page.Controls.Add(Stretch(Box(_changeNew, () => T("New master password"), secret: true)));
        page.Controls.Add(Stretch(Box(_changeConfirm, () => T("The same again"), secret: true)));
        _changeGo.Click += (_, _) => ChangePassword();
        page.Controls.Add(RowRight(_changeGo));
        page.Controls.Add(FormMessage(page));
    }

    private void BuildList()
    {
        // Docking starts from the control added last. searchRow is added after listHost, so it
        // takes the top and the list fills the rest; inside listHost, _empty sits above _list in
        // the same way.
        var searchRow = new Panel { Dock = DockStyle.Top };
        Sized(searchRow, () =>
        {
            searchRow.Height = FieldHeight + Dpi.Px(this, 12);
            searchRow.Padding = new Padding(Pad, Dpi.Px(this, 2), Pad, 0);
        });
        StyleBox(_search, () => T("Search"));
        _search.Dock = DockStyle.Top;
        // The list is filtered on every keystroke.
        _search.TextChanged += (_, _) => FillList();
        searchRow.Controls.Add(_search);

        var listHost = new Panel { Dock = DockStyle.Fill };
        Sized(listHost, () => listHost.Padding = new Padding(Pad / 2, 0, Pad / 2, 0));
        _list.Dock = DockStyle.Fill;
        _list.BorderStyle = BorderStyle.None;
        // Owner-drawn rows of a fixed height (RowHeight), drawn by DrawEntry.
        _list.DrawMode = DrawMode.OwnerDrawFixed;
        Sized(_list, () => _list.ItemHeight = RowHeight);
        // Without IntegralHeight the list fills the host exactly, instead of shrinking to a whole
        // number of rows.
        _list.IntegralHeight = false;
        _list.DrawItem += DrawEntry;
        // Tracking the hovered row drives both the tint and which of the two
        // copy buttons is live under the pointer.
        _list.MouseMove += (_, e) => TrackRow(e.Location);
        _list.MouseLeave += (_, _) => TrackRow(null);
        // ClickRow decides between copying and opening from where the click landed.
        _list.MouseClick += (_, e) => ClickRow(e.Location);
        // The copy buttons are drawn against the row's right edge, so a width change means a full
        // redraw.
        _list.SizeChanged += (_, _) => _list.Invalidate();

        Sized(_empty, () => _empty.Height = Dpi.Px(this, 60));
        listHost.Controls.Add(_list);
        listHost.Controls.Add(_empty);

        _listPage.Controls.Add(listHost);
        _listPage.Controls.Add(searchRow);
    }

    private void BuildEntry()
    {
        var page = _entryPage;
        // An edit is cancelled before the entry closes, so its fields are reset and the flags
        // agree.
        page.Controls.Add(BackHeading(() => T("Entries"), () =>
        {
            if (_editing)
            {
                CancelEdit();
            }
            CloseEntry();
        }));
        page.Controls.Add(_banner);
        page.Controls.Add(FieldLabel(() => T("Name")));
        page.Controls.Add(Stretch(Box(_name)));
        page.Controls.Add(FieldLabel(() => T("Address")));
        page.Controls.Add(BoxRow(_url, _open));
        page.Controls.Add(FieldLabel(() => T("Login")));
        page.Controls.Add(BoxRow(_login, _copyLogin));
        page.Controls.Add(FieldLabel(() => T("Password")));
        // Masked at first; ShowEntry and BeginEdit set whether it is shown.
        page.Controls.Add(Stretch(Box(_password, secret: true)));
        page.Controls.Add(Row(_show, _copyPassword, _generate));
        page.Controls.Add(FieldLabel(() => T("Notes")));
        StyleBox(_notes);
        // Multiline with AcceptsReturn, so Enter adds a line here; OnKey also leaves _notes alone.
        _notes.Multiline = true;
        _notes.ScrollBars = ScrollBars.Vertical;
        _notes.AcceptsReturn = true;
        Sized(_notes, () =>
        {
            _notes.Height = Dpi.Px(this, 150);
            _notes.Margin = Dpi.Px(this, new Padding(0, 0, 0, 10));
        });
        page.Controls.Add(Stretch(_notes));
        page.Controls.Add(Row(_edit, _delete, _save, _cancel));

        _open.Click += (_, _) => OpenAddress();
        // Marked returns null while editing or for a new entry, so copying then marks no row in
        // the list.
        _copyLogin.Click += (_, _) => Copy(_login.Text, false, Marked("login"));
        _copyPassword.Click += (_, _) => Copy(_password.Text, true, Marked("password"));
        // The current masked state is passed as the new "show" value, so each click flips it:
        // masked becomes shown and shown becomes masked.
        _show.Click += (_, _) => ShowPassword(_password.UseSystemPasswordChar);
        // Offered only while editing; the chosen string goes into the
        // password box.
        _generate.Click += (_, _) => DarkMenu.Show(_generateMenu, _generate, new Point(0, _generate.Height + Dpi.Px(this, 2)));
        _edit.Click += (_, _) => BeginEdit(_selected);
        _delete.Click += (_, _) => DeleteSelected();
        _save.Click += (_, _) => SaveEdit();
        _cancel.Click += (_, _) => CancelEdit();
        // Open follows whether the address is one that can be opened.
        _url.TextChanged += (_, _) => _open.Enabled = PasswordEntry.LinkFor(_url.Text) != null;

        // Four fixed presets. Each label is a function, so it can be worded again; each pick makes
        // a new string.
        GenerateItem(() => N("{count} characters", 20), () => PasswordGenerator.Generate(20, true, true, true, true));
        GenerateItem(() => N("{count} characters", 32), () => PasswordGenerator.Generate(32, true, true, true, true));
        GenerateItem(() => N("{count} characters, no symbols", 20), () => PasswordGenerator.Generate(20, true, true, true, false));
        GenerateItem(() => N("{count}-digit PIN", 6), () => PasswordGenerator.Generate(6, false, false, true, false));

        // Relabelled every time it opens so a change of language takes effect.
        _generateMenu.Opening += (_, _) =>
        {
            foreach (ToolStripItem item in _generateMenu.Items)
            {
                if (item.Tag is Func<string> say)
                {
                    item.Text = say();
                }
            }
        };

        // Each option keeps its label in Tag for relabelling; a fresh string
        // is made each time one is picked.
        void GenerateItem(Func<string> label, Func<string> make)
        {
            // A picked password goes into the box unmasked, so the user sees what was made before
            // saving.
            _generateMenu.Items.Add(new ToolStripMenuItem(label(), null, (_, _) =>
            {
                _password.Text = make();
                ShowPassword(true);
            }) { Tag = label });
        }
    }

    /// <summary>
    /// Shows the page for the current state, and puts that state's words and
    /// buttons where they belong.
    /// </summary>
    private void Render()
    {
        // This can be queued by OnStoreChanged or Do and run after the pane is gone; a disposed
        // pane does nothing.
        if (IsDisposed)
        {
            return;
        }
        var state = PasswordStore.State;
        // Leaving Unlocked wipes the open entry, the list and all typed secrets, and drops any
        // sub-page, so nothing decrypted stays on screen while locked or signed out.
        if (state != PasswordsState.Unlocked && _shownState == PasswordsState.Unlocked)
        {
            ClearSecrets();
            _subPage = null;
        }
        // Reaching Unlocked ends any recovery and clears the master password just typed to get in.
        if (state == PasswordsState.Unlocked && _shownState != PasswordsState.Unlocked)
        {
            _recovering = false;
            _unlockPassword.Clear();
            _signInPassword.Clear();
        }
        _shownState = state;

        // Only an unlocked store has entries to list. Otherwise the list was already emptied by
        // ClearSecrets.
        if (state == PasswordsState.Unlocked)
        {
            FillList();
            RefreshEntry();
        }

        // Signed out and recovering gives the recover page. Unlocked with a sub-page gives that
        // sub-page; otherwise the open entry, or the list.
        Control page = state switch
        {
            PasswordsState.SignedOut => _recovering ? _recoverPage : _signInPage,
            PasswordsState.Locked => _recovering ? _recoverPage : _unlockPage,
            _ => _subPage ?? (_entryOpen ? _entryPage : _listPage),
        };
        // Exactly one page is visible afterwards. Say relies on this to find which form message
        // line to use.
        foreach (Control child in _pages.Controls)
        {
            child.Visible = child == page;
        }
        // What the recover page shows depends on the state (the login box only when signed out),
        // so it is refreshed on each show.
        if (page == _recoverPage)
        {
            SyncRecover();
        }
        // Lock shows only on the list page; the more menu shows only while unlocked.
        _lockButton.Visible = page == _listPage;
        _moreButton.Visible = state == PasswordsState.Unlocked;
        // Mono leaves hidden anchored controls where they were when the pane was resized, so the
        // buttons are placed again for the pane's width, as the notice bar is.
        PlaceHeader();

        // The user may be null when signed out; an empty string keeps the labels and footer from
        // failing.
        var user = PasswordStore.User ?? "";
        var host = PasswordStore.Host;
        _unlockServer.Text = T("Server: {host}", ("host", host));
        _unlockUser.Text = T("Login: {user}", ("user", user));

        _footer.Visible = state == PasswordsState.Unlocked;
        // Set redraws the footer only when one of its three strings has changed.
        _footer.Set(user, host, PasswordStore.Status);

        RenderNotice(state);
    }

    // A notice is shown only while the vault is unlocked.
    private void RenderNotice(PasswordsState state)
    {
        // Locked or signed out, notice is forced to None and the bar is hidden, whatever the store
        // holds.
        var notice = state == PasswordsState.Unlocked ? PasswordStore.Notice : PasswordsNotice.None;
        var pending = PasswordStore.NoticeCount;
        // The password box shows only for the two sign-in notices, and the second button only for
        // Rescue. They never show together, so the password box can run up to the Go button.
        _noticePassword.Visible = notice is PasswordsNotice.SignInAgain or PasswordsNotice.VaultReplaced;
        _noticeAlt.Visible = notice == PasswordsNotice.Rescue;
        switch (notice)
        {
            case PasswordsNotice.SignInAgain:
                _noticeText.Text = T("This machine was signed out of Password Map - a password change, or a sign-out from another device. Sign in again to sync.");
                _noticeGo.Text = T("Sign in");
                break;
            case PasswordsNotice.VaultReplaced:
                _noticeText.Text = T("The vault was replaced after a password reset. Sign in with the new master password.");
                _noticeGo.Text = T("Sign in");
                break;
            case PasswordsNotice.ResetPending:
                _noticeText.Text = T("Your password was reset on the website. Syncing goes on; finish the reset to change the master password.");
                _noticeGo.Text = T("Finish");
                break;
            case PasswordsNotice.Rescue:
                // N picks a form for the count held in NoticeCount; the Lost text below uses the
                // same count.
                _noticeText.Text = N("{count} entries on this machine never reached the replaced vault.", pending);
                _noticeGo.Text = T("Add");
                break;
            case PasswordsNotice.Lost:
                _noticeText.Text = N("{count} unsynced changes on this machine belonged to the replaced vault and could not be opened to carry over.", pending);
                _noticeGo.Text = T("OK");
                break;
        }
        // The label may have changed, so the width is worked out again before PlaceNotice sets
        // positions from it.
        _noticeGo.Width = ButtonWidth(_noticeGo, NoticeButton);
        PlaceNotice();
        _noticeBar.Visible = notice != PasswordsNotice.None;
    }

    private void PlaceNotice()
    {
        // The bar is 92 logical pixels high: text at 6 to 50, then the buttons and the password
        // box on a row starting at 54.
        _noticeBar.Size = new Size(Width, Dpi.Px(this, 92));
        _noticeText.SetBounds(Pad, Dpi.Px(this, 6), _noticeBar.Width - Pad * 2, Dpi.Px(this, 44));
        var buttons = Dpi.Px(this, 54);
        _noticeGo.Location = new Point(_noticeBar.Width - Pad - _noticeGo.Width, buttons);
        _noticeAlt.Location = new Point(_noticeGo.Left - Gap - _noticeAlt.Width, buttons);
        // The password box runs from the left padding to one gap before the Go button. This holds
        // because _noticeAlt is hidden whenever the box is visible.
        _noticePassword.SetBounds(Pad, Dpi.Px(this, 55), _noticeGo.Left - Gap - Pad, FieldHeight);
    }

    private void NoticeAction(bool primary)
    {
        // This acts on the store's current notice, not on the one last drawn, so a notice that
        // changed in the meantime gets its own action.
        switch (PasswordStore.Notice)
        {
            case PasswordsNotice.SignInAgain:
            case PasswordsNotice.VaultReplaced:
                // The text is read before the await, because the lambda runs after this method has
                // returned.
                var password = _noticePassword.Text;
                Do(async () =>
                {
                    var result = await PasswordStore.SignInAgain(password);
                    // The box is cleared only on success; if SignInAgain throws, Do shows the
                    // error and the typed password stays for a retry.
                    _noticePassword.Clear();
                    return result;
                });
                break;
            case PasswordsNotice.ResetPending:
                ShowSub(_recoverPage, _recoverReset);
                break;
            case PasswordsNotice.Rescue:
                // Add (primary) or Discard (the second button) is passed to the store as one flag.
                Do(() => PasswordStore.Rescue(primary));
                break;
            case PasswordsNotice.Lost:
                // Dismissing needs no await, so it does not go through Do.
                PasswordStore.DismissNotice();
                break;
        }
    }

    /// <summary>
    /// An edit in progress is cancelled first, the entry is closed and any message is cleared.
    /// Render is then called, and focus is set only after the page is visible.
    /// </summary>
    private void ShowSub(Control? page, Control? focus = null)
    {
        if (_editing)
        {
            CancelEdit();
        }
        _subPage = page;
        _entryOpen = false;
        Say(null);
        if (page == _changePage)
        {
            // The change page opens empty each time, so passwords from an earlier visit do not
            // linger.
            _changeCurrent.Clear();
            _changeNew.Clear();
            _changeConfirm.Clear();
        }
        Render();
        focus?.Focus();
    }

    /// <summary>
    /// Rows with no data (unreadable entries) show only when the search trims to empty; a query of
    /// only spaces still shows them. Rows with data go through PasswordEntry.Matches with the query
    /// as typed.
    /// </summary>
    private void FillList()
    {
        var entries = PasswordStore.Entries;
        var query = _search.Text;
        var shown = entries.Where(e => e.Data == null ? query.Trim().Length == 0 : PasswordEntry.Matches(e.Data, query)).ToList();

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var view in shown)
        {
            _list.Items.Add(view);
        }
        // The selection is restored by uuid, because row positions change with the filter. If the
        // selected entry is filtered out, nothing is selected.
        var index = shown.FindIndex(e => e.Uuid == _selected);
        if (index >= 0)
        {
            _list.SelectedIndex = index;
        }
        _list.EndUpdate();

        // Rows may have moved, so the hover state is reset and no stale row stays tinted.
        _hotRow = -1;
        _hotZone = 0;

        // "No entries" wins over "Nothing matches". An empty string hides the label altogether.
        _empty.Text = entries.Count == 0
            ? T("No entries yet. New is in the ⋮ menu.")
            : shown.Count == 0 ? T("Nothing matches.") : "";
        _empty.Visible = _empty.Text.Length > 0;
    }

    /// <summary>
    /// Read fresh from the store each time, so it is null once the entry has been deleted.
    /// </summary>
    private PasswordView? Current => PasswordStore.Entries.FirstOrDefault(e => e.Uuid == _selected);

    /// <summary>
    /// The row's two copy buttons, login then password, drawn at its right
    /// edge.
    /// </summary>
    private (Rectangle Login, Rectangle Password) ButtonsOf(Rectangle row)
    {
        // In logical pixels, a 36-high row ending at x=300 gets a password button from 264 to 294
        // and a login button from 228 to 258, both 24 high starting 6 below the row's top.
        var size = Dpi.Px(this, 30);
        var top = row.Top + (row.Height - Dpi.Px(this, 24)) / 2;
        var right = new Rectangle(row.Right - Dpi.Px(this, 6) - size, top, size, Dpi.Px(this, 24));
        return (new Rectangle(right.Left - Gap - size, top, size, Dpi.Px(this, 24)), right);
    }

    /// <summary>
    /// Returns (row, zone) as described at _hotRow. The Contains check keeps a point outside the
    /// returned item's rectangle from counting as that row.
    /// </summary>
    private (int Row, int Zone) HitRow(Point p)
    {
        var i = _list.IndexFromPoint(p);
        if (i < 0 || i >= _list.Items.Count)
        {
            return (-1, 0);
        }
        var row = _list.GetItemRectangle(i);
        if (!row.Contains(p))
        {
            return (-1, 0);
        }
        var view = (PasswordView)_list.Items[i];
        // Unreadable rows draw no copy buttons, so any point on them is the row body.
        if (view.Data == null)
        {
            return (i, 0);
        }
        var (login, password) = ButtonsOf(row);
        if (login.Contains(p))
        {
            // Zone -1 marks a copy button whose field is empty: ClickRow ignores it and TrackRow
            // shows no hand cursor.
            return (i, PasswordEntry.Field(view.Data, "login").Length > 0 ? 1 : -1);
        }
        if (password.Contains(p))
        {
            return (i, PasswordEntry.Field(view.Data, "password").Length > 0 ? 2 : -1);
        }
        return (i, 0);
    }

    private void TrackRow(Point? p)
    {
        // A null point (the mouse left) means no row and no zone.
        var (row, zone) = p is { } at ? HitRow(at) : (-1, 0);
        if (row == _hotRow && zone == _hotZone)
        {
            return;
        }
        var old = _hotRow;
        _hotRow = row;
        _hotZone = zone;
        // The hand cursor shows only over a live copy button (zone 1 or 2); the tooltip is cleared
        // elsewhere.
        _list.Cursor = zone > 0 ? Cursors.Hand : Cursors.Default;
        _tip.SetToolTip(_list, RowTip(zone));
        // Only the two affected rows are redrawn. The old index is range-checked because the list
        // may have been refilled with fewer rows.
        if (old >= 0 && old < _list.Items.Count)
        {
            _list.Invalidate(_list.GetItemRectangle(old));
        }
        if (row >= 0)
        {
            _list.Invalidate(_list.GetItemRectangle(row));
        }
    }

    /// <summary>
    /// An empty string removes the tooltip.
    /// </summary>
    private static string RowTip(int zone) => zone switch
    {
        2 => T("Copy password"),
        1 => T("Copy login"),
        _ => "",
    };

    private void ClickRow(Point p)
    {
        var (row, zone) = HitRow(p);
        // Misses and empty-field buttons do nothing. A click on an empty copy button does not open
        // the entry either.
        if (row < 0 || zone < 0)
        {
            return;
        }
        var view = (PasswordView)_list.Items[row];
        switch (zone)
        {
            case 1:
                // Copying a login gets its own short message; the password copy uses Copy's
                // default, which states how long the clipboard keeps it.
                Copy(PasswordEntry.Field(view.Data, "login"), false, new PasswordClipboard.Copied(view.Uuid, "login"), () => T("Login copied."));
                break;
            case 2:
                Copy(PasswordEntry.Field(view.Data, "password"), true, new PasswordClipboard.Copied(view.Uuid, "password"));
                break;
            default:
                OpenEntry(row);
                break;
        }
    }

    // Owner-drawn so the rows take the theme's colours and carry their copy
    // buttons.
    private void DrawEntry(object? sender, DrawItemEventArgs e)
    {
        // DrawItem can be raised with index -1, for example for an empty list, so those calls draw
        // nothing.
        if (e.Index < 0 || e.Index >= _list.Items.Count)
        {
            return;
        }
        var view = (PasswordView)_list.Items[e.Index];
        var g = e.Graphics;
        var bounds = e.Bounds;
        // A hovered or selected row gets the surface colour shaded by 0.08.
        using (var back = new SolidBrush(e.Index == _hotRow || (e.State & DrawItemState.Selected) != 0
                   ? Theme.Shade(Brand.Surface, 0.08)
                   : Brand.Surface))
        {
            g.FillRectangle(back, bounds);
        }
        var ink = Theme.Readable(Theme.Text, Brand.Surface);
        var pad = Dpi.Px(this, 8);
        if (view.Data == null)
        {
            // An entry that could not be decrypted cannot be named. It shows
            // as such rather than as a blank row.
            var note = T("Unreadable entry - kept as it is");
            TextRenderer.DrawText(g, note, _list.Font, new Rectangle(bounds.Left + pad, bounds.Top, bounds.Width - pad * 2, bounds.Height), Warn,
                Flow(RowText, note));
            return;
        }
        var (loginClip, passwordClip) = ButtonsOf(bounds);
        // The name area stops one pad short of the login button. Math.Max keeps the width from
        // going negative on a very narrow list.
        var text = new Rectangle(bounds.Left + pad, bounds.Top, Math.Max(0, loginClip.Left - pad - bounds.Left - pad), bounds.Height);

        var name = PasswordEntry.Name(view.Data);
        if (name.Length == 0)
        {
            name = T("(no name)");
        }
        // A conflict copy is flagged before "not synced"; an entry can show only one of the two.
        var flag = PasswordEntry.ConflictOf(view.Data) != null ? T("conflict copy") : view.Unsynced ? T("not synced") : "";
        var nameWidth = TextRenderer.MeasureText(g, name, _list.Font, text.Size, Flow(RowText, name)).Width;
        TextRenderer.DrawText(g, name, _list.Font, text, ink, Flow(RowText, name));
        // The marker follows the name and yields when the name is long: a
        // marker squashed against an ellipsis reads as part of the name.
        if (flag.Length > 0 && nameWidth + Dpi.Px(this, 12) < text.Width)
        {
            var after = new Rectangle(text.Left + nameWidth + pad, bounds.Top, text.Width - nameWidth - pad, bounds.Height);
            TextRenderer.DrawText(g, flag, _list.Font, after, Theme.Readable(Theme.Highlight, Brand.Surface), Flow(RowText, flag));
        }

        // A copy button is drawn as disabled when its field is empty, and as hot only when the
        // pointer is over that same button.
        DrawRowButton(g, loginClip, view.Uuid, "login", PasswordEntry.Field(view.Data, "login").Length > 0, e.Index == _hotRow && _hotZone == 1);
        DrawRowButton(g, passwordClip, view.Uuid, "password", PasswordEntry.Field(view.Data, "password").Length > 0, e.Index == _hotRow && _hotZone == 2);
    }

    private void DrawRowButton(Graphics g, Rectangle r, string uuid, string field, bool enabled, bool hot)
    {
        // The hover shade shows only on a button that can be used.
        var fill = hot && enabled ? Theme.Shade(Theme.Field, 0.12) : Theme.Field;
        using (var back = new SolidBrush(fill))
        {
            g.FillRectangle(back, r);
        }
        var last = PasswordClipboard.Last;
        // This button is marked green while the clipboard's last copy came from this same entry
        // and field.
        var marked = last != null && last.Uuid == uuid && last.Field == field;
        var ink = !enabled ? Faint(Theme.OnField, Theme.Field) : marked ? Theme.Resolve("green", "green") : Theme.OnField;
        var smooth = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The tick shows only while PasswordClipboard.Ticking is set. After that, a marked button
        // goes back to the copy icon, still in green.
        if (marked && PasswordClipboard.Ticking)
        {
            DrawTick(g, r, ink);
        }
        else
        {
            DrawCopyIcon(g, r, ink, fill);
        }
        // The Graphics is shared with the rest of DrawEntry, so its smoothing mode is put back.
        g.SmoothingMode = smooth;
    }

    // A third of the way from the fill to the ink, so the square reads as a
    // control that has nothing to offer.
    private static Color Faint(Color ink, Color on) => Color.FromArgb(
        on.R + (ink.R - on.R) / 3,
        on.G + (ink.G - on.G) / 3,
        on.B + (ink.B - on.B) / 3);

    /// <summary>
    /// Two squares offset by 4; the front one is filled with the button colour first, so the back
    /// square's lines do not show through. The pair is centred on their combined size, box plus
    /// offset.
    /// </summary>
    private void DrawCopyIcon(Graphics g, Rectangle r, Color ink, Color fill)
    {
        var box = Dpi.Px(this, 9f);
        var offset = Dpi.Px(this, 4f);
        var x = r.Left + (r.Width - box - offset) / 2f;
        var y = r.Top + (r.Height - box - offset) / 2f;
        using var pen = new Pen(ink, Dpi.Px(this, 1.5f));
        using var back = new SolidBrush(fill);
        g.DrawRectangle(pen, x, y, box, box);
        g.FillRectangle(back, x + offset, y + offset, box, box);
        g.DrawRectangle(pen, x + offset, y + offset, box, box);
    }

    /// <summary>
    /// A three-point check mark, about 11.5 logical pixels wide, centred on the button.
    /// </summary>
    private void DrawTick(Graphics g, Rectangle r, Color ink)
    {
        var cx = r.Left + r.Width / 2f;
        var cy = r.Top + r.Height / 2f;
        using var pen = new Pen(ink, Dpi.Px(this, 2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(pen, new[]
        {
            new PointF(cx - Dpi.Px(this, 5.5f), cy),
            new PointF(cx - Dpi.Px(this, 1.5f), cy + Dpi.Px(this, 4f)),
            new PointF(cx + Dpi.Px(this, 6f), cy - Dpi.Px(this, 4.5f)),
        });
    }

    /// <summary>
    /// _shown is set to null, so the Render below makes RefreshEntry load the fields from the
    /// store.
    /// </summary>
    private void OpenEntry(int index)
    {
        if (index < 0 || index >= _list.Items.Count)
        {
            return;
        }
        _selected = ((PasswordView)_list.Items[index]).Uuid;
        _entryOpen = true;
        _shown = null;
        Say(null);
        Render();
    }

    /// <summary>
    /// The fields are wiped, then focus goes back to the list, so Enter can open a row again.
    /// </summary>
    private void CloseEntry()
    {
        _entryOpen = false;
        _editing = false;
        _shown = null;
        ClearFields();
        Render();
        _list.Focus();
    }

    /// <summary>
    /// Keeps an open entry in step with the store. Anything being worked on is
    /// left alone, and an entry that turns out to be gone says so rather than
    /// silently snapping back to the list.
    /// </summary>
    private void RefreshEntry()
    {
        // Does nothing for a closed entry. It also does nothing while editing, so a sync does not
        // overwrite what is being typed.
        if (!_entryOpen || _editing)
        {
            return;
        }
        var view = Current;
        if (view == null)
        {
            // The list page shows next, and the message is written there.
            _entryOpen = false;
            _shown = null;
            ClearFields();
            Say(() => T("That entry is no longer there - it was deleted, here or on another device."));
            return;
        }
        // Reloads when the entry is different, its unsynced flag changed, or its JSON content
        // differs. Otherwise the fields and any unmasked password are left as they are.
        if (_shown == null || _shown.Uuid != view.Uuid || view.Unsynced != _shown.Unsynced ||
            !JsonNode.DeepEquals(_shown.Data, view.Data))
        {
            ShowEntry(view);
        }
    }

    private void ShowEntry(PasswordView view)
    {
        // Showing an entry always ends edit mode and sets _shown to what is now on screen.
        _editing = false;
        _shown = view;
        SetBanner(view);
        var data = view.Data;
        _name.Text = PasswordEntry.Name(data);
        _url.Text = PasswordEntry.Field(data, "url");
        _login.Text = PasswordEntry.Field(data, "login");
        _password.Text = PasswordEntry.Field(data, "password");
        // Notes are stored with LF line endings. TextBox needs CRLF to break lines, and SaveEdit
        // converts back.
        _notes.Text = PasswordEntry.Field(data, "notes").ReplaceLineEndings("\r\n");
        SetReadOnly(true);
        ShowPassword(false);

        var readable = data != null;
        // An unreadable entry can only be deleted; Edit is hidden and the copy, show and open
        // buttons are disabled.
        _edit.Visible = readable;
        _delete.Visible = true;
        _save.Visible = _cancel.Visible = false;
        _generate.Visible = false;
        _copyLogin.Enabled = readable && _login.Text.Length > 0;
        _copyPassword.Enabled = readable && _password.Text.Length > 0;
        _show.Enabled = readable && _password.Text.Length > 0;
        _open.Enabled = PasswordEntry.LinkFor(_url.Text) != null;
    }

    private void SetBanner(PasswordView? view)
    {
        string text;
        // The checks run in order of priority: editing, unreadable, conflict copy, partly
        // unreadable, then not synced. Only the first that holds is shown.
        if (view == null)
        {
            text = "";
        }
        else if (_editing)
        {
            // Saving a conflict copy is how it stops being one, so say so before
            // that happens rather than after.
            text = PasswordEntry.ConflictOf(view.Data) != null ? T("This is a conflict copy. Saving it keeps it as a normal entry.") : "";
        }
        else if (view.Data == null)
        {
            text = T("This entry could not be decrypted. It is kept exactly as it is and never overwritten. Delete it only if you know you do not need it.");
        }
        else if (PasswordEntry.ConflictOf(view.Data) is { } original)
        {
            var originalEntry = PasswordStore.Entries.FirstOrDefault(e => e.Uuid == original);
            text = ConflictBanner(view.Data, originalEntry);
        }
        else if (PasswordEntry.IsPartlyUnreadable(view.Data))
        {
            text = T("Part of this entry could not be decrypted when the account was upgraded. The original is kept with it.");
        }
        else
        {
            text = view.Unsynced ? T("Not synced yet.") : "";
        }
        _banner.Text = text;
        _banner.Visible = text.Length > 0;
    }

    /// <summary>
    /// ConflictAt is read as UTC and shown in local time in the short "g" format. If it does not
    /// parse, the time is left out; if the original has gone, the entry's name is left out.
    /// </summary>
    private static string ConflictBanner(JsonObject data, PasswordView? original)
    {
        var had = DateTime.TryParse(PasswordEntry.ConflictAt(data), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var when);
        var time = had ? when.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "";
        if (original == null)
        {
            return had
                ? T("Conflict copy: another device changed this entry at the same time on {when}, so both versions were kept. Edit this to keep it, or delete either copy.", ("when", time))
                : T("Conflict copy: another device changed this entry at the same time, so both versions were kept. Edit this to keep it, or delete either copy.");
        }
        var name = PasswordEntry.Name(original.Data);
        return had
            ? T("Conflict copy: another device changed “{name}” at the same time on {when}, so both versions were kept. Edit this to keep it, or delete either copy.", ("name", name), ("when", time))
            : T("Conflict copy: another device changed “{name}” at the same time, so both versions were kept. Edit this to keep it, or delete either copy.", ("name", name));
    }

    /// <summary>
    /// Read-only boxes take the surface colours, so a shown entry reads as text and only edit mode
    /// looks like a form.
    /// </summary>
    private void SetReadOnly(bool readOnly)
    {
        foreach (var box in new TextBox[] { _name, _url, _login, _password, _notes })
        {
            box.ReadOnly = readOnly;
            box.BackColor = readOnly ? Brand.Surface : Theme.Field;
            box.ForeColor = readOnly ? Theme.Readable(Theme.Text, Brand.Surface) : Theme.OnField;
        }
    }

    /// <summary>
    /// A null uuid starts a new entry. An existing entry that is gone or unreadable cannot be
    /// edited, and the call returns without changing anything.
    /// </summary>
    private void BeginEdit(string? uuid)
    {
        var view = uuid == null ? null : Current;
        if (uuid != null && view?.Data == null)
        {
            return;
        }
        _editing = true;
        _entryOpen = true;
        _subPage = null;
        _selected = uuid;
        _shown = null;
        // For an existing entry the fields already hold what ShowEntry loaded, and editing starts
        // from that.
        if (view == null)
        {
            ClearFields();
        }
        SetBanner(view);
        SetReadOnly(false);
        // A new entry starts with its password shown.
        ShowPassword(uuid == null);
        _edit.Visible = _delete.Visible = false;
        _save.Visible = _cancel.Visible = true;
        _generate.Visible = true;
        // Enabled even for empty fields while editing. Marked returns null then, so no list row is
        // marked by these copies.
        _copyLogin.Enabled = _copyPassword.Enabled = _show.Enabled = true;
        Say(null);
        // RefreshEntry skips its work while _editing is set, so this Render shows the entry page
        // with the typed fields left in place.
        Render();
        _name.Focus();
        _name.SelectAll();
    }

    private void CancelEdit()
    {
        _editing = false;
        // A new entry has no uuid, so Current is null and the entry closes instead of reloading.
        var view = Current;
        if (view != null)
        {
            ShowEntry(view);
        }
        else
        {
            CloseEntry();
        }
        Render();
    }

    private void SaveEdit()
    {
        // Everything is read before the await. Notes go back to LF, to match ShowEntry's
        // conversion.
        var uuid = _selected;
        var name = _name.Text;
        var url = _url.Text;
        var login = _login.Text;
        var password = _password.Text;
        var notes = _notes.Text.ReplaceLineEndings("\n");
        Do(async () =>
        {
            var (saved, said) = await PasswordStore.Save(uuid, name, url, login, password, notes);
            _editing = false;
            // A new entry gets its uuid from Save. With _shown set to null, the Render in Do's
            // finally loads the saved entry read-only; if Save throws, edit mode stays.
            _selected = saved;
            _shown = null;
            return said;
        });
    }

    /// <summary>
    /// Asks first, with No as the default button, because a delete reaches every device.
    /// </summary>
    private void DeleteSelected()
    {
        var view = Current;
        if (view == null)
        {
            return;
        }
        var name = view.Data == null ? T("Delete this unreadable entry? This removes it from every device.") : T("Delete “{name}”? This removes it from every device.", ("name", PasswordEntry.Name(view.Data)));
        if (MessageBox.Show(FindForm(), name,
                T("Delete entry"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2, Locale.BoxOptions) != DialogResult.Yes)
        {
            return;
        }
        var uuid = view.Uuid;
        Do(async () =>
        {
            var said = await PasswordStore.Delete(uuid);
            // The entry closes only if the store no longer lists this uuid after the call.
            if (PasswordStore.Entries.All(e => e.Uuid != uuid))
            {
                _entryOpen = false;
                _selected = null;
                _shown = null;
                ClearFields();
            }
            return said;
        });
    }

    /// <summary>
    /// UseSystemPasswordChar is the masked flag, and ShowLabel reads it to pick "Show" or "Hide".
    /// </summary>
    private void ShowPassword(bool show)
    {
        _password.UseSystemPasswordChar = !show;
        _show.Text = ShowLabel();
    }

    private string ShowLabel() => _password.UseSystemPasswordChar ? T("Show") : T("Hide");

    /// <summary>Opens the entry's address, when it is one that can be opened.</summary>
    private void OpenAddress()
    {
        // LinkFor gives null for text it does not accept as an address, and then nothing opens.
        var url = PasswordEntry.LinkFor(_url.Text);
        if (url != null)
        {
            _openAddress(url);
        }
    }

    /// <summary>
    /// No marker while editing or for a new entry, because such a copy may not match any saved row.
    /// </summary>
    private PasswordClipboard.Copied? Marked(string field)
    {
        var uuid = _selected;
        return uuid == null || _editing ? null : new PasswordClipboard.Copied(uuid, field);
    }

    private void Copy(string text, bool secret, PasswordClipboard.Copied? what, Func<string>? said = null)
    {
        // A false result from PasswordClipboard.Copy is reported as an error and no success
        // message is shown.
        if (!PasswordClipboard.Copy(text, secret, what))
        {
            Say(() => T("Nothing was copied."), error: true);
            return;
        }
        if (said != null)
        {
            Say(said);
            return;
        }
        // A copied password's message states how many whole seconds PasswordClipboard.Keep lets it
        // stay.
        Say(secret
            ? () => N("Password copied. It leaves the clipboard in {count} seconds.", (long)PasswordClipboard.Keep.TotalSeconds)
            : () => T("Copied."));
    }

    private void SignIn()
    {
        // All inputs are read now, so edits made while the call is running do not change it.
        var service = _chosen;
        var user = _signInUser.Text;
        var password = _signInPassword.Text;
        var keep = _signInKeep.Checked;
        Do(async () =>
        {
            try
            {
                return await PasswordStore.SignIn(service, user, password, keep);
            }
            catch (PasswordsException x) when (x.Code == "reset")
            {
                OfferRecovery(user);
                throw;
            }
        });
    }

    private void Unlock()
    {
        var password = _unlockPassword.Text;
        Do(async () =>
        {
            try
            {
                var said = await PasswordStore.Unlock(password);
                _unlockPassword.Clear();
                return said;
            }
            catch (PasswordsException x) when (x.Code == "reset")
            {
                OfferRecovery(PasswordStore.User ?? "");
                throw;
            }
            catch (PasswordsException)
            {
                _unlockPassword.SelectAll();
                throw;
            }
        });
    }

    // When the website has reset the password, this machine can only go on
    // through the recover page.
    private void OfferRecovery(string user)
    {
        // The login is carried over; it is shown for editing only when signed out, as SyncRecover
        // decides.
        _recovering = true;
        _recoverUser.Text = user;
        Render();
        _recoverReset.Focus();
    }

    private void Recover()
    {
        var keep = _recoverKeep.Checked;
        var reset = _recoverReset.Text;
        var old = _recoverOld.Text;
        // With "use reset" checked, the reset password becomes the new master password and the new
        // and confirm boxes are ignored.
        var fresh = _recoverUseReset.Checked ? reset : _recoverNew.Text;
        // The checks come before Do, in this order: matching new passwords (when not reusing the
        // reset), an old password when keeping entries, and the tick box when starting over.
        if (!_recoverUseReset.Checked && _recoverNew.Text != _recoverConfirm.Text)
        {
            Say(() => T("The two new passwords are not the same."), error: true);
            return;
        }
        if (keep && old.Length == 0)
        {
            Say(() => T("Enter the old master password."), error: true);
            return;
        }
        if (!keep && !_recoverFreshSure.Checked)
        {
            Say(() => T("Tick the box to start over."), error: true);
            return;
        }
        var service = _chosen;
        var user = _recoverUser.Text;
        // The keep-a-copy choice comes from the sign-in page's checkbox, as the recover page has
        // none.
        var copy = _signInKeep.Checked;
        Do(async () =>
        {
            // Passing null for the old password tells Recover the entries are not kept.
            var said = await PasswordStore.Recover(service, user, copy,
                reset, keep ? old : null, fresh);
            // All recovery secrets are wiped only after success; on failure they stay for another
            // try.
            foreach (var box in new[] { _recoverReset, _recoverOld, _recoverNew, _recoverConfirm })
            {
                box.Clear();
            }
            _recovering = false;
            _subPage = null;
            return said;
        });
    }

    private void ChangePassword()
    {
        // Checked before anything is sent; a mismatch never reaches the store.
        if (_changeNew.Text != _changeConfirm.Text)
        {
            Say(() => T("The two new passwords are not the same."), error: true);
            return;
        }
        var current = _changeCurrent.Text;
        var next = _changeNew.Text;
        Do(async () =>
        {
            var said = await PasswordStore.ChangePassword(current, next);
            // Leaves the change page from inside the operation; Do's Render then shows the list.
            ShowSub(null);
            return said;
        });
    }

    /// <summary>The other places this account is signed in, each with a way to sign it out.</summary>
    private void ShowDevices()
    {
        // The page first shows a placeholder line, then the list fills in when Devices returns.
        ShowSub(_devicesPage);
        FillDevices(null);
        Do(LoadDevices);
    }

    /// <summary>
    /// Returns null, so Do writes no message after a successful load.
    /// </summary>
    private async Task<Func<string>?> LoadDevices()
    {
        FillDevices(await PasswordStore.Devices());
        return null;
    }

    private void FillDevices(IReadOnlyList<PmDevice>? devices)
    {
        var page = _devicesPage;
        page.SuspendLayout();
        // Old rows are removed and disposed. Their size and text setters are pruned just below, so
        // later replays do not touch disposed controls.
        foreach (var old in page.Controls.Cast<Control>().ToList())
        {
            page.Controls.Remove(old);
            old.Dispose();
        }
        _sizes.RemoveAll(s => s.Owner.IsDisposed);
        _texts.RemoveAll(t => t.Owner.IsDisposed);

        page.Controls.Add(BackHeading(() => T("Signed-in devices"), () => ShowSub(null)));
        if (devices == null)
        {
            page.Controls.Add(Prose(() => T("Asking Password Map…")));
        }
        else
        {
            foreach (var d in devices)
            {
                var row = new Panel { Tag = "stretch" };
                var name = new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, Tag = "ink" };
                Worded(name, () => name.Text = DeviceName(d));
                // The current device gets no sign-out button and its name takes the whole row.
                Button? sign = d.Current ? null : MakeButton("✕", Kind.Plain, 34);
                Sized(row, () =>
                {
                    row.Size = new Size(Dpi.Px(this, 320), ButtonHeight);
                    row.Margin = Dpi.Px(this, new Padding(0, 0, 0, 6));
                    if (sign == null)
                    {
                        name.SetBounds(0, 0, row.Width, ButtonHeight);
                        return;
                    }
                    sign.Location = new Point(row.Width - sign.Width, 0);
                    name.SetBounds(0, 0, sign.Left - Gap, ButtonHeight);
                });
                if (sign != null)
                {
                    sign.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    Worded(sign, () => sign.AccessibleName = T("Sign out {name}", ("name", d.Name)));
                    // The token id is captured per device, so each button revokes its own device.
                    var id = d.TokenId;
                    sign.Click += (_, _) => Do(async () =>
                    {
                        var said = await PasswordStore.RevokeDevice(id);
                        // The list is reloaded within the same Do, so the revoked device
                        // disappears before the message shows.
                        await LoadDevices();
                        return said;
                    });
                    row.Controls.Add(sign);
                }
                name.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                row.Controls.Add(name);
                page.Controls.Add(row);
            }
        }
        // New controls need the theme colours and key hooks that the constructor gave the first
        // controls, and need fitting to the page width.
        ApplyThemeTo(page);
        WatchKeys(page);
        FitStack(page);
        page.ResumeLayout();
    }

    /// <summary>
    /// The current device and a device with scope "reset" each get a suffix; both can apply at
    /// once, and neither leaves the bare name.
    /// </summary>
    private static string DeviceName(PmDevice d)
    {
        var current = d.Current;
        var reset = d.Scope == "reset";
        return current && reset ? T("{name}  (this machine)  (reset in progress)", ("name", d.Name))
            : current ? T("{name}  (this machine)", ("name", d.Name))
            : reset ? T("{name}  (reset in progress)", ("name", d.Name))
            : d.Name;
    }

    private void SignOut()
    {
        var unsynced = PasswordStore.Unsynced;
        var host = PasswordStore.Host;
        // A count of unsynced changes gives the most specific warning. Locked with a local copy,
        // the count may not be known, so a general warning is given; otherwise there is none.
        var text = unsynced > 0
            ? N("Sign out of Password Map on this machine? Your entries stay on {host}.\n\n{count} changes here have not synced and will be lost.", unsynced, ("host", host))
            : PasswordStore.State == PasswordsState.Locked && PasswordStore.KeepCopy
                ? T("Sign out of Password Map on this machine? Your entries stay on {host}.\n\nAnything changed here that has not synced will be lost.", ("host", host))
                : T("Sign out of Password Map on this machine? Your entries stay on {host}.", ("host", host));
        // No is the default button, so pressing Enter by accident does not sign out.
        if (MessageBox.Show(FindForm(), text, T("Sign out"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2, Locale.BoxOptions) != DialogResult.Yes)
        {
            return;
        }
        Do(() => PasswordStore.SignOut());
    }

    private void RemoveLocalData()
    {
        var keep = T("Remove the encrypted copy of your entries from this machine? They stay on {host}, and are fetched each time you unlock. Passwords stays signed in.", ("host", PasswordStore.Host));
        if (MessageBox.Show(FindForm(), keep, T("Remove local data"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2, Locale.BoxOptions) != DialogResult.Yes)
        {
            return;
        }
        // Signing in stays as it is; only the local copy setting is turned off.
        Do(() => PasswordStore.SetKeepCopy(false));
    }

    /// <summary>
    /// Runs one operation with the wait cursor up, and shows whatever it ended
    /// with. Falling back to Locked is the store's own business and is done
    /// inside it, so a failure here never leaves the pane showing entries it
    /// has just been told to throw away.
    /// </summary>
    private async void Do(Func<Task<Func<string>?>> op)
    {
        // A second call while one is running is dropped, not queued, so a double click or repeated
        // Enter runs the operation once.
        if (_busy)
        {
            return;
        }
        _busy = true;
        UseWaitCursor = true;
        Say(() => T("Working…"));
        try
        {
            // The operation returns a function rather than a string, so ApplyLanguage can reword
            // the message later.
            Say(await op());
        }
        catch (PasswordsException x)
        {
            // A PasswordsException carries its own message function and is shown as an error. Any
            // other exception gets a generic line.
            Say(x.Text, error: true);
        }
        catch (Exception)
        {
            Say(() => T("Something went wrong. Try again."), error: true);
        }
        finally
        {
            _busy = false;
            UseWaitCursor = false;
            // Render runs after every operation, success or failure, to match whatever state the
            // store has reached.
            if (!IsDisposed)
            {
                Render();
            }
        }
    }

    // Said in the page that is showing, so a sign-in failure appears on the
    // sign-in page rather than behind it. The message keeps the function it
    // was given, so a language change redraws the notice rather than leaving
    // it in the old language.
    private Func<string>? _said;
    /// <summary>
    /// The label that _said was written to, so ApplyLanguage rewrites the message in place even
    /// after the page has changed.
    /// </summary>
    private Label? _saidOn;

    /// <summary>
    /// The first visible page that has a form message line is the target, else _message. All other
    /// message lines are blanked, so only one message shows at a time.
    /// </summary>
    private void Say(Func<string>? text, bool error = false)
    {
        var target = _formMessages.FirstOrDefault(kv => kv.Key.Visible).Value ?? _message;
        foreach (var label in _formMessages.Values.Append(_message))
        {
            if (label != target)
            {
                label.Text = "";
            }
        }
        _said = text;
        _saidOn = target;
        // A null text clears the target; an error is drawn in Warn, anything else in the passive
        // colour.
        target.Text = text?.Invoke() ?? "";
        target.ForeColor = error ? Warn : Theme.Readable(Theme.Passive, Brand.Surface);
    }

    /// <summary>
    /// Drops everything this pane was holding: the open entry, the list, and
    /// the passwords being typed. Also called when the pane is disposed.
    /// </summary>
    private void ClearSecrets()
    {
        // Wipes the open entry, the list, the search and every master-password box, including
        // those on hidden pages.
        _editing = false;
        _entryOpen = false;
        _selected = null;
        _shown = null;
        ClearFields();
        _list.Items.Clear();
        _search.Clear();
        foreach (var box in new[] { _unlockPassword, _signInPassword, _noticePassword, _recoverReset, _recoverOld, _recoverNew, _recoverConfirm, _changeCurrent, _changeNew, _changeConfirm })
        {
            box.Clear();
        }
    }

    /// <summary>
    /// Only the five entry fields; the flags that say an entry is open are left to the caller.
    /// </summary>
    private void ClearFields()
    {
        foreach (var box in new[] { _name, _url, _login, _password, _notes })
        {
            box.Clear();
        }
    }

    /// <summary>
    /// The labels set here carry no string tag, so ApplyThemeTo leaves them alone. SetReadOnly
    /// recolours the entry fields for the current mode.
    /// </summary>
    internal void ApplyTheme()
    {
        BackColor = Brand.Surface;
        _header.BackColor = Brand.Surface;
        _noticeBar.BackColor = Theme.Field;
        _noticeText.ForeColor = Theme.OnField;
        _title.ForeColor = Theme.Text;
        _server.BackColor = Theme.Field;
        _server.ForeColor = Theme.OnField;
        _empty.ForeColor = Theme.Readable(Theme.Passive, Brand.Surface);
        _banner.ForeColor = Theme.Readable(Theme.Highlight, Brand.Surface);
        _list.BackColor = Brand.Surface;
        _list.ForeColor = Theme.Readable(Theme.Text, Brand.Surface);
        ApplyThemeTo(this);
        SetReadOnly(!_editing);
        _footer.Invalidate();
        _list.Invalidate();
    }

    /// <summary>
    /// Buttons are coloured by their Kind tag and labels by their string tag: "heading" and "ink"
    /// get the main text colour, other tags the passive one. Untagged labels keep their colours.
    /// </summary>
    private static void ApplyThemeTo(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            switch (child)
            {
                case Button b when b.Tag is Kind kind:
                    b.BackColor = Fill(kind);
                    b.ForeColor = Ink(kind);
                    b.FlatAppearance.MouseOverBackColor = Theme.Shade(b.BackColor, 0.12);
                    break;
                case TextBox box:
                    box.BackColor = Theme.Field;
                    box.ForeColor = Theme.OnField;
                    break;
                case CheckBox:
                case RadioButton:
                    child.ForeColor = Theme.Readable(Theme.Text, Brand.Surface);
                    break;
                case Label l when l.Tag is string tag:
                    l.ForeColor = tag is "heading" or "ink" ? Theme.Readable(Theme.Text, Brand.Surface) : Theme.Readable(Theme.Passive, Brand.Surface);
                    break;
            }
            ApplyThemeTo(child);
        }
    }

    /// <summary>
    /// Go buttons are green and Aside buttons yellow, each through Theme.Resolve. Plain buttons use
    /// the field colour.
    /// </summary>
    private static Color Fill(Kind kind) => kind switch
    {
        Kind.Go => Theme.Resolve("green", "green"),
        Kind.Aside => Theme.Resolve("yellow", "yellow"),
        _ => Theme.Field,
    };

    /// <summary>
    /// Text on a coloured button is whatever Theme.Contrast gives for its fill; Plain buttons use
    /// the field's text colour.
    /// </summary>
    private static Color Ink(Kind kind) => kind == Kind.Plain ? Theme.OnField : Theme.Contrast(Fill(kind));

    internal void ApplyLanguage()
    {
        if (IsDisposed)
        {
            return;
        }
        // Every registered string is set again. Button widths are worked out again in the same
        // pass, because MakeButton's text setter also sets the width.
        _texts.RemoveAll(t => t.Owner.IsDisposed);
        foreach (var (_, apply) in _texts.ToList())
        {
            apply();
        }
        if (_entryOpen)
        {
            // While editing, the banner follows the store's view of the entry; otherwise it
            // follows the view on screen.
            SetBanner(_editing ? Current : _shown);
        }
        var whereShown = _saidOn;
        if (whereShown != null && !whereShown.IsDisposed)
        {
            whereShown.Text = _said?.Invoke() ?? "";
        }
        Render();
        // Render and ApplySizes run after the words change, because longer strings can need new
        // button widths and new layout.
        ApplySizes();
        _tip.SetToolTip(_list, RowTip(_hotZone));
        _list.Invalidate();
        _footer.Invalidate();
    }

    // A top-down page that scrolls when it outgrows the pane. FitStack keeps
    // auto-sized text within its width and widens the children tagged
    // "stretch" to fill it.
    private FlowLayoutPanel Stack()
    {
        // Top-down with no wrapping, so each child takes its own line; AutoScroll adds a scrollbar
        // when the content is taller than the pane.
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.AutoScroll = true;
        Sized(panel, () => panel.Padding = new Padding(Pad, Dpi.Px(this, 4), Pad, Pad));
        panel.Resize += (_, _) => FitStack(panel);
        panel.ControlAdded += (_, _) => FitStack(panel);
        return panel;
    }

    private void FitStack(FlowLayoutPanel p)
    {
        // In logical units, a client width of 352 with 28 of padding and no scrollbar gives 322.
        // The width never drops below 120.
        var width = Math.Max(Dpi.Px(this, 120), p.ClientSize.Width - p.Padding.Horizontal - (p.VerticalScroll.Visible ? 0 : Dpi.Px(this, 2)));
        foreach (Control child in p.Controls)
        {
            // Auto-sized labels and rows are capped at the width so they wrap; children tagged
            // "stretch" are set to the width less their margins.
            var fixedContent = child is Label { AutoSize: true } || child is FlowLayoutPanel { AutoSize: true };
            if (fixedContent)
            {
                child.MaximumSize = new Size(width, 0);
            }
            else if (Equals(child.Tag, "stretch"))
            {
                child.Width = width - child.Margin.Horizontal;
            }
        }
    }

    private static Control Stretch(Control c)
    {
        c.Tag = "stretch";
        return c;
    }

    /// <summary>
    /// Buttons are placed from the right, last argument first. On a 320 row with one 60-wide
    /// button, the button sits at 260 and the box is 254 wide, centred 1 pixel down for 28 against
    /// 26.
    /// </summary>
    private Panel BoxRow(TextBox box, params Button[] buttons)
    {
        StyleBox(box);
        var row = new Panel { Tag = "stretch" };
        Sized(row, () =>
        {
            row.Size = new Size(Dpi.Px(this, 320), ButtonHeight);
            row.Margin = Dpi.Px(this, new Padding(0, 0, 0, 10));
            var obstruct = row.Width;
            foreach (var b in buttons.Reverse())
            {
                b.Location = new Point(obstruct - b.Width, 0);
                obstruct = b.Left - Gap;
            }
            box.SetBounds(0, (ButtonHeight - FieldHeight) / 2, obstruct, FieldHeight);
        });
        foreach (var b in buttons.Reverse())
        {
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            row.Controls.Add(b);
        }
        box.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        row.Controls.Add(box);
        return row;
    }

    /// <summary>
    /// Each button gets a gap to its right and below, so buttons that wrap keep their spacing.
    /// </summary>
    private FlowLayoutPanel Row(params Button[] buttons)
    {
        // WrapContents, so a pane too narrow for a button drops it onto a
        // second row instead of clipping it.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true };
        Sized(row, () =>
        {
            row.Margin = Dpi.Px(this, new Padding(0, 0, 0, 10));
            foreach (var b in buttons)
            {
                b.Margin = new Padding(0, 0, Gap, Gap);
            }
        });
        foreach (var b in buttons)
        {
            row.Controls.Add(b);
        }
        return row;
    }

    /// <summary>
    /// A right-to-left flow puts the first control added at the right. Adding in reverse puts the
    /// last argument rightmost, so RowRight(_register, _signInGo) has Sign in at the edge.
    /// </summary>
    private FlowLayoutPanel RowRight(params Button[] buttons)
    {
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Tag = "stretch" };
        Sized(row, () =>
        {
            row.Size = new Size(Dpi.Px(this, 320), ButtonHeight + Dpi.Px(this, 2));
            row.Margin = Dpi.Px(this, new Padding(0, 2, 0, 12));
            foreach (var b in buttons)
            {
                b.Margin = new Padding(Gap, 0, 0, 0);
            }
        });
        foreach (var b in buttons.Reverse())
        {
            row.Controls.Add(b);
        }
        return row;
    }

    /// <summary>
    /// Place runs again when the child's size changes, as when rewording changes a checkbox's
    /// preferred width. Math.Max keeps the child from starting left of the row.
    /// </summary>
    private Panel Centred(Control c)
    {
        var row = new Panel { Tag = "stretch" };
        void Place()
        {
            row.Height = c.PreferredSize.Height + Dpi.Px(this, 4);
            c.Location = new Point(Math.Max(0, (row.Width - c.PreferredSize.Width) / 2), Dpi.Px(this, 2));
        }
        Sized(row, () =>
        {
            row.Width = Dpi.Px(this, 320);
            row.Margin = Dpi.Px(this, new Padding(0, 0, 0, 10));
            Place();
        });
        c.SizeChanged += (_, _) => Place();
        c.Anchor = AnchorStyles.Top;
        row.Controls.Add(c);
        return row;
    }

    /// <summary>
    /// The "‹" glyph and the hand cursor mark the heading as the way back; clicking it runs the
    /// given action.
    /// </summary>
    private Label BackHeading(Func<string> text, Action back)
    {
        var l = new Label { AutoSize = true, Tag = "heading", UseMnemonic = false, Cursor = Cursors.Hand };
        Worded(l, () => l.Text = "‹  " + text());
        Sized(l, () => l.Margin = Dpi.Px(this, new Padding(0, 0, 0, 12)));
        l.Font = Dpi.Scaled(l, new Font(l.Font.FontFamily, 10.5f, FontStyle.Bold));
        l.Click += (_, _) => back();
        return l;
    }

    /// <summary>
    /// Keyed by page, so Say can find the message line of whichever page is visible.
    /// </summary>
    private Label FormMessage(Control page)
    {
        var label = new Label { AutoSize = true, UseMnemonic = false, Margin = new Padding(0) };
        _formMessages[page] = label;
        return label;
    }

    /// <summary>
    /// The "prose" tag gives the passive colour in ApplyThemeTo; FitStack wraps the text because it
    /// is auto-sized.
    /// </summary>
    private Label Prose(Func<string> text) => WithText(Margined(new Label { AutoSize = true, Tag = "prose", UseMnemonic = false }, new Padding(0, 0, 0, 12)), text);

    /// <summary>
    /// Also tagged for the passive colour, with a small margin above and below so it sits close to
    /// the field it names.
    /// </summary>
    private Label FieldLabel(Func<string> text) => WithText(Margined(new Label { AutoSize = true, Tag = "label" }, new Padding(0, 2, 0, 3)), text);

    /// <summary>
    /// The text setter is registered with Worded, so it is set again on a language change.
    /// </summary>
    private T WithText<T>(T c, Func<string> text) where T : Control
    {
        Worded(c, () => c.Text = text());
        return c;
    }

    /// <summary>
    /// The margin is given in logical pixels and scaled again on each DPI change.
    /// </summary>
    private T Margined<T>(T c, Padding logical) where T : Control
    {
        Sized(c, () => c.Margin = Dpi.Px(this, logical));
        return c;
    }

    /// <summary>
    /// Every form box is FieldHeight high with a 10-pixel margin below it.
    /// </summary>
    private TextBox Box(TextBox box, Func<string>? placeholder = null, bool secret = false)
    {
        StyleBox(box, placeholder, secret);
        Sized(box, () =>
        {
            box.Height = FieldHeight;
            box.Margin = Dpi.Px(this, new Padding(0, 0, 0, 10));
        });
        return box;
    }

    /// <summary>
    /// Colours are set here for boxes made before ApplyTheme runs; without a placeholder the box
    /// gets no accessible name from this method.
    /// </summary>
    private void StyleBox(TextBox box, Func<string>? placeholder = null, bool secret = false)
    {
        box.BorderStyle = BorderStyle.FixedSingle;
        box.UseSystemPasswordChar = secret;
        box.BackColor = Theme.Field;
        box.ForeColor = Theme.OnField;
        if (placeholder == null)
        {
            return;
        }
        // The placeholder is the only thing telling a reader what a field is.
        // Using it as the accessible name as well means a screen reader says
        // the same as the screen shows instead of going silent.
        Worded(box, () =>
        {
            var said = placeholder();
            box.PlaceholderText = said;
            box.AccessibleName = said;
        });
    }

    /// <summary>
    /// The text comes from a function so it follows the language; the flat style takes its border
    /// and checked colours from the theme.
    /// </summary>
    private void StyleCheck(CheckBox box, Func<string> text)
    {
        WithText(box, text);
        box.AutoSize = true;
        box.FlatStyle = FlatStyle.Flat;
        box.FlatAppearance.BorderColor = Theme.Passive;
        box.FlatAppearance.CheckedBackColor = Theme.Field;
        Margined(box, new Padding(0, 2, 0, 8));
    }

    /// <summary>
    /// As StyleCheck, but with a smaller bottom margin so the two radios sit close together.
    /// </summary>
    private void StyleRadio(RadioButton radio, Func<string> text)
    {
        WithText(radio, text);
        radio.AutoSize = true;
        radio.FlatStyle = FlatStyle.Flat;
        Margined(radio, new Padding(0, 2, 0, 4));
    }

    /// <summary>
    /// The glyph is set once and never reworded, as the symbol does not change with the language.
    /// </summary>
    private Button MakeButton(string glyph, Kind kind, int width)
    {
        var b = MakeButton(kind, width);
        b.Text = glyph;
        return b;
    }

    /// <summary>
    /// The width is worked out again each time the text is set, so a longer word in another
    /// language widens the button.
    /// </summary>
    private Button MakeButton(Func<string> text, Kind kind, int width)
    {
        var b = MakeButton(kind, width);
        Worded(b, () =>
        {
            b.Text = text();
            b.Width = ButtonWidth(b, width);
        });
        return b;
    }

    // At least the given width, wider when the text needs it.
    private int ButtonWidth(Button b, int width)
    {
        // An empty text needs no room, so the floor alone applies. Text 50 pixels wide plus 16 is
        // 66, under a 92 floor, giving 92.
        return Math.Max(Dpi.Px(this, width), b.Text.Length == 0
            ? 0
            : TextRenderer.MeasureText(b.Text, b.Font).Width + Dpi.Px(this, 16));
    }

    /// <summary>
    /// The Kind goes into Tag, where ApplyThemeTo finds it to recolour the button on a theme
    /// change.
    /// </summary>
    private Button MakeButton(Kind kind, int width)
    {
        var b = new Button { FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, UseMnemonic = false, Tag = kind, BackColor = Fill(kind), ForeColor = Ink(kind) };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Theme.Shade(b.BackColor, 0.12);
        Sized(b, () => b.Size = new Size(ButtonWidth(b, width), ButtonHeight));
        return b;
    }

    /// <summary>
    /// Plain is a neutral button, Go the main action of a form, Aside a second action beside it;
    /// the colour of each is chosen by Fill.
    /// </summary>
    private enum Kind { Plain, Go, Aside }

    // The colour errors are drawn in.
    private static readonly Color Warn = Color.FromArgb(255, 157, 157);

    /// <summary>
    /// One line of account, server and sync status under the controls.
    /// Repainted whenever its text changes and on theme and language changes.
    /// </summary>
    // The centre part is placed first, then the left and right parts in the
    // room either side of it.
    private sealed class Footer : Control
    {
        /// <summary>
        /// The three strings last passed to Set; OnPaint draws them, and Set compares against them.
        /// </summary>
        private string _left = "";
        private string _centre = "";
        private string _right = "";

        internal Footer()
        {
            // Double buffering with all painting in OnPaint avoids flicker. ResizeRedraw repaints
            // on any size change, because the centre text is placed from the width.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.UserMouse, false);
        }

        internal void Set(string left, string centre, string right)
        {
            // Equal strings skip Invalidate, so Render's call on every store change costs no
            // repaint when nothing changed.
            if (left == _left && centre == _centre && right == _right)
            {
                return;
            }
            (_left, _centre, _right) = (left, centre, right);
            Invalidate();
        }

        /// <summary>
        /// The centre text is capped at the full band width. With a band 300 wide and a centre 100
        /// wide, the centre takes 100 to 200, the left text ends 8 before it and the right text
        /// starts 8 after it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Brand.Surface);
            using (var pen = new Pen(Theme.Border))
            {
                g.DrawLine(pen, 0, 0, Width, 0);
            }
            var ink = Theme.Readable(Theme.Passive, Brand.Surface);
            var pad = PadOn(this);
            var gap = Dpi.Px(this, 8);
            var band = new Rectangle(pad, 1, Width - pad * 2, Height - 1);
            int Measure(string text) => Math.Min(band.Width, TextRenderer.MeasureText(g, text, Font).Width);
            var centreWidth = Measure(_centre);
            var centreBand = new Rectangle(band.Left + (band.Width - centreWidth) / 2, band.Top, centreWidth, band.Height);
            TextRenderer.DrawText(g, _centre, Font, centreBand, ink, Flow(RowText | TextFormatFlags.HorizontalCenter, _centre));
            TextRenderer.DrawText(g, _left, Font, Rectangle.FromLTRB(band.Left, band.Top, centreBand.Left - gap, band.Bottom), ink,
                Flow(RowText, _left));
            TextRenderer.DrawText(g, _right, Font, Rectangle.FromLTRB(centreBand.Right + gap, band.Top, band.Right, band.Bottom), ink,
                Flow(RowText | TextFormatFlags.Right, _right));
        }
    }
}
