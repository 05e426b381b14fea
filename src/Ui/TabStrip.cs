/*
 * Draws a browser-style tab bar and turns pointer input into events for its owner. The control
 * keeps no layout state: every rectangle (the mark, the tabs, the new-tab button, the update and
 * download slots, the menu button and window close) is recomputed from the current width and
 * DPI-scaled metrics each time it is needed. OnPaint draws those rectangles, and the mouse
 * handlers hit-test the same ones. Tab data lives in _items alongside the selected and hover
 * indices. The owner changes it through Insert, Add, MoveTab, RemoveAt and Update, and sets
 * SelectedIndex itself after TabSelected. Tabs scroll once they overflow at their minimum width,
 * and one shared timer animates every spinner.
 */
using eldeDor.App;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace eldeDor.Ui;

// Minimal tab bar: pill tabs, icons, close buttons; the selected tab opens into the toolbar below.
internal sealed class TabStrip : Control, IMessageFilter
{
    /// <summary>
    /// Event arguments carry positions in this list, so every mutation also adjusts _selected and
    /// _hotTab to keep them pointing at the same items.
    /// </summary>
    private readonly List<TabStripItem> _items = new();
    /// <summary>
    /// -1 means nothing is selected. RemoveAt clamps it to Count - 1, which becomes -1 when the
    /// last tab goes.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Index of the tab under the pointer, or -1. TrackHover sets it, and changes that shift
    /// indices reset it.
    /// </summary>
    private int _hotTab = -1;
    /// <summary>
    /// Left press on a tab body; it stays a drag candidate until OnMouseUp clears it to -1.
    /// _pressAt is the press point, used for the drag threshold and the grab offset.
    /// </summary>
    private int _pressedTab = -1;
    private Point _pressAt;
    /// <summary>
    /// Set once the pointer has moved past DragThreshold. From then on, mouse moves raise
    /// TabDragMoved instead of updating hover.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Meaningful only together with _hotTab: the pointer is over that tab's close button.
    /// </summary>
    private bool _hotClose;
    private bool _hotNewTab;

    private bool _hotMenuButton;
    private bool _hotWindowClose;
    /// <summary>
    /// Set by the owner through SetMenuOpen, so the button stays lit while its menu is shown even
    /// with the pointer elsewhere.
    /// </summary>
    private bool _menuOpen;
    private bool _private;
    /// <summary>
    /// Zero unless private. It feeds MenuButtonWidth, and through it the width left for tabs.
    /// </summary>
    private int _privateLabelWidth;

    private bool _hotUpdate;
    /// <summary>
    /// Non-null means an update is ready. It alone makes the badge show the arrow, and TipText uses
    /// it as the version.
    /// </summary>
    private string? _updateVersion;
    private bool _checking;
    /// <summary>
    /// Kept only while a check runs; SetChecking clears it otherwise.
    /// </summary>
    private string? _downloadingVersion;
    /// <summary>
    /// One-shot in practice: its Tick handler stops it and ends the up-to-date flash three seconds
    /// after FlashUpToDate.
    /// </summary>
    private readonly System.Windows.Forms.Timer _upToDateFor = new() { Interval = 3000 };

    private bool _hotDownload;
    /// <summary>
    /// Replaced wholesale by SetDownloads and compared with == to skip unchanged updates.
    /// </summary>
    private DownloadStatus _downloads;

