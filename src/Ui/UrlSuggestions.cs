using eldeDor.App;
using eldeDor.Storage;

namespace eldeDor.Ui;

/// <summary>
/// The drop-down under the address box. Recent addresses are listed as you
/// type, completion is added from the first recorded address that continues
/// what has been typed, and the arrow, Enter and Escape keys move between the
/// box and the list.
///
/// Built once per browser window and attached to it for as long as the window
/// lives. The list is parented to the window and raised above every control,
/// so it hangs over the page.
/// </summary>
internal sealed class UrlSuggestions : IDisposable
{
    /// <summary>
    /// Milliseconds of pause in typing before the list is looked up.
    /// </summary>
    private const int DebounceMs = 180;
    /// <summary>
    /// Only the height is capped at eight rows; up to twenty results are listed and the rest
    /// scroll.
    /// </summary>
    private const int MaxRows = 8;
    private const int MaxResults = 20;

    private readonly Form _owner;
    private readonly TextBox _box;
    private readonly ListBox _list;
    private readonly System.Windows.Forms.Timer _debounce;
    /// <summary>
    /// While set, the box's own text changes made here are ignored by OnTextChanged.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Set by a printable key and used up by the next text change. That is how typing is told apart
    /// from paste, drag or a programmatic change.
    /// </summary>
    private bool _keyTyped;
    private bool _typing;
    /// <summary>
    /// What the user typed, without any completion appended.
    /// </summary>
    private string _typed = "";

    // The text the box holds while a completion is shown, and the address that
    // completion stands for — null when there is none.
    private string? _inlineText;
    private string? _inlineUrl;

    /// <summary>Fires with an address the user chose, rather than typed out.</summary>
    internal event Action<string>? Accepted;

    internal UrlSuggestions(Form owner, TextBox box)
    {
        _owner = owner;
        _box = box;
        _list = new ListBox
        {
            Visible = false,
            IntegralHeight = false,
            TabStop = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Theme.Field,
            ForeColor = Theme.OnField,
            Font = box.Font,
        };
        _list.Click += (_, __) => Accept();
        _list.KeyDown += ListKeyDown;
        // Added to the form itself rather than to the box's parent, so it can overlap the page and
        // other controls.
        _owner.Controls.Add(_list);

        _debounce = new System.Windows.Forms.Timer { Interval = DebounceMs };
        _debounce.Tick += (_, __) => { _debounce.Stop(); Refresh(); };

        box.KeyPress += OnKeyPress;
        box.TextChanged += OnTextChanged;
        box.LostFocus += OnLostFocus;
        _owner.Resize += (_, __) => Position();
    }

    internal bool Visible => _list.Visible;

    internal void ApplyTheme()
    {
        _list.BackColor = Theme.Field;
        _list.ForeColor = Theme.OnField;
    }

    /// <summary>
    /// The address to open for the box's text: the full address behind the
    /// completion while the box still holds that completion, otherwise the text
    /// as it stands.
    /// </summary>
    internal string TargetOf(string text) =>
        _inlineText != null && _inlineUrl != null && text == _inlineText
            ? _inlineUrl
            : text;

