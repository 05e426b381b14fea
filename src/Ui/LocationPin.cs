namespace eldeDor.Ui;

/// <summary>The location button at the outer end of the address row; a click asks for the location menu.</summary>
internal sealed class LocationPin : Control
{
    private LocationIndicator _state = LocationIndicator.Hidden;
    private bool _menuOpen;

    internal LocationPin()
    {
        Dock = DockStyle.Right;
        Width = Dpi.Px(this, 32);
        Visible = false;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        ApplyLanguage();
    }

    /// <summary>Raised with the pin's client bounds, for placing the menu under it.</summary>
    internal event EventHandler<Rectangle>? MenuRequested;

    internal void SetState(LocationIndicator state)
    {
        _state = state;
        // A hidden, right-docked pin gives its width to the rest of the row. The accessible name
        // follows the state.
        Visible = state != LocationIndicator.Hidden;
        ApplyLanguage();
        Invalidate();
    }

    internal void SetMenuOpen(bool open)
    {
        _menuOpen = open;
        Invalidate();
    }

    internal void ApplyLanguage() =>
        AccessibleName = _state switch
        {
            LocationIndicator.InUse => App.Locale.T("This site uses your location"),
            LocationIndicator.Unavailable => App.Locale.T("Location is not available on this page"),
            _ => App.Locale.T("Location"),
        };

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only the left button opens the menu. The rectangle is in the pin's own coordinates, for
        // the handler to convert.
        if (e.Button == MouseButtons.Left) MenuRequested?.Invoke(this, ClientRectangle);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var ink = _state switch
        {
            LocationIndicator.InUse => Theme.Highlight,
            LocationIndicator.Unavailable => Theme.Passive,
            _ => Theme.Text,
        };
        if (_menuOpen)
        {
            using var back = new SolidBrush(Brand.PillActive);
            // The pill is inset 3 px on each side with a radius of 6, at 96 dpi.
            using var pill = Rounding.Path(Rectangle.Inflate(ClientRectangle, -Dpi.Px(this, 3), -Dpi.Px(this, 3)), Dpi.Px(this, 6));
            g.FillPath(back, pill);
        }
        // A map pin: a circle with a point beneath it.
        var size = Dpi.Px(this, 10);
        // With size 10 in a 32×32 control: x 11 and y 8, so the circle spans 11–21 by 8–18. The
        // two lines run from (12.5,16) and (19.5,16) to the point at (16,24).
        var x = (Width - size) / 2f;
        var y = Height / 2f - size * 0.8f;
        using var pen = new Pen(ink, Dpi.Px(this, 1.6f));
        g.DrawEllipse(pen, x, y, size, size);
        g.DrawLine(pen, x + size * 0.15f, y + size * 0.8f, Width / 2f, y + size * 1.6f);
        g.DrawLine(pen, x + size * 0.85f, y + size * 0.8f, Width / 2f, y + size * 1.6f);
    }
}
