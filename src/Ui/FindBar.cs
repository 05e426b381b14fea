namespace eldeDor.Ui;

/// <summary>Find in page: a term box with previous and next. Enter searches on, Shift+Enter back, Esc closes.</summary>
internal sealed class FindBar : Control
{
    private readonly TextBox _term = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly Button _previous = new() { Text = "▲", FlatStyle = FlatStyle.Flat };
    private readonly Button _next = new() { Text = "▼", FlatStyle = FlatStyle.Flat };
    private readonly Button _close = new() { Text = "✕", FlatStyle = FlatStyle.Flat };

    internal FindBar()
    {
        Dock = DockStyle.Top;
        Height = Dpi.Px(this, 36);
        Visible = false;
        Padding = Dpi.Px(this, new Padding(8, 5, 8, 5));
        foreach (var button in new[] { _close, _next, _previous })
        {
            button.Dock = DockStyle.Right;
            button.Width = Dpi.Px(this, 32);
            Controls.Add(button);
        }
        _term.Dock = DockStyle.Left;
        _term.Width = Dpi.Px(this, 260);
        Controls.Add(_term);

        // Every edit searches forward, including an edit that leaves the box empty. Open and
        // FindAgain skip an empty term.
        _term.TextChanged += (_, _) => Search?.Invoke(_term.Text, true);
        _term.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the single-line TextBox from beeping on Enter and Esc.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FindAgain(!e.Shift); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        };
        _previous.Click += (_, _) => FindAgain(false);
        _next.Click += (_, _) => FindAgain(true);
        _close.Click += (_, _) => Close();
        ApplyTheme();
        ApplyLanguage();
    }

    /// <summary>The term and the direction: true searches forward.</summary>
    internal event Action<string, bool>? Search;
    internal event Action? Closed;

    internal void Open()
    {
        Visible = true;
        _term.Focus();
        // The term is kept between openings. Selecting it lets new typing replace it.
        _term.SelectAll();
        // Reopening with a term searches it again right away.
        if (_term.Text.Length > 0) Search?.Invoke(_term.Text, true);
    }

    internal void FindAgain(bool forward)
    {
        // On a hidden bar, previous or next first opens it. Open always searches forward.
        if (!Visible) { Open(); return; }
        if (_term.Text.Length > 0) Search?.Invoke(_term.Text, forward);
    }

    private void Close()
    {
        Visible = false;
        // Closed is raised after hiding, so handlers see the bar as closed.
        Closed?.Invoke();
    }

    internal void ApplyTheme()
    {
        BackColor = Theme.Field;
        _term.BackColor = Theme.Field;
        _term.ForeColor = Theme.OnField;
        foreach (var button in new[] { _previous, _next, _close })
        {
            button.ForeColor = Theme.Text;
            button.BackColor = Theme.Field;
            button.FlatAppearance.BorderColor = Theme.Border;
        }
    }

    internal void ApplyLanguage()
    {
        // Both are read again whenever the language changes.
        _term.PlaceholderText = App.Locale.T("Find in page");
        _term.AccessibleName = App.Locale.T("Find in page");
        _previous.AccessibleName = App.Locale.T("Previous match (Shift+F3)");
        _next.AccessibleName = App.Locale.T("Next match (F3)");
        _close.AccessibleName = App.Locale.T("Close find (Esc)");
    }
}
