using System.Drawing.Drawing2D;
using eldeDor.Storage;

namespace eldeDor.Ui;

/// <summary>Pill-shaped bookmark shortcuts that sit directly beneath the toolbar.</summary>
///
/// <remarks>
/// <para>Each pill carries its bookmark's favicon and title, trimmed down so the whole row keeps to a single line. What does not fit
/// collapses into one trailing "more bookmarks" pill whose press opens the rest through the ordinary folder popup.</para>
///
/// <para>Folders carry no favicon; the chevron already names them.</para>
/// </remarks>
internal sealed class BookmarksBar : Control
{
    /// <summary>The pill's own tooltip.</summary>
    readonly DarkTip _tip = new();

    /// <summary>The clickable rectangle of every pill currently on the strip, in client order.</summary>
    /// <remarks>Rebuilt by <see cref="LayoutItems"/> on every resize rather than calculated again under the cursor.</remarks>
    readonly List<(Rectangle Bounds, BookmarkNode? Node)> _slots = [];

    /// <summary>The bookmarks that did not fit, which the overflow pill opens.</summary>
    readonly List<BookmarkNode> _hidden = [];

    /// <summary>The bookmarks the bar is showing, in the same order as their files.</summary>
    List<BookmarkNode> _items = [];

    /// <summary>The pill under the cursor, or -1.</summary>
    int _hot = -1;

    /// <summary>The pill whose folder is open.</summary>
    int _open = -1;

    /// <summary>Raised when a site pill was pressed; carries its address and whether it should open in a new tab.</summary>
    internal event Action<string, bool>? OpenRequested;

    /// <summary>Raised when a folder pill was pressed; carries its descendants and the pill's rectangle in client coordinates.</summary>
    internal event Action<List<BookmarkNode>, Rectangle>? FolderRequested;

    /// <summary>Raised when the secondary button was pressed on a pill, so the window can offer the item menu.</summary>
    /// <remarks>Carries the node under the cursor and the cursor position in client coordinates, or <c>null</c> for the node when the
    /// press landed on the empty strip.</remarks>
    internal event Action<BookmarkNode?, Point>? ItemMenuRequested;

