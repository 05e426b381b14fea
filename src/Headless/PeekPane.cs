using eldeDor.App;
using eldeDor.Ui;

namespace eldeDor.Headless;

/// <summary>
/// A live PNG of the chosen instance, scaled to fit. One frame is held at a time; the previous frame
/// is released as its successor arrives.
/// </summary>
internal sealed class PeekPane : Control
{
  Instance? _subject;
  Bitmap? _frame;
  string? _frameOf;

  public PeekPane()
  {
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
      | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    AccessibleRole = AccessibleRole.Graphic;
  }

  /// <summary>The little inset between the frame and the pane's edge.</summary>
  int Inset => Dpi.Px(this, 8);

  public void ShowFor(Instance? subject)
  {
    _subject = subject;
    // A frame belonging to another instance is dropped at once so it never shows under the new
    // subject.
    if (subject?.Id != _frameOf) DropFrame();
    Invalidate();
  }

  public void SetFrame(Bitmap frame, string id)
  {
    // Frames arrive for whatever was asked earlier; one for an instance no longer shown, or after
    // disposal, is disposed here since this pane owns it.
    if (IsDisposed || id != _subject?.Id)
    {
      frame.Dispose();
      return;
    }
    var old = _frame;
    _frame = frame;
    _frameOf = id;
    // The old frame is disposed only after the new one is in place, so paint never sees a disposed
    // bitmap.
    old?.Dispose();
    Invalidate();
  }

  void DropFrame()
  {
    _frame?.Dispose();
    _frame = null;
    _frameOf = null;
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    var g = e.Graphics;
    var canvas = Brand.PillIdle;
    using (var bg = new SolidBrush(canvas)) g.FillRectangle(bg, ClientRectangle);

    var why = _subject is null ? Locale.T("Nothing selected")
      : _subject.State == InstanceState.Crashed ? Locale.T("Crashed")
      : _frame is null ? Locale.T("No frame yet") : null;
    // A crashed instance shows its state instead of its last frame.
    if (why is not null || _frame is null)
    {
      TextRenderer.DrawText(g, why ?? string.Empty, Font, ClientRectangle, Theme.Readable(Theme.Passive, canvas),
        Locale.Flow(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix, why ?? string.Empty));
      return;
    }

    // Fit the whole frame, never stretch it: the overview takes an instance whatever size the page is.
    var area = Rectangle.Inflate(ClientRectangle, -Inset, -Inset);
    if (area.Width <= 0 || area.Height <= 0 || _frame.Width <= 0 || _frame.Height <= 0) return;
    // One ratio for both sides keeps the aspect: e.g. a 1600x900 frame in a 400x400 area scales by
    // 0.25 to 400x225, centred vertically.
    var ratio = Math.Min(area.Width / (double)_frame.Width, area.Height / (double)_frame.Height);
    var w = Math.Max(1, (int)Math.Round(_frame.Width * ratio));
    var h = Math.Max(1, (int)Math.Round(_frame.Height * ratio));
    var target = new Rectangle(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
    g.DrawImage(_frame, target);
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing) DropFrame();
    base.Dispose(disposing);
  }
}