    private void OnKeyPress(object? sender, KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar))
        {
            _keyTyped = true;
        }
    }

    private void OnTextChanged(object? sender, EventArgs e)
    {
        // Changes made here to insert or remove a completion must not reset the typed text or
        // restart the lookup.
        if (_suppress)
        {
            return;
        }
        // The autocomplete corrects the box through this same event, and must
        // not be mistaken for the user still typing or removing something.
        var removal = _keyTyped;
        // Cleared at once, so a later paste without a key press is not taken for typing.
        _keyTyped = false;

        _typed = _box.Text;
        _inlineText = null;
        _inlineUrl = null;
        // Completion follows only what the user is typing as they type it — never
        // pasted or dragged text, and only with the cursor at the end of the text.
        _typing = removal &&
                  _box.SelectionLength == 0 &&
                  _box.SelectionStart == _typed.Length;
        // Completion is offered right away from history, ahead of the delayed list lookup, so it
        // keeps pace with the keys.
        if (_typing && _typed.Trim().Length > 0)
        {
            Complete(HistoryStore.Current.Suggest(_typed.Trim(), MaxResults));
        }
        // The list does not follow every keystroke — it is looked up once the
        // typing has paused.
        _debounce.Stop();
        _debounce.Start();
    }

    private void OnLostFocus(object? sender, EventArgs e)
    {
        // The page may be taking the focus, or the list itself —
        // either way the address is not being edited any more.
        if (!_list.ContainsFocus)
        {
            Hide();
        }
    }

    /// <summary>
    /// Keys the box hands over while the list is open: the arrows move into the
    /// list, Escape closes it. Everything else stays with the box, so the text
    /// keeps editing exactly as it always has.
    /// </summary>
    internal bool HandleBoxKeyDown(KeyEventArgs e)
    {
        if (!_list.Visible)
        {
            return false;
        }
        switch (e.KeyCode)
        {
            case Keys.Up:
                _list.Focus();
                // Up from the box wraps to the bottom row.
                _list.SelectedIndex = _list.Items.Count - 1;
                return true;
            case Keys.Escape:
                _typing = false;
                _debounce.Stop();
                // Escape also withdraws a shown completion, restoring just what was typed.
                Uncomplete();
                Hide();
                return true;
            case Keys.Down:
                _list.Focus();
                // SelectedIndex is -1 when nothing is selected; clamping starts at the first row.
                _list.SelectedIndex = Math.Clamp(_list.SelectedIndex, 0, _list.Items.Count - 1);
                return true;
        }
        return false;
    }

    private void ListKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Enter:
                e.SuppressKeyPress = true;
                Accept();
                break;
            case Keys.Escape:
                e.SuppressKeyPress = true;
                Hide();
                _box.Focus();
                break;
            // Up from the top row goes back to the box instead of staying in the list.
            case Keys.Up when _list.SelectedIndex == 0:
                e.SuppressKeyPress = true;
                Hide();
                _box.Focus();
                break;
        }
    }

    private void Accept()
    {
        if (_list.SelectedItem is not SuggestionRow row)
        {
            return;
        }
        Hide();
        // Setting the text here must not count as typing and start another lookup.
        _suppress = true;
        _box.Text = row.Url;
        _box.SelectionStart = _box.Text.Length;
        _suppress = false;
        _inlineText = null;
        _inlineUrl = null;
        Accepted?.Invoke(row.Url);
    }

    /// <summary>
    /// Finish the word being typed with the start of the first address that
    /// continues it, highlighted past the point of the cursor so that the next
    /// typed key replaces the suggestion instead of adding to it.
    /// </summary>
    private void Complete(IReadOnlyList<Suggestion> matches)
    {
        // No completion if the user has since moved the cursor, selected text or edited past the
        // typed point.
        if (!_typing || _typed.Length == 0 || !Untouched())
        {
            return;
        }
        foreach (var match in matches)
        {
            var rest = Remainder(_typed, match.Url);
            if (rest is null)
            {
                continue;
            }
            var text = _typed + rest;
            // Skips rewriting when the same completion is already shown, so the caret and
            // selection are not disturbed.
            if (_box.Text != text)
            {
                _suppress = true;
                _box.Text = text;
                _suppress = false;
            }
            // The added part stays selected, so the next key typed replaces it.
            _box.Select(_typed.Length, rest.Length);
            _inlineText = text;
            _inlineUrl = match.Url;
            return;
        }
        Uncomplete();
    }

    private void Uncomplete()
    {
        // Restores only while the box still shows exactly the completion; anything the user edited
        // is left alone.
        if (_inlineText is null || _box.Text != _inlineText)
        {
            return;
        }
        _suppress = true;
        _box.Text = _typed;
        _box.SelectionStart = _typed.Length;
        _suppress = false;
        _inlineText = null;
        _inlineUrl = null;
    }

    private bool Untouched()
    {
        var text = _box.Text;
        if (text == _typed)
        {
            return _box.SelectionStart == text.Length && _box.SelectionLength == 0;
        }
        // Also counts as untouched when the box still shows our completion with just its added
        // tail selected.
        return _inlineText != null && text == _inlineText &&
               _box.SelectionStart == _typed.Length &&
               _box.SelectionLength == text.Length - _typed.Length;
    }

    /// <summary>
    /// The rest of an address beyond what has been typed, or null when no form
    /// of the address continues the typing.
    ///
    /// The address is tried whole, then without its scheme and a single
    /// trailing slash, then without a leading "www.".
    /// </summary>
    internal static string? Remainder(string typed, string url)
    {
        foreach (var longer in Forms(url))
        {
            // Needs to be strictly longer, so an exact match gives null rather than an empty
            // completion.
            if (longer.Length > typed.Length &&
                longer.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
            {
                return longer[typed.Length..];
            }
        }
        return null;
    }

    private static IEnumerable<string> Forms(string url)
    {
        yield return url;
        var bare = url;
        var scheme = bare.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            bare = bare[(scheme + 3)..];
        }
        // Removes the slash only when it is the sole slash and comes last, so a path such as
        // "a.com/x/" keeps its slash.
        if (bare.Length > 0 && bare.IndexOf('/') == bare.Length - 1)
        {
            bare = bare[..^1];
        }
        yield return bare;
        if (bare.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            yield return bare[4..];
        }
    }

    private void Refresh()
    {
        // A lookup still pending when focus or text has moved on must not
        // bring the drop-down back.
        if (!_box.Focused && !_list.Focused)
        {
            // The timer can fire after the user has left the box.
            Hide();
            return;
        }
        var typed = _typed.Trim();
        if (typed.Length == 0)
        {
            Hide();
            return;
        }
        var matches = HistoryStore.Current.Suggest(typed, MaxResults);
        if (matches.Count == 0)
        {
            Uncomplete();
            Hide();
            return;
        }
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var match in matches)
        {
            _list.Items.Add(new SuggestionRow(match.Url, match.Title));
        }
        _list.EndUpdate();
        Position();
        _list.Visible = true;
        _list.BringToFront();
        // Completion is tried again with the fresh results, now that typing has paused.
        Complete(matches);
    }

    /// <summary>Lay the list under the address box, wherever the box now is.</summary>
    private void Position()
    {
        if (_box.Parent is null)
        {
            return;
        }
        // The box may sit inside nested containers, so its location is taken through screen
        // coordinates into the form's.
        var at = _owner.PointToClient(_box.Parent.PointToScreen(_box.Location));
        _list.Left = at.X;
        _list.Top = at.Y + _box.Height;
        _list.Width = _box.Width;
        // At least one row tall even when empty, and at most MaxRows.
        var rows = Math.Clamp(_list.Items.Count, 1, MaxRows);
        // The few extra pixels leave room for the single-line border.
        _list.Height = rows * _list.ItemHeight + Dpi.Px(_list, 4);
    }

    internal void Hide()
    {
        // Already hidden and empty; nothing to clear.
        if (!_list.Visible && _list.Items.Count == 0)
        {
            return;
        }
        _list.Visible = false;
        _list.Items.Clear();
    }

    public void Dispose()
    {
        _box.KeyPress -= OnKeyPress;
        _box.TextChanged -= OnTextChanged;
        _box.LostFocus -= OnLostFocus;
        _debounce.Stop();
        _debounce.Dispose();
        // The list is removed from the form's controls when disposed; the handler on the form's
        // Resize stays attached.
        _list.Dispose();
    }

    /// <summary>One row: the address, with its title where there is one.</summary>
    private sealed record SuggestionRow(string Url, string Title)
    {
        public override string ToString() =>
            string.IsNullOrWhiteSpace(Title) ? Url : Title + "  —  " + Url;
    }
}
