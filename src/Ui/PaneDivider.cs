/*
 * A strip docked at its parent's right edge that resizes a pane by mouse drag. Mouse down records
 * the grab offset and captures the mouse. Each move turns the cursor's position into a distance
 * from the parent's right edge, passes it through the host's clamp and sets the pane width.
 * Release or loss of capture ends the drag and raises Moved once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace eldeDor.Ui
{
    // A draggable strip between the page and the history pane. The host computes the distance from
    // the form's right edge to our left edge, so we send back a *width*, not a pixel to subtract.
    sealed class PaneDivider : Control
    {
        internal const int Thickness = 5;

        readonly Control _pane;
        /// <summary>
        /// Given a proposed pane width, returns the width actually applied.
        /// </summary>
        readonly Func<int, int> _clamp;

        bool _dragging, _hot;
        /// <summary>
        /// Cursor x inside the strip at mouse down, so the strip keeps its offset under the pointer
        /// instead of jumping.
        /// </summary>
        int _grab;

        int Breadth => Dpi.Px(this, Thickness);

        internal PaneDivider(Control pane, Func<int, int> clamp)
        {
            _pane = pane;
            _clamp = clamp;
            Dock = DockStyle.Right;
            Width = Breadth;
            Cursor = Cursors.VSplit;
            TabStop = false;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        internal event Action? Moved;

        protected override void RescaleConstantsForDpi(int deviceDpiOld, int deviceDpiNew)
        {
            base.RescaleConstantsForDpi(deviceDpiOld, deviceDpiNew);
            // Thickness is unscaled, so the width is recomputed whenever the DPI changes.
            Width = Breadth;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _grab = e.X;
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging || Parent is not { } host) return;

            // Where the strip's right edge would sit. For example, with the cursor at 600, a grab
            // of 2 and a width of 5, this is 603; with the display right at 800, the clamp
            // receives 197.
            int xOnHost = host.PointToClient(Cursor.Position).X - _grab + Width;
            int width = _clamp(host.DisplayRectangle.Right - xOnHost);
            // Skipping equal widths avoids a needless relayout while the clamp holds the pane at a
            // limit.
            if (width != _pane.Width) _pane.Width = width;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_dragging) return;
            // Cleared before releasing capture, so the resulting capture-changed callback returns
            // early and Moved fires only once.
            _dragging = false;
            Capture = false;
            Moved?.Invoke();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // Capture lost mid-drag (another window took it) ends the drag as the release does.
            if (!_dragging) return;
            _dragging = false;
            Moved?.Invoke();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hot = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hot = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using var brush = new SolidBrush(_hot || _dragging
                ? Theme.Shade(Theme.Border, .25) : Theme.Border);
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }
}
