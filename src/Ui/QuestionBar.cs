namespace eldeDor.Ui;

/// <summary>
/// A bar across the top of the page that asks one question and offers a row of answers. It is
/// hidden until asked; its texts are read again when the language changes.
/// </summary>
internal class QuestionBar : Control
{
    private readonly Func<string> _heading;
    private readonly List<(Button Button, Func<string> Label)> _answers = [];
    private Func<string>? _question;

    protected QuestionBar(Func<string> heading)
    {
        _heading = heading;
        Dock = DockStyle.Top;
        Height = Dpi.Px(this, 40);
        Visible = false;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        ApplyTheme();
    }

    protected void AddAnswer(Func<string> label, int logicalWidth, Action onClick)
    {
        var button = new Button
        {
            Text = label(), Width = Dpi.Px(this, logicalWidth), Height = Dpi.Px(this, 28), Dock = DockStyle.Right,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        };
        button.Click += (_, _) => onClick();
        _answers.Add((button, label));
        Controls.Add(button);
        ApplyTheme();
    }

    /// <summary>Shows the bar with this question; the text is read again on a language change.</summary>
    protected void ShowQuestion(Func<string> text)
    {
        _question = text;
        AccessibleName = _heading();
        Visible = true;
        Invalidate();
    }

    internal void ApplyTheme()
    {
        BackColor = Theme.Field;
        ForeColor = Theme.Text;
        foreach (var (button, _) in _answers)
        {
            button.BackColor = Theme.Field;
            button.ForeColor = Theme.Text;
            button.FlatAppearance.BorderColor = Theme.Highlight;
        }
        Invalidate();
    }

    internal void ApplyLanguage()
    {
        AccessibleName = _heading();
        foreach (var (button, label) in _answers) button.Text = label();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        var right = _answers.Count == 0 ? Width : _answers.Min(a => a.Button.Left);
        var bounds = new Rectangle(Dpi.Px(this, 12), 0, Math.Max(0, right - Dpi.Px(this, 24)), Height);
        TextRenderer.DrawText(e.Graphics, _question?.Invoke() ?? _heading(), Font, bounds, ForeColor,
            App.Locale.Flow(TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix, null));
    }
}