    /// <summary>Initialises the bookmarks bar.</summary>
    internal BookmarksBar()
    {
        Dock = DockStyle.Top;
        Height = BarHeight;
        BackColor = Brand.Surface;
        Visible = false;
        TabStop = false;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <inheritdoc />
    protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
    {
        base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
        // BarHeight is derived from the DPI, so the height and every pill are worked out again at
        // the new scale.
        Height = BarHeight;
        LayoutItems();
        Invalidate();
    }

    /// <summary>Replaces what the bar is showing and repaints it.</summary>
    /// <param name="items">The bookmarks, in file order.</param>
    internal void SetItems(List<BookmarkNode> items)
    {
        // The slot indices change with the new list, so the hover index is reset before it can
        // point at the wrong pill.
        _items = items;
        _hot = -1;
        LayoutItems();
        Invalidate();
    }

    /// <summary>Forgets which pill's folder is open.</summary>
    internal void ClearOpen()
    {
        // Returning early skips a repaint when no folder is open.
        if (_open < 0) return;
        _open = -1; Invalidate();
    }

    /// <summary>Redraws every pill, which is enough once the favicons under them have loaded.</summary>
    internal void RefreshIcons()
    {
        // A favicon that has just arrived adds to a pill's width, so the pills are measured again
        // and not only repainted.
        LayoutItems();
        Invalidate();
    }

    /// <summary>Repaints the bar with whatever the current theme colours are.</summary>
    internal void ApplyTheme()
    {
        BackColor = Brand.Surface;
        Invalidate();
    }

    /// <summary>Re-measures the pills in the new language and redraws.</summary>
    internal void ApplyLanguage()
    {
        LayoutItems();
        // After re-measuring the hovered index may lie past the last slot; it is dropped then,
        // otherwise the tooltip is rebuilt in the new language.
        if (_hot >= _slots.Count) { _hot = -1; _tip.HideFor(this); }
        else if (_hot >= 0) ShowTip(_hot);
        Invalidate();
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    #region Layout

    /// <summary>Lays out the bookmark pills, adding an overflow pill for any hidden items. Rebuilds <see cref="_slots"/>.</summary>
    void LayoutItems()
    {
        _slots.Clear();
        _hidden.Clear();
        // With nothing to show there are no slots and no overflow pill; painting shows the hint
        // instead.
        if (_items.Count is 0) return;

        var widths = _items.Select(Measure).ToList();
        // Gaps fall only between pills, so n pills add n-1 gaps.
        var total = widths.Sum() + (PillGap * (widths.Count - 1));
        var available = Width - (EdgePad * 2);
        // When everything fits the whole width is usable; otherwise room for the overflow pill and
        // its gap is held back. With 6 px edges on a 500 px bar, 488 px fit without overflow, else
        // 462 px.
        var limit = total <= available ? available : available - OverflowWidth - PillGap;

        var x = EdgePad;
        var shown = 0;

        for (var i = 0; i < _items.Count; i++)
        {
            var width = widths[i];

            // The first pill is always placed even when wider than the limit, so a narrow bar
            // never shows only the overflow pill.
            if (shown > 0 && x - EdgePad + width > limit) break;

            // Each pill fills the strip's height less the inset above and below, so 28 px with a 4
            // px inset gives 20 px pills.
            _slots.Add((new Rectangle(x, PillInsetY, width, Height - (PillInsetY * 2)), _items[i]));
            x += width + PillGap;
            shown++;
        }

        // Every item after the first one that did not fit goes to the overflow, even if a later,
        // narrower one would have fit.
        for (var i = shown; i < _items.Count; i++) _hidden.Add(_items[i]);

        // The overflow pill is the one slot with a null node, and it is always last; painting,
        // clicks and tooltips tell it apart by that null.
        if (_hidden.Count > 0)
            _slots.Add((new Rectangle(Width - EdgePad - OverflowWidth, PillInsetY, OverflowWidth, Height - (PillInsetY * 2)), null));
    }

    /// <summary>The width a bookmark's pill needs, chevron included.</summary>
    int Measure(BookmarkNode node) => Math.Min(MaxItemWidth, TextRenderer.MeasureText(
            node.Title, Font, new(int.MaxValue, int.MaxValue), App.Locale.Flow(TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix, node.Title)).Width +
        (PadX * 2) + (node.IsFolder ? ChevronWidth : 0) + IconWidth(node));

    /// <summary>The favicon a site bookmark is drawn with, or null when there is none to draw yet.</summary>
    static Bitmap? IconFor(BookmarkNode node) => node.IsFolder ? null : Favicons.For(TopSites.SiteOf(node.Url));

    /// <summary>How much horizontal room the favicon and its gap take from a pill.</summary>
    int IconWidth(BookmarkNode node) => IconFor(node) is not null ? IconSize + IconGap : 0;

    #endregion

    #region Painting

    /// <inheritdoc />
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);

        LayoutItems();
    }

