using System.Globalization;

using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.Headless;

/// <summary>
/// The master roster, drawn rather than tabled. TableLayoutPanel re-measures and re-lays the whole
/// grid whenever a row is inserted; one owner-drawn surface keeps a single layout and exactly one
/// scrollbar, which is this control's own. One line per instance, every line the same height, so the
/// scroll arithmetic is <c>Row * RowHeight</c> and nothing else. The URL is what the committed source
/// names and the window title may be anything a page likes, so the two are shown apart.
/// </summary>
internal sealed class InstanceList : Control
{
  sealed record Column(string Header, float Weight, Func<Instance, string> Cell, bool Right = false);

  IReadOnlyList<Instance> _rows = [];
  string? _selectedId;
  int _hot = -1;
  int _scroll;
  bool _draggingThumb;
  int _dragFromY;
  int _dragFromScroll;

  public InstanceList()
  {
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable
      | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    TabStop = true;
    AccessibleRole = AccessibleRole.Table;
  }

  /// <summary>Raised when the user names another row, and when the chosen id vanishes from the rows.</summary>
  public event Action? SelectionChanged;

  int HeaderHeight => Dpi.Px(this, 26);
  int RowHeight => Dpi.Px(this, 24);
  int CellPad => Dpi.Px(this, 8);
  int ThumbWidth => Dpi.Px(this, 4);
  int ThumbMin => Dpi.Px(this, 20);

  public void Apply() => Invalidate();

  /// <summary>How many rows the list holds. The empty state is keyed on this, not on the decorated list each caller builds.</summary>
  public int Count => _rows.Count;

  /// <summary>The instance the chosen row names, or null when none is chosen.</summary>
  public Instance? Selected => _selectedId is null ? null : _rows.FirstOrDefault(i => i.Id == _selectedId);

  public void SetRows(IReadOnlyList<Instance> rows)
  {
    _rows = rows;
    // The selection is kept by id, not by index, so it follows its instance through reordering; an
    // id that has gone from the new rows clears the selection.
    var lost = _selectedId is not null && IndexOf(_selectedId) < 0;
    if (lost) _selectedId = null;
    // A hot index past the end of the new rows would paint a hover band on the wrong row or none.
    if (_hot >= _rows.Count) _hot = -1;
    // A shorter list lowers MaxScroll; clamping here keeps the view from scrolling past the last
    // row.
    _scroll = Math.Clamp(_scroll, 0, MaxScroll);
    Invalidate();
    // Raised only after the state is consistent and repaint is queued, so handlers read the new
    // rows.
    if (lost) SelectionChanged?.Invoke();
  }

  public void Select(string? id)
  {
    // An id not in the rows counts as clearing the selection, so Selected never names a missing
    // instance.
    if (id is not null && IndexOf(id) < 0) id = null;
    // Re-selecting the current row raises no event.
    if (id == _selectedId) return;
    _selectedId = id;
    if (id is not null) Reveal(IndexOf(id));
    Invalidate();
    SelectionChanged?.Invoke();
  }

  int IndexOf(string id)
  {
    for (var i = 0; i < _rows.Count; i++) if (_rows[i].Id == id) return i;
    return -1;
  }

  static Column[] Columns() =>
  [
    new(Locale.T("Label"), 1f, i => i.Label),
    new(Locale.T("Address"), 1.7f, i => i.Url),
    new(Locale.T("Title"), 1.4f, i => i.Title),
    new(Locale.T("State"), .75f, i => StateText(i.State)),
    new(Locale.T("Uptime"), .75f, i => Uptime(DateTime.UtcNow - i.OpenedUtc), Right: true),
    new(Locale.T("Last error"), 1.5f, i => OneLine(i.LastError?.Text)),
    new(Locale.T("Memory"), .8f, i => i.JsHeapBytes is { } b ? ConsoleWindow.SizeText(b) : string.Empty, Right: true)
  ];

  public static string StateText(InstanceState state) => state switch
  {
    InstanceState.Loading => Locale.T("Loading"),
    InstanceState.Ready => Locale.T("Ready"),
    InstanceState.Crashed => Locale.T("Crashed"),
    _ => Locale.T("Closed")
  };

  static string Uptime(TimeSpan t)
  {
    // A clock skew can put OpenedUtc ahead of now; negative spans show as zero.
    if (t < TimeSpan.Zero) t = TimeSpan.Zero;
    var c = CultureInfo.InvariantCulture;
    // Under an hour reads m:ss, e.g. 5 min 7 s as "5:07"; from an hour on, hours come from
    // TotalHours so they run past 24, e.g. 26 h 3 min as "26:03:00".
    return t.TotalHours < 1 ? t.Minutes.ToString(c) + ":" + t.Seconds.ToString("00", c)
      : ((int)t.TotalHours).ToString(c) + ":" + t.Minutes.ToString("00", c) + ":" + t.Seconds.ToString("00", c);
  }

  static string OneLine(string? text) => string.IsNullOrEmpty(text) ? string.Empty : text.ReplaceLineEndings(" ");

