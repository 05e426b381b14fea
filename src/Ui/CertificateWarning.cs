/*
 * Shows a dark full-size panel, hidden until its owner makes it visible, that warns about an
 * invalid certificate and offers Cancel and Proceed, which raise Cancelled and Proceeded. Ask must
 * be called first: it stores the host and builds the message, and until then the text is empty and
 * OnPaint draws no rule. LayOut measures the wrapped message and places it and both buttons as one
 * block. It reruns on resize, font change, DPI change and rewording.
 */
using eldeDor.App;
using eldeDor.Browser;

namespace eldeDor.Ui;

// Shown in place of the page when a site's certificate is not valid; names the host and asks
// whether to cancel or proceed.
internal sealed class CertificateWarning : Control
{
    private static readonly Color ColBack = Color.FromArgb(24, 24, 24);
    private static readonly Color ColText = Color.FromArgb(232, 232, 232);
    private static readonly Color ColWarn = Color.FromArgb(255, 157, 157);
    private static readonly Color ColGreen = Color.FromArgb(46, 160, 67), ColGreenHot = Color.FromArgb(60, 184, 84);
    private static readonly Color ColRed = Color.FromArgb(200, 48, 48), ColRedHot = Color.FromArgb(222, 70, 70);

    private readonly Label _message = new();
    private readonly Button _cancel, _proceed;
    private string? _host;

    // Layout metrics at 100 percent, scaled to the control's DPI.
    private int TextWidth => Dpi.Px(this, 560);
    private int MinTextWidth => Dpi.Px(this, 200);
    private int SideMargin => Dpi.Px(this, 24);
    private int MinTop => Dpi.Px(this, 24);
    private Size ButtonSize => Dpi.Px(this, new Size(112, 34));
    private int ButtonGap => Dpi.Px(this, 12);
    private int Gap => Dpi.Px(this, 22);
    private int RuleOffset => Dpi.Px(this, 18);
    private int RuleWidth => Dpi.Px(this, 4);

    protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
    {
        // The buttons took their size from ButtonSize once at construction, so a DPI change must
        // resize them before LayOut places them with the new metrics.
        base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
        _cancel.Size = ButtonSize;
        _proceed.Size = ButtonSize;
        LayOut();
    }

    internal event Action? Cancelled, Proceeded;

    internal CertificateWarning()
    {
        Dock = DockStyle.Fill;
        BackColor = ColBack;
        Visible = false;
        // Painting only in WM_PAINT with double buffering keeps the warning rule from flickering
        // while the panel is resized.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

        _message.AutoSize = false;
        _message.ForeColor = ColText;
        _message.BackColor = ColBack;
        _message.Font = Dpi.Scaled(_message, new Font("Segoe UI", 11.5f, GraphicsUnit.Point));
        _message.TextAlign = ContentAlignment.TopLeft;
        _message.AccessibleName = "Certificate warning".T();

        _cancel = MakeButton("Cancel".T(), ColGreen, ColGreenHot, () => Cancelled?.Invoke());
        _proceed = MakeButton("Proceed".T(), ColRed, ColRedHot, () => Proceeded?.Invoke());
        Controls.Add(_message);
        Controls.Add(_cancel);
        Controls.Add(_proceed);

        Resize += (_, _) => LayOut();
        // A new font changes the measured text height, which moves the buttons, so the layout is
        // redone.
        _message.FontChanged += (_, _) => LayOut();
    }

    internal void Ask(string host)
    {
        _host = host;
        Word();
    }

    private void Word()
    {
        // The whole sentence is translated first and the host substituted afterwards. Word relies
        // on _host already being set by Ask.
        _message.Text = "Warning: The certificate for {host} is not valid. eldeDor cannot verify {host} is who it claims to be. Proceeding will expose everything you send and receive to anyone between you and {host}, including passwords.".T(
            ("host", _host!));
        LayOut();
    }

    internal void ApplyLanguage()
    {
        _message.AccessibleName = "Certificate warning".T();
        _cancel.Text = "Cancel".T();
        _proceed.Text = "Proceed".T();
        if (_host is not null) Word();    // the sentence, not just its framing, is translated
    }

    internal void FocusCancel() => _cancel.Focus();

    private Button MakeButton(string text, Color back, Color hot, Action onClick)
    {
        var button = new Button { Text = text };
        button.FlatStyle = FlatStyle.Flat;
        button.ForeColor = Color.White;
        button.BackColor = back;
        button.Size = ButtonSize;
        button.Cursor = Cursors.Hand;
        button.Font = Dpi.Scaled(button, new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Point));
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = hot;
        button.FlatAppearance.MouseDownBackColor = hot;
        button.Click += (_, _) => onClick();
        return button;
    }

    private void LayOut()
    {
        // Text width is the client width less both margins, capped at 560 and floored at 200 (at
        // 100 percent). A 500 px client gives min(560, 452) = 452. A 200 px client gives 200,
        // which is wider than the space between the margins.
        var width = Math.Max(MinTextWidth, Math.Min(TextWidth, ClientSize.Width - SideMargin * 2));
        const TextFormatFlags flags = TextFormatFlags.WordBreak;
        var size = TextRenderer.MeasureText(_message.Text, _message.Font, new Size(width, int.MaxValue), flags);
        var blockHeight = size.Height + Gap + ButtonSize.Height;
        var left = (ClientSize.Width - width) / 2;
        // Centred on two fifths of the height — above the middle, over the page.
        var top = Math.Max(MinTop, (ClientSize.Height - blockHeight) * 2 / 5);
        _message.Bounds = new Rectangle(left, top, width, size.Height);
        var buttonsTop = top + size.Height + Gap;
        _cancel.Location = new Point(left, buttonsTop);
        // Cancel sits flush with the message's left edge and Proceed follows it after ButtonGap,
        // so both share one row under the text.
        _proceed.Location = new Point(left + ButtonSize.Width + ButtonGap, buttonsTop);
        Invalidate();
    }

    // A warning-coloured rule beside the message and its buttons.
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (string.IsNullOrEmpty(_message.Text)) return;
        using var brush = new SolidBrush(ColWarn);
        // The rule runs from the message's top to the bottom of the Proceed button, RuleOffset to
        // the left of the text.
        e.Graphics.FillRectangle(brush, _message.Left - RuleOffset, _message.Top,
            RuleWidth, _proceed.Bottom - _message.Top);
    }
}