    /// <inheritdoc />
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);

        LayoutItems();
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Brand.Surface);

        if (_items.Count is 0)
        {
            var hint = App.Locale.T("No bookmarks yet — Ctrl+D keeps the page you are on.");
            TextRenderer.DrawText(g, hint, Font, new Rectangle(EdgePad + PadX, 0, Width - (EdgePad * 2), Height),
                Theme.Passive, App.Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix, hint));
            return;
        }

        for (var i = 0; i < _slots.Count; i++)
        {
            var (b, node) = _slots[i];

            var highlighted = i == _hot;
            var open = i == _open;

            // The open pill carries the active fill and a highlight outline, so it stays apart from the one the cursor is on.
            using (var path = Rounding.Path(b, PillRadius))
            {
                using (var brush = new SolidBrush(open ? Brand.PillActive : highlighted ? Brand.PillHover : Brand.PillIdle))
                    g.FillPath(brush, path);

                if (open)
                {
                    using var pen = new Pen(Theme.Highlight, Dpi.Px(this, 1.4f));
                    g.DrawPath(pen, path);
                }
            }

            var text = highlighted || open ? Theme.Text : Theme.Passive;

            if (node is null) DrawChevrons(g, b, text);
            else
            {
                var chevron = node.IsFolder ? ChevronWidth : 0;
                var icon = IconFor(node);
                // The title starts after the favicon room, matching the width Measure allowed for
                // it.
                var textLeft = b.Left + PadX + IconWidth(node);

                if (icon is not null)
                    Dpi.DrawImage(g, icon, new Rectangle(b.Left + PadX, b.Top + ((b.Height - IconSize) / 2), IconSize, IconSize));

                TextRenderer.DrawText(g, node.Title, Font,
                    Rectangle.FromLTRB(textLeft, b.Top, Math.Max(textLeft, b.Right - PadX - chevron), b.Bottom), text,
                    App.Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix, node.Title));

                // The chevron sits centred in the room reserved at the right, half its width in
                // from the padding.
                if (node.IsFolder) DrawChevron(g, new(b.Right - PadX - (ChevronWidth / 2), b.Top + (b.Height / 2)), text);
            }
        }
    }

    /// <summary>Draws the downward chevron at a folder pill's right.</summary>
    /// <param name="g">The graphics handle the bar paints with.</param>
    /// <param name="centre">The middle of the chevron.</param>
    /// <param name="ink">The pill's text colour, which turns bright while the cursor is over it.</param>
    void DrawChevron(Graphics g, Point centre, Color ink)
    {
        using var pen = new Pen(ink, Dpi.Px(this, 1.3f));

        var half = Dpi.Px(this, 3f);
        var rise = Dpi.Px(this, 1f);
        var fall = Dpi.Px(this, 2f);
        g.DrawLines(pen, new[]
        {
            new PointF(centre.X - half, centre.Y - rise), new PointF(centre.X, centre.Y + fall), new PointF(centre.X + half, centre.Y - rise)
        });
    }

    /// <summary>Draws the two stacked chevrons that open the overflow pill.</summary>
    /// <param name="g">The graphics handle the bar paints with.</param>
    /// <param name="bounds">The overflow pill's own rectangle.</param>
    /// <param name="ink">The pill's text colour, which turns bright while the cursor is over it.</param>
    void DrawChevrons(Graphics g, Rectangle bounds, Color ink)
    {
        var centreX = bounds.Left + (bounds.Width / 2);
        var centreY = bounds.Top + (bounds.Height / 2);

        using var pen = new Pen(ink, Dpi.Px(this, 1.3f));

        var half = Dpi.Px(this, 3f);
        // Two right-pointing chevrons, one shifted 4 px left of the other.
        foreach (var offset in new[] { Dpi.Px(this, -4f), 0f })
            g.DrawLines(pen, new[]
            {
                new PointF(centreX + offset, centreY - half), new PointF(centreX + offset + half, centreY), new PointF(centreX + offset, centreY + half)
            });
    }

    #endregion

    #region Mouse

    /// <inheritdoc />
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        var slot = SlotAt(e.Location);
        // Moving within the same pill does nothing, which keeps the tooltip from being shown again
        // on every move.
        if (slot == _hot) return;

        _hot = slot;
        ShowTip(slot);
        Invalidate();
    }

    /// <inheritdoc />
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);

        if (_hot is -1) return;

        _hot = -1;
        _tip.HideFor(this);
        Invalidate();
    }

    /// <inheritdoc />
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);

        var slot = SlotAt(e.Location);
        if (slot < 0)
        {
            if (e.Button is MouseButtons.Right)
                ItemMenuRequested?.Invoke(null, e.Location);

            return;
        }

        var (bounds, node) = _slots[slot];
        // Any press on a pill hides its tooltip before a menu or popup can appear over it.
        _tip.HideFor(this);

        // The secondary button is handed to the window, which offers the item menu.
        if (e.Button is MouseButtons.Right)
        {
            ItemMenuRequested?.Invoke(node, e.Location);
            return;
        }

        if (node is null)
        {
            // The hidden list is copied so the popup keeps its own list when the next layout
            // clears this one.
            Open(slot, [.. _hidden], bounds);
            return;
        }

        if (node.IsFolder)
        {
            if (e.Button is MouseButtons.Left)
                Open(slot, node.Children.ToList(), bounds);

            return;
        }

        // The primary button opens the page in the current tab, the middle button in a new tab;
        // other buttons are ignored.
        if (e.Button is MouseButtons.Left) OpenRequested?.Invoke(node.Url, false);
        else if (e.Button is MouseButtons.Middle) OpenRequested?.Invoke(node.Url, true);
    }

    /// <summary>Pins the pressed pill as the open one and hands its folder to the window.</summary>
    /// <param name="slot">The index of the pressed pill in <see cref="_slots"/>.</param>
    /// <param name="contents">The folder's bookmarks.</param>
    /// <param name="bounds">The pill's own rectangle, from which the popup hangs.</param>
    void Open(int slot, List<BookmarkNode> contents, Rectangle bounds)
    {
        // The pill stays marked as open until ClearOpen is called.
        _open = slot;
        Invalidate();

        FolderRequested?.Invoke(contents, bounds);
    }

    #endregion

    #region Geometry

    /// <summary>Finds the pill that a client point falls inside.</summary>
    /// <param name="p">The client point to test.</param>
    /// <returns>The slot's index in <see cref="_slots"/>, or -1.</returns>
    int SlotAt(Point p)
    {
        for (var i = 0; i < _slots.Count; i++)
            if (_slots[i].Bounds.Contains(p)) return i;

        return -1;
    }

    /// <summary>Shows the tooltip for the pill under the cursor, or hides it when the cursor is on no pill.</summary>
    /// <param name="slot">The index of that pill in <see cref="_slots"/>.</param>
    void ShowTip(int slot)
    {
        if (slot < 0)
        {
            _tip.HideFor(this);
            return;
        }

        var (bounds, node) = _slots[slot];
        var tip = node is null ? App.Locale.N("{count} more bookmarks", _hidden.Count)
            : node.IsFolder ? node.Title : node.Title + " — " + node.Url;

        var size = DarkTip.Measure(this, tip);
        // The tooltip starts at the pill's left but is pulled left so it stays inside the bar,
        // keeping at least a 2 px margin at the left.
        var x = Math.Min(bounds.Left, Math.Max(Dpi.Px(this, 2), Width - size.Width - Dpi.Px(this, 2)));

        // The tooltip hangs below the bar and closes after 4000 ms.
        _tip.ShowAt(tip, this, x, Height + TipGap, 4000);
    }

    #region Dimensions

    /// <summary>How tall the strip is.</summary>
    int BarHeight => Dpi.Px(this, 28);

    /// <summary>How far the pill is inset from the strip above and below.</summary>
    int PillInsetY => Dpi.Px(this, 4);

    /// <summary>The corner radius of a pill.</summary>
    int PillRadius => Dpi.Px(this, 5);

    /// <summary>The horizontal gap between neighbouring pills.</summary>
    int PillGap => Dpi.Px(this, 2);

    /// <summary>The padding inside a pill either side of its favicon and title.</summary>
    int PadX => Dpi.Px(this, 9);

    /// <summary>The gap between a pill's favicon and its title.</summary>
    int IconGap => Dpi.Px(this, 6);

    /// <summary>The square a pill's favicon is drawn into.</summary>
    int IconSize => Dpi.Px(this, 16);

    /// <summary>The empty stripe between the bar's edge and the first and last pills.</summary>
    int EdgePad => Dpi.Px(this, 6);

    /// <summary>The widest a pill will stretch, so one long title cannot eat the whole row.</summary>
    int MaxItemWidth => Dpi.Px(this, 180);

    /// <summary>The width reserved at a folder pill's right for its chevron.</summary>
    int ChevronWidth => Dpi.Px(this, 13);

    /// <summary>The width the "more bookmarks" pill takes up once anything does not fit.</summary>
    int OverflowWidth => Dpi.Px(this, 24);

    /// <summary>The gap between the bar and the tooltip that hangs off its bottom.</summary>
    int TipGap => Dpi.Px(this, 4);

    #endregion

    #endregion
}