  int BodyHeight => Math.Max(0, Height - HeaderHeight);
  int ContentHeight => _rows.Count * RowHeight;
  int MaxScroll => Math.Max(0, ContentHeight - BodyHeight);

  /// <summary>The row under the point, or -1 over the header and the gap below the last row.</summary>
  int RowAt(Point p)
  {
    if (p.Y < HeaderHeight) return -1;
    // Content row under the point: e.g. with header 26, rows 24 and scroll 30, y 80 gives
    // (80-26+30)/24 = 3.
    var index = (p.Y - HeaderHeight + _scroll) / RowHeight;
    return index >= 0 && index < _rows.Count ? index : -1;
  }

  /// <summary>
  /// The scrollbar's thumb, or empty when everything fits. The thumb keeps a floor of
  /// <see cref="ThumbMin"/>: a list the overview exists to survey must never become unmeasurable.
  /// </summary>
  Rectangle ThumbBounds()
  {
    if (MaxScroll == 0 || BodyHeight == 0) return Rectangle.Empty;
    // Thumb height is body squared over content, e.g. body 240 and content 960 give 60, never
    // below ThumbMin; long math keeps the product from overflowing.
    var h = Math.Max(ThumbMin, (int)((long)BodyHeight * BodyHeight / Math.Max(1, ContentHeight)));
    h = Math.Min(h, BodyHeight);
    // The thumb's top moves across the track left over by its own height, in proportion to scroll
    // over MaxScroll.
    var top = HeaderHeight + (int)((long)_scroll * (BodyHeight - h) / MaxScroll);
    return new Rectangle(Width - ThumbWidth - Dpi.Px(this, 2), top, ThumbWidth, h);
  }

  void Reveal(int index)
  {
    if (index < 0) return;
    var top = index * RowHeight;
    if (top < _scroll) _scroll = top;
    else if (top + RowHeight > _scroll + BodyHeight) _scroll = top + RowHeight - BodyHeight;
    _scroll = Math.Clamp(_scroll, 0, MaxScroll);
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    var g = e.Graphics;
    using (var bg = new SolidBrush(Theme.Field)) g.FillRectangle(bg, ClientRectangle);

    var cols = Columns();
    var gutter = ThumbWidth + Dpi.Px(this, 4);
    var available = Math.Max(0, Width - gutter);
    var total = cols.Sum(c => c.Weight);
    // Widths are shares of the width left after the scrollbar gutter; truncation can leave a few
    // pixels unused at the right.
    var widths = cols.Select(c => (int)(available * c.Weight / total)).ToArray();
    var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
      | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping;

    var header = Theme.Shade(Theme.Field, .14);
    var headerInk = Theme.Readable(Theme.Passive, header);
    using (var bg = new SolidBrush(header)) g.FillRectangle(bg, 0, 0, Width, HeaderHeight);
    var x = 0;
    for (var i = 0; i < cols.Length; i++)
    {
      DrawCell(g, cols[i].Header, new Rectangle(x, 0, widths[i], HeaderHeight), headerInk, flags | (cols[i].Right ? TextFormatFlags.Right : 0));
      x += widths[i];
    }

    var body = new Rectangle(0, HeaderHeight, Width, BodyHeight);
    if (_rows.Count == 0)
    {
      var empty = Locale.T("No instances are open.");
      TextRenderer.DrawText(g, empty, Font, body, Theme.Readable(Theme.Passive, Theme.Field),
        Locale.Flow(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix, empty));
      return;
    }

    // Rows scrolled partly under the header are clipped to the body.
    g.SetClip(body);
    // Painting starts at the first row that can be visible and stops once a row starts below the
    // control.
    var first = _scroll / RowHeight;
    var hover = Theme.Shade(Theme.Field, .12);
    for (var row = first; row < _rows.Count; row++)
    {
      var y = HeaderHeight + row * RowHeight - _scroll;
      if (y >= Height) break;
      var instance = _rows[row];
      var band = new Rectangle(0, y, Width - gutter, RowHeight);
      Color ink;
      if (instance.Id == _selectedId)
      {
        using var fill = new SolidBrush(Theme.Highlight);
        g.FillRectangle(fill, band);
        ink = Theme.OnHighlight;
      }
      else if (row == _hot)
      {
        using var fill = new SolidBrush(hover);
        g.FillRectangle(fill, band);
        ink = Theme.Readable(Theme.OnField, hover);
      }
      else ink = Theme.OnField;

      x = 0;
      for (var i = 0; i < cols.Length; i++)
      {
        string text;
        // A cell that throws paints blank rather than aborting the whole paint.
        try { text = cols[i].Cell(instance); }
        catch { text = string.Empty; }
        DrawCell(g, text, new Rectangle(x, y, widths[i], RowHeight), ink,
          flags | (cols[i].Right ? TextFormatFlags.Right : 0));
        x += widths[i];
      }
    }
    g.ResetClip();

    // A bare marker when the list does not fit. No arrows, no grip: the thumb is the whole of the scrollbar.
    var thumb = ThumbBounds();
    if (!thumb.IsEmpty) using (var fill = new SolidBrush(Theme.Readable(Theme.Passive, Theme.Field))) g.FillRectangle(fill, thumb);
  }

