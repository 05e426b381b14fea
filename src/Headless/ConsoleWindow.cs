using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using eldeDor.App;

namespace eldeDor.Headless;

// The host's console window. It lists this host's instances, opens and closes them, and
// previews the selected one while the window is on screen.
internal sealed class ConsoleWindow : Ui.BorderlessForm
{
    // Bursts of changes coalesce into at most one listing per interval.
    private const int RefreshEveryMs = 250;

    private static readonly Size StartSize = new(980, 640);
    private static readonly Size SmallestSize = new(640, 400);

    private static readonly Color WarningInk = Color.FromArgb(0xFF, 0x9D, 0x9D);

    private readonly Fleet _fleet;
    private readonly GreenMark _mark = new();
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer _coalesce = new();
    private int _refreshQueued;
    private long _lastRefresh;

    private int Gutter => Ui.Dpi.Px(this, 12);
    private int Gap => Ui.Dpi.Px(this, 8);
    private int CaptionHeight => Ui.Dpi.Px(this, 38);
    private int ToolbarHeight => Ui.Dpi.Px(this, 40);
    private int FooterHeight => Ui.Dpi.Px(this, 28);
    private int ButtonHeight => Ui.Dpi.Px(this, 26);
    private int MarkSize => Ui.Dpi.Px(this, 16);
    private int LabelBoxWidth => Ui.Dpi.Px(this, 150);
    private int CloseWidth => Ui.Dpi.Px(this, 32);
    private float CloseArm => Ui.Dpi.Px(this, 4f);

    private readonly System.Windows.Forms.Label _addressCaption;
    private readonly System.Windows.Forms.TextBox _address;
    private readonly System.Windows.Forms.Label _labelCaption;
    private readonly System.Windows.Forms.TextBox _label;
    private readonly System.Windows.Forms.Button _open;
    private readonly System.Windows.Forms.Button _close;
    private readonly System.Windows.Forms.Button _closeAll;
    private readonly InstanceList _list;
    private readonly PeekPane _peek;
    private int PillRadius => Ui.Dpi.Px(this, 7);

    private string _notice = string.Empty;
    private bool _noticeWarns;
    private bool _hotX;
    private Instance? _watched;
    private int _framePending;
    private bool _placed;
    private bool _allowClose;
    private bool _released;

    internal ConsoleWindow(Fleet fleet)
    {
        _fleet = fleet;
        Text = Title();
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        KeyPreview = true;
        BackColor = Ui.Theme.Border;
        DoubleBuffered = true;

        var icon = _mark.IconAt(SystemInformation.IconSize.Width);
        if (icon is not null)
        {
            Icon = icon;
        }

        EdgeMode = Ui.BorderlessForm.Edges.TopMoves;

        _addressCaption = FieldCaption(Locale.T("Address"));
        _address = Field(Locale.T("Address"));
        _labelCaption = FieldCaption(Locale.T("Label"));
        _label = Field(Locale.T("Label"));
        _open = MakeButton(Locale.T("Open"), Ui.Theme.Highlight, Ui.Theme.OnHighlight);
        _close = MakeButton(Locale.T("Close"), Ui.Theme.Field, Ui.Theme.OnField);
        _closeAll = MakeButton(Locale.T("Close all"), Ui.Theme.Field, Ui.Theme.OnField);

        _open.Click += (_, _) => OpenTyped();
        _close.Click += (_, _) => CloseSelected();
        _closeAll.Click += (_, _) => CloseEverything();
        _address.KeyDown += OpenOnEnter;
        _label.KeyDown += OpenOnEnter;

        _list = new InstanceList();
        _peek = new PeekPane();
        _list.SelectionChanged += SelectionChanged;

        Controls.AddRange(new Control[] { _addressCaption, _address, _labelCaption, _label, _open, _close, _closeAll, _list, _peek });

        _clock.Tick += (_, _) => Tick();
        _coalesce.Tick += (_, _) =>
        {
            _coalesce.Stop();
            RefreshNow();
        };
        Apply();

        // The UI thread is in charge of its own handle before the host announces a change,
        // so the announcement can never be the first thing to create one.
        _ = Handle;
        _fleet.Changed += OnFleetChanged;
        RefreshNow();
    }