    private bool _upToDate;
    /// <summary>
    /// Shared by every spinner, so they all turn in step. At 12° per 33 ms tick, a turn takes 30
    /// ticks, about one second.
    /// </summary>
    private float _spinAngle;
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 33 };
    /// <summary>
    /// One tip serves both the update and download slots; HideFor hides whichever is showing for
    /// this control.
    /// </summary>
    private readonly DarkTip _tip = new();

    private int TabHeight => Dpi.Px(this, 38);
    // Chrome metrics are DIPs; Px carries them to whatever scale this window lives at.
    private int PillGap => Dpi.Px(this, 3);
    private int PillInsetY => Dpi.Px(this, 4);
    private int PillRadius => Dpi.Px(this, 7);
    private int MaxTabWidth => Dpi.Px(this, 220);
    private int IconPadX => Dpi.Px(this, 9);

    private int IconSize => Dpi.Px(this, 16);
    /// <summary>
    /// At 100% scale this is 16 + 9·2 + 3·2 = 40 px, the narrowest a tab gets before the row starts
    /// to scroll.
    /// </summary>
    private int MinTabWidth => IconSize + IconPadX * 2 + PillGap * 2;
    /// <summary>
    /// At 100% scale: 6 + 10 + 16 + 7 + 22 + 8 = 69 px. Narrower tabs count as collapsed: the title
    /// centres and the close button shows only on hover.
    /// </summary>
    private int CollapsedWidth => PillGap * 2 + TextPadX + IconSize + IconGap + TitleFloor + ClosePadding;

    private int NewTabButtonWidth => Dpi.Px(this, 30);
    private int ClosePadding => Dpi.Px(this, 8);
    private int CloseGlyph => Dpi.Px(this, 10);
    private int CloseSlot => IconSize;
    private int CloseClearance => Dpi.Px(this, 3);

    private int TextPadX => Dpi.Px(this, 10);

    private int IconGap => Dpi.Px(this, 7);

    // Real text left room: an icon that leaves the title a sliver buys nothing and reads as a struggle.
    private int TitlePadX => Dpi.Px(this, 4);
    private int TitleFloor => Dpi.Px(this, 22);

    private float JoinWidth => Dpi.Px(this, 1.8f);
    /// <summary>
    /// One pixel above the bottom edge, so the full-width accent line stays inside the control.
    /// </summary>
    private int JoinY => TabHeight - Dpi.Px(this, 1);

    private static string PrivateLabel => Locale.T("Private");

    private int MarkWidth => Dpi.Px(this, 32);
    private int MarkSize => Dpi.Px(this, 16);
    /// <summary>
    /// Tabs start right after the mark column; all tab x positions are offsets from here.
    /// </summary>
    private int TabsLeft => MarkWidth;

    private int UpdateBadgeWidth => Dpi.Px(this, 32);

    private int DownloadSlotWidth => Dpi.Px(this, 32);

    private int MenuDotsWidth => Dpi.Px(this, 32);

    private int PrivatePadX => Dpi.Px(this, 9);
    private int PrivateGap => Dpi.Px(this, 7);
    private float DotSize => Dpi.Px(this, 3);
    private float DotStep => Dpi.Px(this, 5);
    private int WindowCloseWidth => Dpi.Px(this, 32);
    private float CloseArm => Dpi.Px(this, 4);
    private int DragThreshold => Dpi.Px(this, 5);
    private int TipGap => Dpi.Px(this, 6);

    // One step up from the chrome: the tabs read as the lighter, active surface against the
    // darker bar around them, and the selected tab lifts to the field colour so it reads as
    // the page it opens into. Hover gets its own step; the close wash is highest of all.
    private static readonly Color ColBackground = Brand.Surface;
    private static readonly Color ColTabHover = Brand.PillHover;
    private static readonly Color ColTabIdle = Brand.PillIdle;
    private static Color ColText => Theme.Text;
    private static Color ColTextDim => Theme.Passive;
    private static Color ColField => Theme.Field;
    private static Color ColOnField => Theme.OnField;
    private static Color ColAccent => Theme.Highlight;
    private static Color ColMenuGlyph => Brand.Ink;
    private static Color ColMenuGlyphHot => Theme.Lit(Theme.Highlight, ColTabHover);
    private static Color ColPrivateInk => Theme.Lit(Theme.Highlight, ColBackground);
    private static Color ColUpdate => Theme.Lift(Theme.Highlight, 0.1);
    private static Color ColUpdateHot => Theme.Lift(Theme.Highlight, 0.28);
    private static readonly Color ColUpToDate = Color.FromArgb(56, 216, 96);

    private static readonly Color ColDownloadFailed = Color.FromArgb(226, 86, 86);
    private static readonly Color ColCloseHover = Color.FromArgb(90, 90, 90);

    /// <summary>
    /// Static and shared by every strip, hence the lock. A failed extraction is stored as null, so
    /// it is not retried.
    /// </summary>
    private static readonly Dictionary<int, Icon?> Marks = new();

    /// <summary>
    /// Raised on the left press, not the release. The strip does not change _selected itself; the
    /// owner answers by setting SelectedIndex.
    /// </summary>
    internal event EventHandler<int>? TabSelected;
    internal event EventHandler<int>? TabCloseRequested;
    internal event EventHandler? NewTabRequested;
    internal event EventHandler<TabMenuEventArgs>? TabMenuRequested;
    internal event EventHandler<TabDragEventArgs>? TabDragStarted;
    internal event EventHandler? TabDragMoved;
    internal event EventHandler? TabDragEnded;
    internal event EventHandler? UpdateRestartRequested;
    internal event EventHandler? DownloadsRequested;
    internal event EventHandler<Rectangle>? MenuRequested;
    internal event EventHandler? WindowCloseRequested;

    internal void SetMenuOpen(bool open)
    {
        if (_menuOpen == open) return;
        _menuOpen = open;
        Invalidate();
    }

    /// <summary>
    /// Only invalidates: the wider menu button is picked up by the layout properties on the next
    /// paint.
    /// </summary>
    internal void SetPrivate(bool isPrivate)
    {
        if (_private == isPrivate) return;
        _private = isPrivate;
        MeasurePrivateLabel();
        Invalidate();
    }

    /// <summary>
    /// NoPadding is also used when DrawMenuButton draws the label, so the measured width matches
    /// what is painted.
    /// </summary>
    private void MeasurePrivateLabel()
    {
        var label = PrivateLabel;
        _privateLabelWidth = _private
            ? TextRenderer.MeasureText(label, Dpi.Scaled(this, Brand.Font), MaxMeasure, Locale.Flow(TextFormatFlags.NoPadding, label)).Width
            : 0;
    }

    private static readonly Size MaxMeasure = new(int.MaxValue, int.MaxValue);

    // The private label and the tips are measured text, so a language change has to remeasure
    // them and relayout the bar.
    internal void ApplyLanguage()
    {
        // A new label width changes MenuButtonWidth and so TabsWidth. Thaw comes first because
        // Reveal does nothing while the width is frozen.
        if (_private)
        {
            MeasurePrivateLabel();
            Thaw();
            Reveal(_selected);
        }

        // Re-showing a visible tip rebuilds its text in the new language.
        if (_hotUpdate) ShowUpdateTip(true);
        if (_hotDownload) ShowDownloadTip(true);
        Invalidate();
    }

    protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
    {
        base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
        // TabHeight is in DIPs, so the fixed height has to follow the new scale.
        Height = TabHeight;
        // The label is measured against the scaled font, and a new scale takes a new font with it.
        MeasurePrivateLabel();
        _frozenWidth = 0; // the frozen width is in the scale it was frozen at
        // Tab widths in pixels have changed, so the selected tab may have moved out of view.
        Reveal(_selected);
        Invalidate();
    }

    internal void SetUpdateReady(string? version)
    {
        // A null version hides the badge unless a check or the up-to-date flash still holds the
        // slot open.
        if (_updateVersion == version) return;
        _updateVersion = version;
        SlotChanged();
    }

    internal void SetChecking(bool checking, string? downloadingVersion)
    {
        if (_checking == checking && _downloadingVersion == downloadingVersion) return;
        _checking = checking;
        _downloadingVersion = checking ? downloadingVersion : null;
        // Starting a check cancels any up-to-date flash still showing, so the spinner replaces the
        // tick at once.
        if (checking) { _upToDate = false; _upToDateFor.Stop(); }
        SyncSpinner();
        SlotChanged();
    }

    internal void SetDownloads(DownloadStatus status)
    {
        if (_downloads == status) return;
        // Visibility and tip text are captured before the assignment so they can be compared with
        // the values after it.
        bool wasShown = DownloadSlotVisible;
        string tip = DownloadTipText;
        _downloads = status;
        SyncSpinner();
        // A slot appearing or going shifts the menu button and narrows or widens the tabs, so that
        // needs a full repaint; otherwise only the slot is redrawn.
        DownloadSlotChanged(layout: DownloadSlotVisible != wasShown, retip: DownloadTipText != tip);
    }

    // Paused the moment every page has finished, so an idle bar is not a moving one.
    private void SyncSpinner()
    {
        // There are three reasons to animate: an update check, a download whose progress is
        // unknown, and a loading tab. A download with known progress draws a fixed arc and needs
        // no tick.
        bool spinning = _checking
            || (_downloads.Running > 0 && !_downloads.ProgressKnown)
            || _items.Any(i => i.IsLoading);
        if (!spinning) { _spin.Stop(); return; }
        // An already running timer is left alone, so spinners keep their angle rather than jumping
        // back to 0.
        if (_spin.Enabled) return;
        _spinAngle = 0f;
        _spin.Start();
    }

    private void DownloadSlotChanged(bool layout, bool retip)
    {
        // A hidden slot cannot be under the pointer, so its hover flag and tip go with it.
        if (!DownloadSlotVisible) { _hotDownload = false; _tip.HideFor(this); }
        else if (_hotDownload && retip) ShowDownloadTip(true);

        if (layout) Invalidate();
        else Invalidate(DownloadSlotBounds());
    }

    internal void FlashUpToDate()
    {
        // Stopping and restarting resets the three-second countdown, so a repeated flash lasts a
        // full three seconds from the latest call.
        _upToDate = true;
        _upToDateFor.Stop();
        _upToDateFor.Start();
        SlotChanged();
    }

    // The update button's slot appears and goes on its own; the tab strip just brings the tip
    // with it and redraws.
    private void SlotChanged()
    {
        if (!UpdateSlotVisible) { _hotUpdate = false; _tip.HideFor(this); }
        else if (_hotUpdate) ShowUpdateTip(true);
        // Always a full repaint, because the slot's width feeds SlotsWidth and with it the tab
        // layout.
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        // A frozen width belongs to the old size; keeping it after a resize would lay the tabs out
        // against the wrong viewport.
        Thaw();
        base.OnResize(e);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The filter is registered per handle and removed in OnHandleDestroyed, so a recreated
        // handle registers again and a dead one stops receiving wheel messages.
        Application.AddMessageFilter(this);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Application.RemoveMessageFilter(this);
        base.OnHandleDestroyed(e);
    }

    const int WM_NCHITTEST = 0x0084;
    const int HTTRANSPARENT = -1;

    // Empty space on the strip answers HTTRANSPARENT, so the window beneath handles it.
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_NCHITTEST)
        {
            // The screen position is packed into LParam: x in the low word, y in the high word.
            // Casting each to short keeps negative coordinates on monitors left of or above the
            // primary one.
            var screen = new Point(unchecked((short)(long)m.LParam), unchecked((short)((long)m.LParam >> 16)));
            if (IsEmptySpaceAt(PointToClient(screen)))
            {
                // HTTRANSPARENT passes the hit test to the window underneath, so bare strip
                // behaves like part of the parent (for example, as a drag area).
                m.Result = (nint)HTTRANSPARENT;
                return;
            }
        }
        base.WndProc(ref m);
    }

    const int WM_MOUSEWHEEL = 0x020A;
    const int WM_MOUSEHWHEEL = 0x020E;
    /// <summary>
    /// 120 is the standard wheel delta for one detent.
    /// </summary>
    const int WheelNotch = 120;

    /// <summary>
    /// _scroll is the pixel offset of the tab row and may go stale; ScrollOffset clamps it.
    /// _frozenWidth is 0 when not frozen. _frozenAt is the pointer position that froze it.
    /// </summary>
    int _scroll;
    int _frozenWidth;
    Point _frozenAt;

    // A wheel over the strip scrolls the tabs instead of reaching the page.
    bool IMessageFilter.PreFilterMessage(ref Message m)
    {
        // This filter sees every message in the application; returning false lets everything else
        // pass through unchanged.
        if (m.Msg != WM_MOUSEWHEEL && m.Msg != WM_MOUSEHWHEEL) return false;
        if (!IsHandleCreated || !Visible || !Scrolls) return false;

        var screen = new Point(unchecked((short)(long)m.LParam), unchecked((short)((long)m.LParam >> 16)));
        // Wheel messages carry screen coordinates, so the check is made against the strip's bounds
        // on screen.
        if (!RectangleToScreen(ClientRectangle).Contains(screen)) return false;

        // The signed wheel delta is in the high word of WParam. A vertical wheel turned down
        // (negative delta) scrolls right, and so does a horizontal tilt to the right (positive
        // delta).
        short delta = (short)((long)m.WParam >> 16);
        int notches = (m.Msg == WM_MOUSEHWHEEL ? delta : -delta);
        // One detent scrolls one tab. With a delta of -120 and 80 px tabs: notches = 120 and dx =
        // 120·80/120 = 80. A delta of 1 with 40 px tabs gives 0, so the sign step below applies.
        int dx = notches * TabWidth() / WheelNotch;
        ScrollBy(dx != 0 ? dx : Math.Sign(notches)); // a smooth wheel's short delta still scrolls
        // Returning true swallows the message, so the page under the strip does not scroll as
        // well.
        return true;
    }

    internal TabStrip()
    {
        // User painting with double buffering and AllPaintingInWmPaint keeps the strip from
        // flickering, because OnPaint redraws every pixel.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        Height = TabHeight;
        Dock = DockStyle.Top;
        BackColor = ColBackground;
        TabStop = false;

        // Each tick invalidates only the rectangles that hold a spinner, so the rest of the strip
        // is not repainted 30 times a second.
        _spin.Tick += (_, _) =>
        {
            _spinAngle = (_spinAngle + 12f) % 360f;
            if (_checking) Invalidate(UpdateBadgeBounds());
            if (_downloads.Running > 0 && !_downloads.ProgressKnown) Invalidate(DownloadSlotBounds());
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].IsLoading) Invalidate(TabContent(i).icon);
        };
        _upToDateFor.Tick += (_, _) =>
        {
            // Stopped first so the flash ends once, whatever the interval.
            _upToDateFor.Stop();
            _upToDate = false;
            SlotChanged();
        };
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    internal IReadOnlyList<TabStripItem> Items => _items;

    /// <summary>
    /// Setting the current value again still calls Reveal, so an owner can use this to scroll the
    /// selected tab back into view.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    internal int SelectedIndex
    {
        get => _selected;
        set
        {
            if (_selected == value)
            {
                Reveal(value);
                return;
            }
            _selected = value;
            Reveal(value);
            Invalidate();
        }
    }

    internal void Insert(int index, TabStripItem item)
    {
        Thaw();
        // Out-of-range indices clamp: a negative index inserts first, and one past the end
        // appends.
        index = Math.Clamp(index, 0, _items.Count);
        _items.Insert(index, item);
        // Keeps the same item selected: inserting at 2 while 2 is selected moves the selection to
        // 3.
        if (_selected >= index) _selected++;
        _hotTab = -1;
        Reveal(index);
        SyncSpinner();
        Invalidate();
    }

    internal void Add(TabStripItem item)
    {
        Thaw();
        // Unlike Insert, appending cannot shift earlier indices, so _selected and _hotTab stay
        // valid.
        _items.Add(item);
        Reveal(_items.Count - 1);
        SyncSpinner();
        Invalidate();
    }

    internal void MoveTab(int from, int to)
    {
        if (from == to) return;
        // Invalid indices are ignored without an error.
        if (from < 0 || from >= _items.Count) return;
        if (to < 0 || to >= _items.Count) return;
        var item = _items[from];
        _items.RemoveAt(from);
        _items.Insert(to, item);
        _selected = IndexAfterMove(_selected, from, to);
        _hotTab = IndexAfterMove(_hotTab, from, to);
        Invalidate();
    }

    /// <summary>
    /// Where an index ends up after one item moves from one position to another. From 1 to 3: index
    /// 1 → 3, 2 → 1, 3 → 2, 4 stays 4. From 3 to 1: index 1 → 2. Negative indices (none) stay as
    /// they are.
    /// </summary>
    internal static int IndexAfterMove(int index, int from, int to)
    {
        if (index < 0 || from == to) return index;
        if (index == from) return to;
        if (from < index && to >= index) return index - 1;
        if (from > index && to <= index) return index + 1;
        return index;
    }

    internal void RemoveAt(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        _items.RemoveAt(index);
        // _selected changes only when it falls past the end. Otherwise it keeps its number, which
        // now names the item that moved into that slot; the owner sets SelectedIndex if another
        // tab should be selected.
        if (_selected >= _items.Count) _selected = _items.Count - 1;
        _hotTab = -1;
        // No Thaw here, so a freeze from the close press survives and Reveal does nothing until
        // the pointer moves.
        Reveal(_selected);
        SyncSpinner();
        Invalidate();
    }

    internal void Update(int index, string title, bool isLoading, string? site)
    {
        if (index < 0 || index >= _items.Count) return;
        var item = _items[index];
        // Unchanged values return early, which saves a repaint on frequent identical updates.
        if (item.Title == title && item.IsLoading == isLoading && item.Site == site) return;
        item.Title = title;
        item.IsLoading = isLoading;
        item.Site = site;
        // Loading state may have changed, which can start or stop the shared spinner timer.
        SyncSpinner();
        Invalidate();
    }

    // Only the selected tab joins the toolbar below it, and only while it is still on screen.
    private bool Joined(int index)
    {
        if (index < 0 || index >= _items.Count || index != _selected) return false;
        if (!Scrolls) return true;
        var r = TabBounds(index);
        // A selected tab partly scrolled under the mark or the buttons is not joined; DrawJoin
        // then draws a straight line instead.
        return r.Left >= TabsLeft && r.Right <= TabsLeft + TabsWidth;
    }

    private int TabWidth()
    {
        // Tabs share the viewport equally within the min and max. With a 600 px viewport: 4 tabs
        // get 150 px each, and 20 tabs get 30 px, raised to 40 px, which overflows and scrolls.
        if (_items.Count == 0) return MaxTabWidth;
        if (_frozenWidth > 0) return _frozenWidth;
        return Math.Clamp(TabsWidth / _items.Count, MinTabWidth, MaxTabWidth);
    }

    private int TabsWidth => Math.Max(0, Width - TabsLeft - NewTabButtonWidth - RightChromeWidth);

    // Tabs live here, clipped by the caller to the gap between the mark and the buttons.
    private Rectangle TabsViewport => new(TabsLeft, 0, TabsWidth, TabHeight);

    /// <summary>
    /// How far the row can scroll: 20 tabs × 40 px − 600 px = 200 px. It is 0 when the tabs fit.
    /// </summary>
    private int MaxScroll => Math.Max(0, _items.Count * TabWidth() - TabsWidth);
    /// <summary>
    /// The offset term keeps scrolling in effect while a freeze holds an offset the unfrozen width
    /// would no longer need.
    /// </summary>
    private bool Scrolls => MaxScroll > 0 || ScrollOffset() > 0;

    // Clamped on use rather than on assignment, so a read before the first Paint still sees a
    // valid offset; and what is clamped is what is kept --- a stored value the runway no longer
    // reaches is corrected, not just displayed.
    private int ScrollOffset()
    {
        if (_frozenWidth > 0) return Math.Max(0, _scroll); // no clamp: the widening is the runway
        // The clamped value is written back, so later reads and ScrollBy start from a reachable
        // offset.
        _scroll = Math.Clamp(_scroll, 0, MaxScroll);
        return _scroll;
    }

    private void ScrollBy(int dx)
    {
        int was = ScrollOffset();
        _scroll = Math.Clamp(was + dx, 0, MaxScroll);
        // Already at an end: nothing moves and nothing repaints.
        if (_scroll == was) return;
        Invalidate();
        // The tabs moved under a pointer that stayed still, so hover is recomputed from the
        // current mouse position.
        TrackHover(PointToClient(Control.MousePosition));
    }

    // Keeps a selected tab on screen without scrolling more than it has to: revealing a tab
    // already in view moves nothing, and revealing one past an edge lands it flush against
    // that edge.
    private void Reveal(int index)
    {
        if (_frozenWidth > 0) return; // do not break the freeze; Thaw reveals once the truth is back
        if (index < 0 || index >= _items.Count || TabsWidth <= 0) return;
        // For example, with 100 px tabs, a 300 px viewport and offset 0, index 4 has left = 400.
        // Since 500 > 300, the scroll becomes 200 and the tab sits flush with the right edge.
        int width = TabWidth(), left = index * width, offset = ScrollOffset();
        if (left < offset) _scroll = left;
        else if (left + width > offset + TabsWidth) _scroll = left + width - TabsWidth;
        if (_scroll != offset) Invalidate();
    }

    // A press that closes a tab freezes the tab width until the pointer moves, so the next tab
    // lands under the pointer and repeated presses close one tab after another.
    private void Freeze(Point at)
    {
        // Records the width now in use, so TabWidth keeps returning it after the closed tab is
        // removed.
        _frozenWidth = TabWidth();
        _frozenAt = at;
    }

    private void Thaw()
    {
        // Already thawed: skip the repaint.
        if (_frozenWidth == 0) return;
        _frozenWidth = 0;
        Invalidate();
    }

    private Rectangle MarkBounds()
    {
        int vPad = PillInsetY;
        return new Rectangle(0, vPad, MarkWidth, TabHeight - vPad * 2);
    }

    private Rectangle PillBounds(int index)
    {
        var r = TabBounds(index);
        // A joined pill runs down to the join line; the unselected ones keep their inset.
        int bottomPad = Joined(index) ? JoinY : TabHeight - PillInsetY;
        // Width and height are at least 1, so rounded-path building never gets an empty rectangle
        // on a very narrow tab.
        return new Rectangle(
            r.Left + PillGap,
            PillInsetY,
            Math.Max(1, r.Width - PillGap * 2),
            Math.Max(1, bottomPad - PillInsetY));
    }

    private Rectangle TabBounds(int index)
    {
        int width = TabWidth();
        // Virtual position minus scroll. The result can lie partly or fully outside the viewport,
        // so hit tests use VisibleTabBounds instead.
        return new Rectangle(TabsLeft + index * width - ScrollOffset(), 0, width, TabHeight);
    }

    // Bounds query for drag integration
    internal Rectangle TabSlotBounds(int index) => TabBounds(index);

    /// <summary>
    /// Maps an x position to a tab index. Insertion mode rounds to the nearest boundary and can
    /// return Count. With 100 px tabs and a local x of 160: insertion gives (160 + 50)/100 = 2,
    /// while plain mode gives 1.
    /// </summary>
    internal int SlotAt(int x, bool insertion = false)
    {
        int width = TabWidth();
        if (width <= 0) return 0;
        // Points left of the tab area count as the start of the row.
        int local = Math.Max(0, x - TabsLeft + ScrollOffset());
        return insertion
            ? Math.Clamp((local + width / 2) / width, 0, _items.Count)
            : Math.Clamp(local / width, 0, Math.Max(0, _items.Count - 1));
    }

    // The part of a tab that is actually on screen, which is all a hit test may use: while the
    // strip scrolls, the tabs in the buttons' column are clipped away.
    private Rectangle VisibleTabBounds(int index) => Rectangle.Intersect(TabBounds(index), TabsViewport);

    /// <summary>
    /// Everything right of the new-tab button: window close, the menu button if it fits, then the
    /// update and download slots.
    /// </summary>
    private int RightChromeWidth => WindowCloseSpace + MenuButtonSpace() + SlotsWidth;

    /// <summary>
    /// The rightmost button, with RowEndGap between it and the edge.
    /// </summary>
    private Rectangle WindowCloseBounds() => new(Width - WindowCloseSpace, PillInsetY, WindowCloseWidth, TabHeight - PillInsetY * 2);
    private int WindowCloseSpace => WindowCloseWidth + RowEndGap;

    private int RowEndGap => PillInsetY;
    private int MenuButtonWidth => _private ? PrivatePadX * 2 + (int)DotSize + PrivateGap + _privateLabelWidth : MenuDotsWidth;

    private bool DownloadSlotVisible => _downloads.Any;

    /// <summary>
    /// Slots fill leftwards from SlotsRight: the update badge first, then the download slot to its
    /// left.
    /// </summary>
    private Rectangle UpdateBadgeBounds()
        => UpdateSlotVisible ? new Rectangle(SlotsRight - UpdateBadgeWidth, PillInsetY, UpdateBadgeWidth, TabHeight - PillInsetY * 2) : Rectangle.Empty;

    private Rectangle DownloadSlotBounds()
        => DownloadSlotVisible ? new Rectangle(SlotsRight - (UpdateSlotVisible ? UpdateBadgeWidth : 0) - DownloadSlotWidth, PillInsetY, DownloadSlotWidth, TabHeight - PillInsetY * 2) : Rectangle.Empty;

    private int SlotsRight => Width - WindowCloseSpace - MenuButtonSpace();

    // The menu button goes once the tabs could no longer keep MinTabWidth beside it.
    private int MenuButtonSpace()
        => Width - TabsLeft - SlotsWidth - NewTabButtonWidth - WindowCloseSpace - MenuButtonWidth >= MinTabWidth
            ? MenuButtonWidth
            : 0;

    private Rectangle MenuButtonBounds()
    {
        int space = MenuButtonSpace();
        return space == 0 ? Rectangle.Empty : new Rectangle(Width - WindowCloseSpace - space, PillInsetY, space, TabHeight - PillInsetY * 2);
    }

    /// <summary>
    /// Follows the last tab, and stops at the viewport's right end once the tabs overflow: 3 tabs ×
    /// 150 px in a 600 px viewport puts it at TabsLeft + 450.
    /// </summary>
    private Rectangle NewTabBounds()
    {
        int viewport = TabsWidth;
        int end = Math.Max(0, Math.Min(_items.Count * TabWidth() - ScrollOffset(), viewport));
        return new Rectangle(TabsLeft + end, 0, NewTabButtonWidth, TabHeight);
    }

    /// <summary>
    /// The mark is not among the targets checked, so the mark column answers as empty space too.
    /// </summary>
    internal bool IsEmptySpaceAt(Point p)
    {
        if (UpdateBadgeBounds().Contains(p)) return false;
        if (DownloadSlotBounds().Contains(p)) return false;
        if (MenuButtonBounds().Contains(p)) return false;
        if (WindowCloseBounds().Contains(p)) return false;
        if (NewTabBounds().Contains(p)) return false;
        for (int i = 0; i < _items.Count; i++)
            if (VisibleTabBounds(i).Contains(p)) return false;
        return true;
    }

    private Rectangle CloseBounds(int index)
    {
        var r = PillBounds(index);
        if (AtMinimum)
            return new Rectangle(r.Left + (r.Width - CloseSlot) / 2, (TabHeight - CloseSlot) / 2, CloseSlot, CloseSlot);
        return new Rectangle(r.Right - IconPadX - CloseSlot, (TabHeight - CloseSlot) / 2, CloseSlot, CloseSlot);
    }

    private bool Collapsed => TabWidth() < CollapsedWidth;

    private bool AtMinimum => TabWidth() <= MinTabWidth;

    private bool ShowClose(int index) => ShowClose(index, index == _hotTab);

    /// <summary>
    /// A collapsed tab shows its close button only when hovered. Otherwise every tab shows it at 90
    /// DIP or wider; below that, only the hovered and selected tabs do.
    /// </summary>
    private bool ShowClose(int index, bool hot)
        => Collapsed ? hot : TabWidth() >= Dpi.Px(this, 90) || hot || index == _selected;

    /// <summary>
    /// Used both to paint a tab and, from the spinner tick, to invalidate just its icon, so both
    /// always agree on where the icon is.
    /// </summary>
    private (Rectangle icon, Rectangle title) TabContent(int index)
    {
        var item = _items[index];
        var pill = PillBounds(index);
        int rightX = pill.Right - ClosePadding;
        // The title stops 2 px before the close button when the button shows; otherwise it may run
        // to the right padding.
        int closeLeft = ShowClose(index) ? CloseBounds(index).Left - Dpi.Px(this, 2) : rightX;

        // A tab gets an icon slot only while loading or when Favicons has an image for its site.
        var iconRect = item.IsLoading || Favicons.For(item.Site) is not null
            ? new Rectangle(pill.Left + TextPadX, (TabHeight - IconSize) / 2, IconSize, IconSize)
            : Rectangle.Empty;
        int leftX = iconRect.IsEmpty ? pill.Left + TextPadX : iconRect.Right + IconGap;
        // If the close button would leave the title less than TitleFloor, the title gets the full
        // width to rightX instead; DrawClose's backing ring then covers the text beneath the
        // button.
        int titleRight = closeLeft - leftX >= TitleFloor ? closeLeft : rightX;
        if (iconRect.IsEmpty)
        {
            // Collapsed pills centre the title between the two side paddings; open ones start where
            // the icon would have.
            var titleRect = Collapsed
                ? Rectangle.FromLTRB(pill.Left + TitlePadX, 0, pill.Right - TitlePadX, TabHeight)
                : Rectangle.FromLTRB(leftX, 0, Math.Max(leftX, titleRight), TabHeight);
            return (iconRect, titleRect);
        }

        // With an icon, the title needs at least TitleFloor; at 100% scale that is 22 px.
        if (titleRight - leftX >= TitleFloor)
            return (iconRect, Rectangle.FromLTRB(leftX, 0, Math.Max(leftX, titleRight), TabHeight));

        // No room left for the title: it is dropped, and at the minimum width the icon recentres.
        return AtMinimum
            ? (new Rectangle(pill.Left + (pill.Width - IconSize) / 2, iconRect.Y, iconRect.Width, iconRect.Height), Rectangle.Empty)
            : (iconRect, Rectangle.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Clearing to the background first lets every later step paint only what differs from the
        // bare bar.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(ColBackground);

        // While scrolling, tabs are clipped to the viewport, with room for the rounded ends.
        if (Scrolls)
        {
            // At offset 0 the clip reaches PillRadius left of TabsLeft, so the first pill's
            // rounded corner is not cut. Once scrolled, it stops at TabsLeft, so tabs do not paint
            // over the mark.
            int clipLeft = ScrollOffset() > 0 ? TabsLeft : TabsLeft - PillRadius;
            g.SetClip(Rectangle.FromLTRB(clipLeft, 0, TabsLeft + TabsWidth + PillRadius, TabHeight));
        }

        DrawMark(g);
        for (int i = 0; i < _items.Count; i++)
            if (i != _selected) DrawTab(g, i);
        // The selected tab is drawn last, so its joined body and outline sit over its neighbours.
        if (_selected >= 0 && _selected < _items.Count) DrawTab(g, _selected);

        // Chrome drawn after this fills its own column with background, covering any tab that runs
        // past the viewport's right edge.
        if (Scrolls) g.ResetClip();

        DrawNewTab(g, NewTabBounds(), _hotNewTab);
        DrawMenuButton(g);
        DrawWindowClose(g);
        DrawUpdateBadge(g);
        DrawDownloadSlot(g);
        // Drawn last so the accent line lies over the tabs and chrome.
        DrawJoin(g);
    }

    private void DrawJoin(Graphics g)
    {
        using var pen = new Pen(ColAccent, JoinWidth);
        // With no joined tab, a straight accent line runs the full width.
        if (!Joined(_selected))
        {
            g.DrawLine(pen, 0, JoinY, Width, JoinY);
            return;
        }
        // The outline follows the selected pill's edge and continues as the baseline on both
        // sides, from 0 to Width.
        using var outline = Rounding.TabJoinOutline(PillBounds(_selected), PillRadius, 0, Width);
        g.DrawPath(pen, outline);
    }

    private void DrawClose(Graphics g, Rectangle r, bool hot, Color ink, Color? over = null)
    {
        // When given a colour, a slightly larger disc in the tab's own fill is painted first,
        // hiding any title text under the button.
        if (over is { } backing) using (var backing2 = new SolidBrush(backing)) g.FillEllipse(backing2, Rectangle.Inflate(r, CloseClearance, CloseClearance));
        if (hot) using (var wash = new SolidBrush(ColCloseHover)) g.FillEllipse(wash, r);

        int inset = (r.Width - CloseGlyph) / 2;
        var glyph = new Rectangle(r.X + inset, r.Y + inset, CloseGlyph, CloseGlyph);
        // On hover the cross uses a contrasting colour against the grey wash; otherwise it takes
        // the tab's text colour.
        using var pen = new Pen(hot ? Theme.Contrast(ColCloseHover) : ink, Dpi.Px(this, 1.4f));
        g.DrawLine(pen, glyph.Left, glyph.Top, glyph.Right, glyph.Bottom);
        g.DrawLine(pen, glyph.Right, glyph.Top, glyph.Left, glyph.Bottom);
    }

    private static Icon? MarkAt(int size)
    {
        lock (Marks)
        {
            if (!Marks.TryGetValue(size, out var mark))
            {
                // The executable's first icon is extracted at the requested pixel size, so each
                // DPI gets its own sharp copy.
                try { mark = Icon.ExtractIcon(Application.ExecutablePath, 0, size); }
                catch { mark = null; }
                Marks[size] = mark;
            }
            return mark;
        }
    }

    private void DrawMark(Graphics g)
    {
        var mark = MarkAt(MarkSize);
        // No icon could be loaded: the mark column stays blank.
        if (mark is null) return;
        var r = MarkBounds();
        g.DrawIcon(mark, new Rectangle(r.Left + (r.Width - MarkSize) / 2, (TabHeight - MarkSize) / 2, MarkSize, MarkSize));
    }

    private void DrawTab(Graphics g, int i)
    {
        var tabBounds = TabBounds(i);
        // Tabs entirely scrolled out of the viewport are skipped.
        if (!tabBounds.IntersectsWith(TabsViewport)) return;
        bool selected = i == _selected, joined = Joined(i), hot = i == _hotTab;
        var pill = PillBounds(i);

        var fg = selected ? ColOnField : ColTextDim;

        // The selected tab continues down into the toolbar below it like a folder tab.
        var paintBounds = joined ? new Rectangle(pill.X, pill.Y, pill.Width, TabHeight - pill.Y) : pill;
        // Selected uses the field colour, hovered uses the hover step, and the rest use the idle
        // pill colour.
        var fillColor = selected ? ColField : hot ? ColTabHover : ColTabIdle;
        using (var path = joined ? Rounding.TabJoin(paintBounds, PillRadius) : Rounding.Path(paintBounds, PillRadius))
        using (var fill = new SolidBrush(fillColor))
            g.FillPath(fill, path);

        var (iconRect, titleRect) = TabContent(i);
        if (!iconRect.IsEmpty)
        {
            if (Items[i].IsLoading)
            {
                int inset = Dpi.Px(this, 1);
                DrawSpinner(g, Rectangle.Inflate(iconRect, -inset, -inset), fg, Dpi.Px(this, 1.8f));
            }
            else Dpi.DrawImage(g, Favicons.For(Items[i].Site)!, iconRect);
        }

        if (!titleRect.IsEmpty)
        {
            // NoPrefix shows an '&' in a page title literally, and EndEllipsis trims long titles
            // to the rectangle.
            TextRenderer.DrawText(g, Items[i].Title, Font, titleRect, fg,
                Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix, Items[i].Title));
        }

        if (ShowClose(i))
        {
            // The close wash lights only when the pointer is on this tab's button, not just
            // anywhere on the tab.
            bool hotClose = hot && _hotClose;
            var closeRect = CloseBounds(i);
            DrawClose(g, closeRect, hotClose, fg, fillColor);
        }
    }

    private void DrawWindowClose(Graphics g)
    {
        var r = WindowCloseBounds();
        // The fill runs from the button to the control's right edge, covering the end gap and
        // anything drawn beneath it.
        using (var strip = new SolidBrush(ColBackground))
            g.FillRectangle(strip, new Rectangle(r.X, 0, Width - r.X, TabHeight));

        if (_hotWindowClose)
        {
            using var path = Rounding.Path(r, PillRadius);
            using var wash = new SolidBrush(ColTabHover);
            g.FillPath(wash, path);
        }

        // The glyph centre goes through Dpi.Centre along with a 1 px size, as the dot centres do
        // with DotSize.
        float cx = Dpi.Centre(r.Left + r.Width / 2f, Dpi.Px(this, 1));
        float cy = Dpi.Centre(r.Top + r.Height / 2f, Dpi.Px(this, 1));

        using var glyph = new Pen(_hotWindowClose ? ColMenuGlyphHot : ColMenuGlyph, Dpi.Px(this, 1.5f));
        g.DrawLine(glyph, cx - CloseArm, cy - CloseArm, cx + CloseArm, cy + CloseArm);
        g.DrawLine(glyph, cx + CloseArm, cy - CloseArm, cx - CloseArm, cy + CloseArm);
    }

    private void DrawMenuButton(Graphics g)
    {
        var r = MenuButtonBounds();
        // Empty when MenuButtonSpace found too little room, so the button is simply not drawn.
        if (r.IsEmpty) return;
        using (var strip = new SolidBrush(ColBackground))
            g.FillRectangle(strip, new Rectangle(r.X, 0, r.Width, TabHeight));

        // Hovered or with its menu open, the button gets the hover wash and the lit glyph colour.
        bool lit = _hotMenuButton || _menuOpen;
        if (lit)
        {
            using var path = Rounding.Path(r, PillRadius);
            using var wash = new SolidBrush(ColTabHover);
            g.FillPath(wash, path);
        }
        // In private mode the label is written out beside the dots.
        float dotX = _private
            ? Dpi.Centre(r.Left + PrivatePadX + DotSize / 2f, DotSize)
            : Dpi.Centre(r.Left + r.Width / 2f, DotSize);
        float dotCy = Dpi.Centre(r.Top + r.Height / 2f, DotSize);

        // Three dots stacked vertically at -DotStep, 0 and +DotStep from the centre.
        using (var dot = new SolidBrush(lit ? ColMenuGlyphHot : ColMenuGlyph))
            for (int dy = -1; dy <= 1; dy++)
                g.FillEllipse(dot, dotX - DotSize / 2f, dotCy + dy * DotStep - DotSize / 2f, DotSize, DotSize);

        if (!_private) return;
        // The label starts right after the dots and uses the width measured in
        // MeasurePrivateLabel.
        var textRect = new Rectangle(r.Left + PrivatePadX + (int)DotSize + PrivateGap,
            r.Top, _privateLabelWidth, r.Height);
        var label = PrivateLabel;
        TextRenderer.DrawText(g, label, Dpi.Scaled(this, Brand.Font), textRect, lit ? ColMenuGlyphHot : ColPrivateInk,
            Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix, label));
    }

    /// <summary>
    /// Any one of the three states holds the slot open; all three must end before it disappears.
    /// </summary>
    private bool UpdateSlotVisible => _checking || _upToDate || _updateVersion is not null;

    private int SlotsWidth => (UpdateSlotVisible ? UpdateBadgeWidth : 0) + (DownloadSlotVisible ? DownloadSlotWidth : 0);

    private void DrawUpdateBadge(Graphics g)
    {
        var r = UpdateBadgeBounds();
        if (r.IsEmpty) return;
        using (var strip = new SolidBrush(ColBackground))
            g.FillRectangle(strip, new Rectangle(r.X, 0, r.Width, TabHeight));

        // A running check wins over the flash, and the flash wins over the update arrow.
        if (_checking) { DrawUpdateSpinner(g, r); return; }
        if (_upToDate) { DrawUpToDate(g, r); return; }

        int circleSize = Dpi.Px(this, 18);
        var circle = new Rectangle(r.Left + (r.Width - circleSize) / 2, r.Top + (r.Height - circleSize) / 2, circleSize, circleSize);
        int wash = Dpi.Px(this, 3);
        // The halo is a translucent ring of the hot colour, stronger while hovered.
        using (var halo = new SolidBrush(Color.FromArgb(_hotUpdate ? 90 : 55, ColUpdateHot)))
            g.FillEllipse(halo, Rectangle.Inflate(circle, wash, wash));
        using (var fill = new SolidBrush(_hotUpdate ? ColUpdateHot : ColUpdate))
            g.FillEllipse(fill, circle);

        // An upward arrow: one shaft and two arms meeting at its tip.
        int cx = circle.Left + circle.Width / 2, cy = circle.Top + circle.Height / 2;
        using var arrow = new Pen(Theme.OnHighlight, Dpi.Px(this, 1.7f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        int notch = Dpi.Px(this, 4);
        g.DrawLine(arrow, cx, cy + notch, cx, cy - notch);
        g.DrawLine(arrow, cx - notch, cy, cx, cy - notch);
        g.DrawLine(arrow, cx + notch, cy, cx, cy - notch);
    }

    private void DrawUpdateSpinner(Graphics g, Rectangle rect)
    {
        int size = Dpi.Px(this, 16);
        DrawSpinner(g, new Rectangle(rect.Left + (rect.Width - size) / 2, rect.Top + (rect.Height - size) / 2, size, size), ColUpdate, Dpi.Px(this, 2f));
    }

    /// <summary>
    /// A faint full ring (alpha 55) serves as the track, and a 100° arc starting at the shared
    /// angle turns around it on each tick.
    /// </summary>
    private void DrawSpinner(Graphics g, Rectangle ring, Color ink, float width)
    {
        using (var track = new Pen(Color.FromArgb(55, ink), width))
            g.DrawEllipse(track, ring);
        using var arc = new Pen(ink, width) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawArc(arc, ring, _spinAngle, 100f);
    }

    private void DrawDownloadProgress(Graphics g, Rectangle rect)
    {
        int size = Dpi.Px(this, 20);
        var ring = new Rectangle(rect.Left + (rect.Width - size) / 2, rect.Top + (rect.Height - size) / 2, size, size);
        var ink = _hotDownload ? ColUpdateHot : ColUpdate;

        using (var track = new Pen(Color.FromArgb(55, ink), Dpi.Px(this, 2f)))
            g.DrawEllipse(track, ring);

        using (var arc = new Pen(ink, Dpi.Px(this, 2f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // Known progress sweeps clockwise from 12 o'clock (-90°): a Progress of 0.25 gives a
            // 90° arc. Sweeps of half a degree or less are skipped.
            if (_downloads.ProgressKnown)
            {
                float sweep = (float)(360.0 * _downloads.Progress);
                if (sweep > 0.5f) g.DrawArc(arc, ring, -90f, sweep);
            }
            else g.DrawArc(arc, ring, _spinAngle, 100f);
        }

        DrawDownloadGlyph(g, ring, ink, tray: false);
    }

    /// <summary>
    /// A downward arrow. With tray set, it is raised 1 px and a line is drawn beneath it.
    /// </summary>
    private void DrawDownloadGlyph(Graphics g, Rectangle within, Color ink, bool tray)
    {
        int cx = within.Left + within.Width / 2, cy = within.Top + within.Height / 2;
        if (tray) cy -= Dpi.Px(this, 1); // sit on the tray, not over it

        using var pen = new Pen(ink, Dpi.Px(this, 1.7f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        int notch = Dpi.Px(this, 4), wide = Dpi.Px(this, 3);
        g.DrawLine(pen, cx, cy - notch, cx, cy + wide);
        g.DrawLine(pen, cx - wide, cy, cx, cy + wide);
        g.DrawLine(pen, cx + wide, cy, cx, cy + wide);
        if (tray) g.DrawLine(pen, cx - notch, cy + Dpi.Px(this, 6), cx + notch, cy + Dpi.Px(this, 6));
    }

    // A check the same width as the badge's arrow, so the button keeps its width when it changes.
    private void DrawUpToDate(Graphics g, Rectangle rect)
    {
        // The tick uses a colour that contrasts with the green fill, the same way the arrow is
        // drawn on the update badge.
        int size = Dpi.Px(this, 18);
        var circle = new Rectangle(rect.Left + (rect.Width - size) / 2, rect.Top + (rect.Height - size) / 2, size, size);
        int wash = Dpi.Px(this, 3);
        using (var halo = new SolidBrush(Color.FromArgb(55, ColUpToDate)))
            g.FillEllipse(halo, Rectangle.Inflate(circle, wash, wash));
        using (var fill = new SolidBrush(ColUpToDate))
            g.FillEllipse(fill, circle);

        int cx = circle.Left + circle.Width / 2, cy = circle.Top + circle.Height / 2;
        using var tick = new Pen(Theme.Contrast(ColUpToDate), Dpi.Px(this, 1.9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(tick, cx - Dpi.Px(this, 4), cy, cx - Dpi.Px(this, 1), cy + Dpi.Px(this, 3));
        g.DrawLine(tick, cx - Dpi.Px(this, 1), cy + Dpi.Px(this, 3), cx + Dpi.Px(this, 4), cy - Dpi.Px(this, 3));
    }

    private void DrawDownloadSlot(Graphics g)
    {
        var r = DownloadSlotBounds();
        if (r.IsEmpty) return;
        using (var strip = new SolidBrush(ColBackground))
            g.FillRectangle(strip, new Rectangle(r.X, 0, r.Width, TabHeight));

        // Running downloads show progress; finished ones show their outcome.
        if (_downloads.Running > 0) { DrawDownloadProgress(g, r); return; }
        // A single failure is enough to show the red outcome, even when other downloads succeeded.
        DrawDownloadOutcome(g, r, failed: _downloads.Failed > 0);
    }

    private void DrawDownloadOutcome(Graphics g, Rectangle rect, bool failed)
    {
        int size = Dpi.Px(this, 18);
        var circle = new Rectangle(rect.Left + (rect.Width - size) / 2, rect.Top + (rect.Height - size) / 2, size, size);
        var ink = failed ? ColDownloadFailed : ColUpToDate;
        // Hover brightens whichever outcome colour is showing.
        if (_hotDownload) ink = Theme.Lift(ink, 0.18);

        int wash = Dpi.Px(this, 3);
        using (var halo = new SolidBrush(Color.FromArgb(_hotDownload ? 90 : 55, ink)))
            g.FillEllipse(halo, Rectangle.Inflate(circle, wash, wash));
        using (var fill = new SolidBrush(ink))
            g.FillEllipse(fill, circle);

        DrawDownloadGlyph(g, circle, Theme.Contrast(ink), tray: true);
    }

    private void DrawNewTab(Graphics g, Rectangle r, bool hot)
    {
        // The hover wash fills the whole button rectangle, unlike the rounded washes on the chrome
        // buttons.
        using (var strip = new SolidBrush(hot ? ColTabHover : ColBackground))
            g.FillRectangle(strip, r);
        int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
        using var pen = new Pen(hot ? Theme.Lift(ColTextDim, 0.55) : ColTextDim, Dpi.Px(this, 1.4f));
        int arm = Dpi.Px(this, 5);
        g.DrawLine(pen, cx - arm, cy, cx + arm, cy);
        g.DrawLine(pen, cx, cy - arm, cx, cy + arm);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A freeze parks the strip so a press that closes a tab cannot land on the next one while
        // the pointer stays put; any motion ends it.
        if (_frozenWidth > 0 && e.Location != _frozenAt) Thaw();

        // A drag is considered only while the left button is held after a press on a tab body.
        if (_pressedTab >= 0 && (e.Button & MouseButtons.Left) != 0)
        {
            // Moving DragThreshold (5 DIP) along either axis starts the drag; smaller jitter
            // leaves it as a plain click.
            if (!_dragging &&
                (Math.Abs(e.X - _pressAt.X) >= DragThreshold || Math.Abs(e.Y - _pressAt.Y) >= DragThreshold))
            {
                _dragging = true;
                var slotRect = TabBounds(_pressedTab);
                // The grab offset is relative to the tab's slot: pressing at x = 250 on a tab
                // whose left edge is at 200 gives 50.
                TabDragStarted?.Invoke(this, new TabDragEventArgs(_pressedTab, new Point(_pressAt.X - slotRect.Left, _pressAt.Y - slotRect.Top)));
            }
            if (_dragging)
            {
                TabDragMoved?.Invoke(this, EventArgs.Empty);
                // A TabDragMoved handler may dispose this control, so the base handler runs only
                // while it is still alive.
                if (!IsDisposed) base.OnMouseMove(e);
                return;
            }
        }
        // Not dragging: the move only updates hover state.
        TrackHover(e.Location);
        base.OnMouseMove(e);
    }

    private void TrackHover(Point p)
    {
        // The checks form a priority chain; each flag excludes the ones before it, so at most one
        // chrome target is hot.
        bool hotWindowClose = WindowCloseBounds().Contains(p), hotUpdate = !hotWindowClose && UpdateBadgeBounds().Contains(p);
        bool hotDownload = !hotWindowClose && !hotUpdate && DownloadSlotBounds().Contains(p);
        bool hotMenuButton = !hotWindowClose && !hotUpdate && !hotDownload && MenuButtonBounds().Contains(p);
        // The chrome slots outrank the tabs beneath them.
        bool chrome = hotWindowClose || hotUpdate || hotDownload || hotMenuButton;
        int hitIndex = -1;
        bool hitClose = false;
        // Tabs are hit-tested only when no chrome target won.
        if (!chrome) hitIndex = HitTest(p, out hitClose);
        bool hitNew = !chrome && hitIndex < 0 && NewTabBounds().Contains(p);
        // Nothing changed: no repaint, so pointer moves inside the same target are cheap.
        if (hitIndex != _hotTab || hitClose != _hotClose || hitNew != _hotNewTab
            || hotMenuButton != _hotMenuButton || hotWindowClose != _hotWindowClose || hotUpdate != _hotUpdate || hotDownload != _hotDownload)
        {
            bool wasUpdate = _hotUpdate, wasDownload = _hotDownload;
            _hotTab = hitIndex;
            _hotClose = hitClose;
            _hotNewTab = hitNew;
            _hotMenuButton = hotMenuButton;
            _hotWindowClose = hotWindowClose;
            _hotUpdate = hotUpdate;
            _hotDownload = hotDownload;
            // Tips change only on transitions, so moving within a slot does not re-show its tip.
            if (hotUpdate != wasUpdate) ShowUpdateTip(hotUpdate);
            if (hotDownload != wasDownload) ShowDownloadTip(hotDownload);
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Captured before the reset so TabDragEnded fires exactly once for the drag that just
        // ended.
        bool wasDragging = _dragging;
        _pressedTab = -1;
        _dragging = false;
        if (wasDragging) TabDragEnded?.Invoke(this, EventArgs.Empty);
        // A TabDragEnded handler may dispose this strip before control returns here.
        if (!IsDisposed) base.OnMouseUp(e);
    }

    /// <summary>
    /// Downloading a version wins, then checking, then an offered update, then up to date. The
    /// version is asserted non-null because the slot is visible, not checking and not flashing,
    /// which leaves the ready update as the only reason it shows.
    /// </summary>
    private string TipText => _downloadingVersion is { Length: > 0 } version
        ? Locale.T("Downloading v{version}…", ("version", version))
        : _checking
            ? Locale.T("Checking for updates…")
            : !_upToDate
                ? Locale.T("Update to v{version}", ("version", _updateVersion!))
                : Locale.T("Application is up to date");

    private string DownloadTipText
    {
        get
        {
            // Running downloads take priority. With exactly one, the tip names it when Newest has
            // a name.
            if (_downloads.Running > 1) return Locale.N("Downloading {count} files", _downloads.Running);
            if (_downloads.Running == 1)
                return _downloads.Newest is { Length: > 0 } first
                    ? Locale.T("Downloading {name}", ("name", first))
                    : Locale.T("Downloading");
            // Once nothing runs, the tip counts finished and failed downloads together.
            int total = _downloads.Done + _downloads.Failed;
            if (_downloads.Failed > 0)
                return total <= 1
                    ? _downloads.Newest is { Length: > 0 } failed
                        ? Locale.T("{name} could not be downloaded", ("name", failed))
                        : Locale.T("A download failed")
                    : Locale.N("{count} downloads finished, {failed} of them badly", total, ("failed", _downloads.Failed));
            return total <= 1
                ? _downloads.Newest is { Length: > 0 } done
                    ? Locale.T("{name} downloaded", ("name", done))
                    : Locale.T("Download finished")
                : Locale.N("{count} files downloaded", total);
        }
    }

    /// <summary>
    /// The tip hangs below the strip, with its right edge TipGap left of the slot: for a slot at
    /// 900 and a 200 px tip, x = 900 − 6 − 200 = 694. It is kept at least 2 px from the left edge
    /// and closes after 4 seconds.
    /// </summary>
    private void ShowDownloadTip(bool show)
    {
        if (!show) { _tip.HideFor(this); return; }
        var slot = DownloadSlotBounds();
        // No visible slot means there is nothing to anchor the tip to.
        if (slot.IsEmpty) return;

        string text = DownloadTipText;
        var sz = DarkTip.Measure(this, text);
        int x = Math.Max(Dpi.Px(this, 2), slot.Left - TipGap - sz.Width);
        _tip.ShowAt(text, this, x, TabHeight + TipGap, 4000);
    }

    private void ShowUpdateTip(bool show)
    {
        if (!show) { _tip.HideFor(this); return; }
        var slot = UpdateBadgeBounds();
        // No visible badge means there is nothing to anchor the tip to.
        if (slot.IsEmpty) return;

        string text = TipText;
        var sz = DarkTip.Measure(this, text);
        int x = Math.Max(Dpi.Px(this, 2), slot.Left - TipGap - sz.Width);
        _tip.ShowAt(text, this, x, TabHeight + TipGap, 4000);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        var menuButtonRect = MenuButtonBounds();
        // The same priority chain as TrackHover, so a press acts on whatever was shown as hot.
        bool hotCloseWindow = WindowCloseBounds().Contains(e.Location), hotUpdate = !hotCloseWindow && UpdateBadgeBounds().Contains(e.Location);
        bool hotDownload = !hotCloseWindow && !hotUpdate && DownloadSlotBounds().Contains(e.Location);
        bool hotMenuButton = !hotCloseWindow && !hotUpdate && !hotDownload && menuButtonRect.Contains(e.Location);
        int hit = HitTest(e.Location, out bool hitClose);     // clipped: a tab scrolled off is glass, not a target
        // Chrome outranks any tab beneath it, so the tab hit is dropped.
        if (hotCloseWindow || hotMenuButton || hotUpdate || hotDownload) { hit = -1; hitClose = false; }
        if (e.Button == MouseButtons.Left)
        {
            if (hotCloseWindow)
            {
                WindowCloseRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            else if (hotUpdate)
            {
                // A running check or an up-to-date flash ignores the press.
                if (!_checking && !_upToDate) { ShowUpdateTip(false); UpdateRestartRequested?.Invoke(this, EventArgs.Empty); }
            }
            else if (hotDownload)
            {
                ShowDownloadTip(false);
                DownloadsRequested?.Invoke(this, EventArgs.Empty);
            }
            else if (hotMenuButton) MenuRequested?.Invoke(this, menuButtonRect);
            else if (hit < 0)
            {
                // A press on bare strip is ignored; only the new-tab button reacts.
                if (NewTabBounds().Contains(e.Location)) NewTabRequested?.Invoke(this, EventArgs.Empty);
            }
            else if (hitClose)
            {
                // The freeze comes before the close event, so the remaining tabs keep the width
                // the pointer aimed at and the next tab slides under it.
                Freeze(e.Location);
                TabCloseRequested?.Invoke(this, hit);
                // A handler may dispose the strip, for example when the last tab closes; otherwise
                // hover is recomputed so the tab now under the pointer lights at once.
                if (!IsDisposed && !Disposing) TrackHover(e.Location);
            }
            else
            {
                TabSelected?.Invoke(this, hit);
                // The press is remembered so that moving past the threshold turns it into a drag.
                _pressedTab = hit;
                _pressAt = e.Location;
                _dragging = false;
            }
        }
        else if (e.Button == MouseButtons.Middle && hit >= 0)
        {
            // A middle press anywhere on a tab closes it, with the same freeze as the close
            // button.
            Freeze(e.Location);
            TabCloseRequested?.Invoke(this, hit);
            if (!IsDisposed && !Disposing) TrackHover(e.Location);
        }
        else if (e.Button == MouseButtons.Right && hit >= 0)
        {
            // The press location is in client coordinates.
            TabMenuRequested?.Invoke(this, new TabMenuEventArgs(hit, e.Location));
        }
        // Runs after the events above; only the window-close branch returns early and skips it.
        base.OnMouseDown(e);
    }

    private int HitTest(Point p, out bool onClose)
    {
        onClose = false;
        for (int i = 0; i < _items.Count; i++)
        {
            var r = VisibleTabBounds(i);
            if (r.IsEmpty || !r.Contains(p)) continue;

            // The close area is tested with hot set to true, so it counts even on a tab that shows
            // its button only on hover.
            if (ShowClose(i, true) && CloseBounds(i).Contains(p)) onClose = true;
            return i;
        }
        return -1;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // Leaving the strip ends a freeze, just as moving the pointer does.
        Thaw();
        if (_hotTab >= 0 || _hotNewTab || _hotMenuButton || _hotWindowClose || _hotUpdate || _hotDownload)
        {
            // Tips are hidden before the flags clear, while it is still known which one was
            // showing.
            if (_hotUpdate) ShowUpdateTip(false);
            if (_hotDownload) ShowDownloadTip(false);
            _hotTab = -1;
            _hotClose = false;
            _hotNewTab = false;
            _hotMenuButton = false;
            _hotWindowClose = false;
            _hotUpdate = false;
            _hotDownload = false;
            Invalidate();
        }
        base.OnMouseLeave(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tip.Dispose();
            // Timers are stopped before disposal so no Tick runs against a disposed control.
            _spin.Stop();
            _spin.Dispose();
            _upToDateFor.Stop();
            _upToDateFor.Dispose();
        }
        base.Dispose(disposing);
    }
}