  void DrawCell(Graphics g, string text, Rectangle cell, Color ink, TextFormatFlags flags)
  {
    var inner = new Rectangle(cell.X + CellPad, cell.Y, Math.Max(0, cell.Width - CellPad * 2), cell.Height);
    TextRenderer.DrawText(g, text, Font, inner, ink, Locale.Flow(flags, text));
  }

  protected override void OnMouseDown(MouseEventArgs e)
  {
    base.OnMouseDown(e);
    Focus();
    if (e.Button != MouseButtons.Left) return;
    var thumb = ThumbBounds();
    // The grip is 4 px wider on each side than the thin thumb so it can be caught with the mouse.
    var grip = thumb.IsEmpty ? Rectangle.Empty : new Rectangle(thumb.X - Dpi.Px(this, 4), thumb.Y, thumb.Width + Dpi.Px(this, 8), thumb.Height);
    if (!thumb.IsEmpty && grip.Contains(e.Location))
    {
      _draggingThumb = true;
      _dragFromY = e.Y;
      _dragFromScroll = _scroll;
      // Capture keeps moves arriving while the pointer leaves the control during the drag.
      Capture = true;
      return;
    }
    var row = RowAt(e.Location);
    if (row >= 0) Select(_rows[row].Id);
  }

  protected override void OnMouseMove(MouseEventArgs e)
  {
    base.OnMouseMove(e);
    if (_draggingThumb)
    {
      var thumb = ThumbBounds();
      var travel = BodyHeight - thumb.Height;
      if (travel > 0)
      {
        // Pointer travel maps onto scroll by MaxScroll over the thumb's free travel, offset from
        // where the drag began, so the thumb tracks the pointer.
        _scroll = Math.Clamp(_dragFromScroll + (int)((long)(e.Y - _dragFromY) * MaxScroll / travel), 0, MaxScroll);
        Invalidate();
      }
      return;
    }
    var hot = RowAt(e.Location);
    if (hot == _hot) return;
    _hot = hot;
    Invalidate();
  }

  protected override void OnMouseUp(MouseEventArgs e)
  {
    base.OnMouseUp(e);
    if (!_draggingThumb) return;
    _draggingThumb = false;
    Capture = false;
  }

  protected override void OnMouseCaptureChanged(EventArgs e)
  {
    base.OnMouseCaptureChanged(e);
    // Capture lost mid-drag (another window took it) ends the drag, as the release would have.
    _draggingThumb = false;
  }

  protected override void OnMouseLeave(EventArgs e)
  {
    base.OnMouseLeave(e);
    if (_hot < 0) return;
    _hot = -1;
    Invalidate();
  }

  protected override void OnMouseWheel(MouseEventArgs e)
  {
    base.OnMouseWheel(e);
    // Each 120-unit wheel notch scrolls three rows; integer division drops partial deltas from
    // fine-grained wheels.
    var next = Math.Clamp(_scroll - e.Delta / 120 * RowHeight * 3, 0, MaxScroll);
    if (next == _scroll) return;
    _scroll = next;
    // After scrolling, the row under a still pointer changes, so the hover is recomputed.
    _hot = RowAt(PointToClient(Cursor.Position));
    Invalidate();
  }

  protected override void OnResize(EventArgs e)
  {
    base.OnResize(e);
    _scroll = Math.Clamp(_scroll, 0, MaxScroll);
  }

  /// <summary>
  /// Without this, arrow and paging keys would move focus instead of reaching OnKeyDown.
  /// </summary>
  protected override bool IsInputKey(Keys keyData) =>
    (keyData & Keys.KeyCode) switch { Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End => true, _ => base.IsInputKey(keyData) };

  protected override void OnKeyDown(KeyEventArgs e)
  {
    base.OnKeyDown(e);
    if (_rows.Count == 0) return;
    var index = _selectedId is null ? -1 : IndexOf(_selectedId);
    // A page is one row less than fits, keeping one row of overlap; at least 1.
    var page = Math.Max(1, BodyHeight / RowHeight - 1);
    var next = e.KeyCode switch
    {
      Keys.Up => index < 0 ? _rows.Count - 1 : index - 1,
      Keys.Down => index + 1,
      Keys.Home => 0,
      Keys.End => _rows.Count - 1,
      Keys.PageUp => index - page,
      Keys.PageDown => index < 0 ? page : index + page,
      _ => int.MinValue
    };
    // int.MinValue marks keys this list does not handle, so they are left unhandled.
    if (next == int.MinValue) return;
    e.Handled = true;
    Select(_rows[Math.Clamp(next, 0, _rows.Count - 1)].Id);
    Invalidate();
  }

  protected override void OnGotFocus(EventArgs e)
  {
    base.OnGotFocus(e);
    Invalidate();
  }
}