    internal static string Title() => Locale.T("{name} headless", ("name", "eldeDor"));

    internal void Reveal()
    {
        if (IsDisposed)
        {
            return;
        }

        if (!_placed)
        {
            _placed = true;
            PlaceFirst();
        }

        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
        BringToFront();
        _address.Focus();
    }

    internal void AllowClose() => _allowClose = true;

    // First on the screen the pointer is on, centred and no larger than the screen.
    private void PlaceFirst()
    {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        var size = Ui.Dpi.Px(this, StartSize);
        // Clamped so the first placement never exceeds the working area on small or scaled
        // screens.
        size = new Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
        Bounds = new Rectangle(
            area.Left + (area.Width - size.Width) / 2,
            area.Top + (area.Height - size.Height) / 2,
            size.Width, size.Height);
    }

    private static Label FieldCaption(string text) => new()
    {
        Text = text,
        ForeColor = Ui.Theme.Passive,
        BackColor = Ui.Brand.Surface,
        AutoSize = true,
    };

    private TextBox Field(string accessibleName)
    {
        var textBox = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Ui.Theme.Field,
            ForeColor = Ui.Theme.OnField,
            AccessibleName = accessibleName,
        };
        // Typing again withdraws the last complaint rather than waiting for another Open.
        textBox.TextChanged += (_, _) =>
        {
            if (_noticeWarns)
            {
                Notice(string.Empty, false);
            }
        };
        return textBox;
    }

    private static Button MakeButton(string text, Color back, Color fore)
    {
        var button = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = fore,
            UseVisualStyleBackColor = false,
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Ui.Theme.Shade(back, 0.12);
        return button;
    }

    // Re-applies the DPI-dependent sizes and lays the window out again.
    private void Apply()
    {
        MinimumSize = Ui.Dpi.Px(this, SmallestSize);
        _list.Apply();
        PerformLayout();
        Invalidate();
    }

    protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
    {
        base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
        Apply();
    }

    // Sizes are recomputed from design pixels in Apply, so the default scaling is declined.
    protected override bool OnGetDpiScaledSize(int deviceDpiOld, int deviceDpiNew, ref Size desiredSize) => false;

    private Rectangle Inner => DisplayRectangle;
    private Rectangle CaptionBounds => new(Inner.Left, Inner.Top, Inner.Width, CaptionHeight);

    private Rectangle CloseBounds
    {
        get
        {
            var bounds = CaptionBounds;
            var inset = Ui.Dpi.Px(this, 5);
            return new Rectangle(bounds.Right - CloseWidth - inset, bounds.Top + inset, CloseWidth, bounds.Height - inset * 2);
        }
    }

    private Rectangle FooterBounds => new(Inner.Left, Inner.Bottom - FooterHeight, Inner.Width, FooterHeight);

    // Only the caption is OS dragging, and never the close glyph, which has to get its
    // clicks rather than become the start of a window move.
    protected override bool IsCaptionAt(Point clientPoint)
        => CaptionBounds.Contains(clientPoint) && !CloseBounds.Contains(clientPoint);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        // The base constructor can raise layout before the fields are assigned, and there is
        // nothing to place yet.
        if (_list is null)
        {
            return;
        }

        var inner = Inner;
        var left = inner.Left + Gutter;
        var right = inner.Right - Gutter;
        var bandTop = inner.Top + CaptionHeight;
        var midline = bandTop + ToolbarHeight / 2;

        var x = right;
        // Buttons are placed right to left, so Open ends up leftmost and Close all at the right
        // edge.
        foreach (var button in new[] { _closeAll, _close, _open })
        {
            // Each button is at least 72 design pixels wide, and wider when its localised text
            // needs it.
            var buttonWidth = Math.Max(Ui.Dpi.Px(this, 72), TextRenderer.MeasureText(button.Text, button.Font).Width + Ui.Dpi.Px(this, 20));
            x -= buttonWidth;
            button.Bounds = new Rectangle(x, midline - ButtonHeight / 2, buttonWidth, ButtonHeight);
            x -= Ui.Dpi.Px(this, 6);
        }

        // Swaps the 6-pixel button spacing left by the loop for the wider gap before the label
        // field.
        x -= Gap - Ui.Dpi.Px(this, 6);
        _label.Width = LabelBoxWidth;
        _label.Location = new Point(x - _label.Width, midline - _label.Height / 2);
        x = _label.Left - Ui.Dpi.Px(this, 6);
        _labelCaption.Location = new Point(x - _labelCaption.Width, midline - _labelCaption.Height / 2);
        x = _labelCaption.Left - Gap;

        _addressCaption.Location = new Point(left, midline - _addressCaption.Height / 2);
        var addressLeft = _addressCaption.Right + Ui.Dpi.Px(this, 6);
        // The address field takes whatever width is left, but never less than 80 design pixels,
        // even if it then runs under the label.
        _address.Bounds = new Rectangle(addressLeft, midline - _address.Height / 2, Math.Max(Ui.Dpi.Px(this, 80), x - addressLeft), _address.Height);

        var regionTop = bandTop + ToolbarHeight + Ui.Dpi.Px(this, 4);
        var regionBottom = FooterBounds.Top;
        var height = Math.Max(0, regionBottom - regionTop);
        var width = Math.Max(0, right - left);
        // The preview column gets about a third of the width, at least 160 design pixels; the list
        // takes the rest.
        var listWidth = Math.Max(Ui.Dpi.Px(this, 160), (int)(width * 0.34));
        _list.Bounds = new Rectangle(left, regionTop, Math.Max(0, width - listWidth - Gap), height);
        _peek.Bounds = new Rectangle(_list.Right + Gap, regionTop, Math.Max(0, right - _list.Right - Gap), height);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using (var fill = new SolidBrush(Ui.Brand.Surface))
        {
            g.FillRectangle(fill, Inner);
        }

        var bounds = CaptionBounds;
        var x = bounds.Left + Gutter;
        var mark = _mark.IconAt(MarkSize);
        if (mark is not null)
        {
            g.DrawIcon(mark, new Rectangle(x, bounds.Top + (bounds.Height - MarkSize) / 2, MarkSize, MarkSize));
            x += MarkSize + Gap;
        }

        const TextFormatFlags captionFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis |
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        var right = CloseBounds.Left - Gap;
        var stats = StatsText();
        // The stats are drawn only when there is room between the mark and the close glyph.
        if (right > x)
        {
            TextRenderer.DrawText(g, stats, Font, new Rectangle(x, bounds.Top, right - x, bounds.Height),
                Ui.Brand.Ink, Locale.Flow(captionFlags | TextFormatFlags.Right, stats));
        }

        DrawClose(g);

        if (_notice.Length > 0)
        {
            var footer = FooterBounds;
            TextRenderer.DrawText(g, _notice, Font, new Rectangle(footer.Left + Gutter, footer.Top, footer.Width - Gutter * 2, footer.Height),
                _noticeWarns ? WarningInk : Ui.Brand.Ink, Locale.Flow(captionFlags, _notice));
        }
    }

    private void DrawClose(Graphics g)
    {
        var button = CloseBounds;
        var mark = Ui.Theme.Lit(Ui.Theme.Highlight, Ui.Brand.PillHover);
        if (_hotX)
        {
            var mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Ui.Rounding.Path(button, PillRadius))
            using (var fill = new SolidBrush(Ui.Brand.PillHover))
            {
                g.FillPath(fill, path);
            }
            g.SmoothingMode = mode;
        }

        var centreX = Ui.Dpi.Centre(button.Left + button.Width / 2f, Ui.Dpi.Px(this, 1.0f));
        var centreY = Ui.Dpi.Centre(button.Top + button.Height / 2f, Ui.Dpi.Px(this, 1.0f));
        var savedMode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(_hotX ? mark : Ui.Brand.Ink, Ui.Dpi.Px(this, 1.5f)))
        {
            g.DrawLine(pen, centreX - CloseArm, centreY - CloseArm, centreX + CloseArm, centreY + CloseArm);
            g.DrawLine(pen, centreX + CloseArm, centreY - CloseArm, centreX - CloseArm, centreY + CloseArm);
        }
        g.SmoothingMode = savedMode;
    }

    private string StatsText()
    {
        var text = Locale.T("{count} of {max} open", ("count", _fleet.Count), ("max", _fleet.Max));
        try
        {
            // A failure reading either figure shows the count alone rather than breaking the
            // paint.
            var cpu = HostStats.CpuPercent;
            var bytes = HostStats.MemoryBytes;
            return text + " · " + Locale.T("CPU {percent}%", ("percent", cpu.ToString("0", System.Globalization.CultureInfo.CurrentCulture))) +
                   " · " + Locale.T("Memory {size}", ("size", SizeText(bytes)));
        }
        catch
        {
            return text;
        }
    }

    // The largest unit that fits, one decimal for GB and MB, whole kilobytes and never
    // below zero otherwise.
    internal static string SizeText(long bytes)
    {
        // Example: 1610612736 bytes gives 1.5 GB; 1572864 bytes gives 1.5 MB; 2047 bytes gives 1
        // KB.
        if (bytes >= 1073741824L)
        {
            return Locale.T("{size} GB",
                ("size", (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)));
        }
        if (bytes >= 1048576L)
        {
            return Locale.T("{size} MB",
                ("size", (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)));
        }
        return Locale.T("{size} KB",
            ("size", Math.Max(0L, bytes / 1024).ToString(System.Globalization.CultureInfo.CurrentCulture)));
    }

    private void Notice(string text, bool warns)
    {
        if (IsDisposed)
        {
            return;
        }

        _notice = text;
        _noticeWarns = warns;
        Invalidate(FooterBounds);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHotX(CloseBounds.Contains(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHotX(false);
    }

    private void SetHotX(bool hot)
    {
        if (hot == _hotX)
        {
            return;
        }
        _hotX = hot;
        Invalidate(CloseBounds);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (CloseBounds.Contains(e.Location))
        {
            // The hover is cleared first, because a hidden window gets no mouse-leave to clear it.
            SetHotX(false);
            Close();
        }
    }

    // The X is close-to-hide, not a quit: the host's lifetime is the instances, and a
    // supervisor that lost its beacon window would be managing a process with no way back.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a shutdown, an application exit or an explicit AllowClose really closes the window;
        // every other close just hides it.
        if (!_allowClose && e.CloseReason is not (CloseReason.WindowsShutDown or CloseReason.ApplicationExitCall))
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        SyncSeen();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        SyncSeen();
    }

    private bool Seen => !IsDisposed && Visible && WindowState != FormWindowState.Minimized;

    // One place decides "is anyone looking", so the clock, the watch and the actual paints
    // can never disagree about a window that is both hidden and minimised.
    private void SyncSeen()
    {
        // Layout and visibility events can fire during construction before the list exists, and
        // after Dispose; both are ignored here.
        if (_list is null || _released)
        {
            return;
        }
        _clock.Enabled = Seen;
        UpdateWatch();
        if (Seen)
        {
            // Repaints at once on becoming visible rather than showing figures up to a second old.
            Tick();
        }
    }

    // The clock only repaints; everything else changes on an event.
    private void Tick()
    {
        _list.Invalidate();
        Invalidate(CaptionBounds);
    }

    private void OnFleetChanged()
    {
        // A burst of opens and closes coalesces into one listing per window rather than one
        // per event; the snapshot is taken after the coalescing window, so nothing is lost
        // by waiting, only the redundant listings are.
        if (Interlocked.Exchange(ref _refreshQueued, 1) != 0)
        {
            return;
        }
        if (!Post(ScheduleRefresh))
        {
            // Clearing the flag when the post fails lets a later change try again; left set, every
            // further change would be dropped until a refresh that can never be scheduled.
            Volatile.Write(ref _refreshQueued, 0);
        }
    }

    private bool Post(Action act)
    {
        // The window can go between the caller's check and the marshal; a False here tells
        // the caller the work was not queued.
        if (IsDisposed || !IsHandleCreated)
        {
            return false;
        }
        try
        {
            BeginInvoke(act);
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private void ScheduleRefresh()
    {
        // A pending timer already covers this change, since its listing will take a fresh snapshot
        // when it fires.
        if (IsDisposed || _coalesce.Enabled)
        {
            return;
        }

        // Coalesced to a browser-poll rate. This is only the listing: the watched bitmap
        // keeps its own cadence, and the stats line ticks on its own clock.
        var wait = RefreshEveryMs - (int)(Environment.TickCount64 - _lastRefresh);
        if (wait <= 0)
        {
            RefreshNow();
        }
        else
        {
            _coalesce.Interval = wait;
            _coalesce.Start();
        }
    }

    private void RefreshNow()
    {
        if (IsDisposed)
        {
            return;
        }

        // Cleared before the snapshot is taken, so a change that lands while the listing is built
        // queues another refresh instead of being folded into this one.
        Volatile.Write(ref _refreshQueued, 0);
        _lastRefresh = Environment.TickCount64;
        _list.SetRows(_fleet.Snapshot());
        AfterSelection();
        Invalidate(CaptionBounds);
    }

    private void SelectionChanged() => AfterSelection();

    private void AfterSelection()
    {
        _close.Enabled = _list.Selected is not null;
        _closeAll.Enabled = _list.Count > 0;
        _peek.ShowFor(_list.Selected);
        UpdateWatch();
    }

    // Watching is demand-driven: the one selected row's bitmap is borrowed while the window
    // is on screen, and retired the moment either stops being true.
    private void UpdateWatch()
    {
        // Nothing is watched while the window is hidden, minimised or released, even with a row
        // selected.
        var wanted = Seen && !_released ? _list.Selected : null;
        // Reselecting the instance already watched keeps its subscription and does not toggle
        // Watched.
        if (ReferenceEquals(wanted, _watched))
        {
            return;
        }

        // The previous instance is always let go first, so at most one instance is ever watched.
        ReleaseWatch();
        if (wanted is null)
        {
            return;
        }

        _watched = wanted;
        // The handler is attached before Watched is set, so the first frame it produces is not
        // missed.
        wanted.FrameReady += OnFrameReady;
        try
        {
            wanted.Watched = true;
        }
        catch
        {
            // The instance closed between the selection and this line; there is nothing to undo.
        }
    }

    private void ReleaseWatch()
    {
        var was = _watched;
        if (was is null)
        {
            return;
        }
        // Cleared before unsubscribing, so a frame marshalled in the meantime finds no watched
        // instance in TakeFrame and does nothing.
        _watched = null;
        was.FrameReady -= OnFrameReady;
        try
        {
            was.Watched = false;
        }
        catch
        {
            // Already gone, which is the state Watched=false names anyway.
        }
    }

    // May run off the UI thread. Only the flag moves here; the copy itself is a
    // marshalled call.
    private void OnFrameReady(Instance instance)
    {
        if (Interlocked.Exchange(ref _framePending, 1) != 0)
        {
            return;
        }
        if (!Post(TakeFrame))
        {
            // Same rule as for listings: a failed post must clear the flag, or no later frame
            // would ever be copied.
            Volatile.Write(ref _framePending, 0);
        }
    }

    private void TakeFrame()
    {
        // The flag is cleared before the copy, so a frame that arrives during the copy queues one
        // more take rather than being lost.
        Volatile.Write(ref _framePending, 0);
        var instance = _watched;
        if (instance is null || IsDisposed)
        {
            return;
        }

        Bitmap? copy = null;
        try
        {
            copy = instance.CopyLatestFrame();
        }
        catch
        {
        }

        if (copy is not null)
        {
            // The id goes with the bitmap so the pane can tell which instance the frame belongs
            // to.
            _peek.SetFrame(copy, instance.Id);
        }
    }

    private void OpenOnEnter(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }
        // The key is consumed here so the field does not handle it as well.
        e.SuppressKeyPress = true;
        OpenTyped();
    }

    private void OpenTyped()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_address.Text))
            {
                Notice(Locale.T("Type an address to open."), true);
                return;
            }

            var label = _label.Text.Trim();
            var request = OpenRequest.Validated(_address.Text, null, null, null,
                label.Length == 0 ? null : label);
            var instance = _fleet.Open(request);
            // Only the label is cleared; the address is kept and selected so a similar address can
            // be typed over it.
            _label.Clear();
            // The listing is brought up to date directly so the new row can be selected.
            RefreshNow();
            // Selection is made by id after the listing is rebuilt, since the rows are replaced by
            // the new snapshot.
            _list.Select(instance.Id);
            Notice(string.Empty, false);
            _address.SelectAll();
        }
        catch (HostError e)
        {
            Notice(Refusal(e), true);
        }
        catch (Exception e)
        {
            Notice(e.Message, true);
        }
    }

    private async void CloseSelected()
    {
        // The id is taken before the await, so a later change of selection does not change what is
        // closed.
        var id = _list.Selected?.Id;
        if (id is null)
        {
            return;
        }
        try
        {
            await _fleet.CloseAsync(id);
        }
        catch (HostError e)
        {
            // A row that went between the click and this line is the common way this
            // happens, so the refusal is shown, not thrown.
            Notice(Refusal(e), true);
        }
        catch (Exception e)
        {
            Notice(e.Message, true);
        }
    }

    private async void CloseEverything()
    {
        try
        {
            await _fleet.CloseAllAsync();
        }
        catch (HostError e)
        {
            Notice(Refusal(e), true);
        }
        catch (Exception e)
        {
            Notice(e.Message, true);
        }
    }

    // Plain language for the known refusals, and the host's own sentence for anything else.
    private string Refusal(HostError e) => e.Code switch
    {
        "bad-url" => Locale.T("Only http, https and about:blank addresses can be opened."),
        "bad-request" => Locale.T("A label can be at most {count} characters.", ("count", OpenRequest.MaxLabel)),
        "cap" => Locale.T("{max} instances are open, the most this host allows.", ("max", _fleet.Max)),
        "no-instance" => Locale.T("That instance has already closed."),
        "shutting-down" => Locale.T("The host is stopping."),
        _ => e.Message,
    };

    // Unsubscribes from the host, which outlives any one window, so a stale handler is
    // never invoked after this window is gone.
    protected override void Dispose(bool disposing)
    {
        // Guarded so a second Dispose does not unsubscribe or dispose the timers twice.
        if (disposing && !_released)
        {
            _released = true;
            _fleet.Changed -= OnFleetChanged;
            ReleaseWatch();
            _clock.Dispose();
            _coalesce.Dispose();
        }
        base.Dispose(disposing);
        if (disposing)
        {
            // The mark is disposed after the base, which the form's icon taken from it may still
            // need while the handle is torn down.
            _mark.Dispose();
        }
    }
}
