namespace eldeDor.Ui;

/// <summary>A short-lived note at the top of the page on entering full screen: how to leave it.</summary>
internal sealed class FullScreenNotice : Control
{
    /// <summary>
    /// The note stays up for 3000 ms, i.e. 3 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };

    internal FullScreenNotice()
    {
        Visible = false;
        // Anchored to the top only, the note keeps its relative horizontal place, so it stays
        // centred when the parent is resized.
        Anchor = AnchorStyles.Top;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        _timer.Tick += (_, _) => Withdraw();
        ApplyLanguage();
    }

    internal void ApplyLanguage()
    {
        Text = App.Locale.T("Press Esc to leave full screen");
        var size = TextRenderer.MeasureText(Text, Brand.Font);
        // The size is measured again for each language: 16 px more width on each side and 8 px
        // more height above and below, at 96 dpi.
        Size = new Size(size.Width + Dpi.Px(this, 32), size.Height + Dpi.Px(this, 16));
        Invalidate();
    }

    /// <summary>Shows the note over the page for a few seconds.</summary>
    internal void Flash()
    {
        // Centred: in a parent 1000 wide, a note 300 wide sits at x 350.
        if (Parent is { } parent) Location = new Point((parent.ClientSize.Width - Width) / 2, Dpi.Px(this, 24));
        Visible = true;
        BringToFront();
        // Stopping first restarts the full 3 seconds when Flash is called again.
        _timer.Stop();
        _timer.Start();
    }

    internal void Withdraw()
    {
        _timer.Stop();
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Clearing to the parent's colour keeps the corners outside the pill matching the page. A
        // radius of Height/2 makes the ends fully round.
        e.Graphics.Clear(Parent?.BackColor ?? Color.White);
        using var path = Rounding.Path(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
        using var back = new SolidBrush(Brand.Surface);
        e.Graphics.FillPath(back, path);
        TextRenderer.DrawText(e.Graphics, Text, Brand.Font, ClientRectangle, Theme.Text,
            App.Locale.Flow(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix, Text));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
