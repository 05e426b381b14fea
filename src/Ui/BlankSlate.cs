/*
 * A hidden, non-focusable control that fills its parent and paints a near-black background. When a
 * greyed, faint copy of the executable's icon is available, it draws that copy centred on the
 * background. The copy is built once per process into Mark. It is scaled only by whole-number
 * factors, so its pixels stay sharp blocks. If the icon cannot be read or converted, only the
 * background is painted.
 */
using eldeDor.App;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace eldeDor.Ui
{
    internal sealed class BlankSlate : Control
    {
        private static readonly Color Back = Color.FromArgb(20, 20, 20);
        private static readonly Bitmap? Mark = BuildMark();

        /// <summary>
        /// Share of the shorter client side that the scaled mark may occupy.
        /// </summary>
        private const double Fraction = 0.975;
        /// <summary>
        /// Scale applied to the icon's grey brightness; Blend below is the factor applied to its
        /// alpha.
        /// </summary>
        private const float Darken = 0.14f;
        private const float Blend = 0.15f;

        internal BlankSlate()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            // Turning off Selectable, together with TabStop = false, keeps focus and tabbing from
            // ever landing on this control.
            SetStyle(ControlStyles.Selectable, false);
            Dock = DockStyle.Fill;
            BackColor = Back;
            Visible = false;
            TabStop = false;
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = App.Locale.T("Blank page");
        }

        /// <summary>
        /// Call after a language change; the constructor sets the accessible name only once.
        /// </summary>
        internal void ApplyLanguage() => AccessibleName = App.Locale.T("Blank page");

        private static Bitmap? BuildMark()
        {
            // Any failure while reading or converting the icon yields null, so the static
            // initializer never throws and painting falls back to the plain background.
            try
            {
                using Icon? icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon is null) return null;

                using Bitmap source = icon.ToBitmap();
                Bitmap drained = new(source.Width, source.Height, PixelFormat.Format32bppArgb);
                using Graphics g = Graphics.FromImage(drained);
                using ImageAttributes attributes = new();
                // SourceCopy writes the matrix result, alpha included, straight into the
                // transparent bitmap instead of blending it over the empty pixels.
                g.CompositingMode = CompositingMode.SourceCopy;
                attributes.SetColorMatrix(Drained(Darken, Blend));
                g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height),
                    0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                return drained;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rows are input channels and columns are output channels, so each of R, G and B becomes
        /// (0.299R + 0.587G + 0.114B) × scale and alpha becomes alpha × alpha argument; an opaque
        /// white pixel ends as grey ≈36 of 255 with alpha ≈38.
        /// </summary>
        private static ColorMatrix Drained(float scale, float alpha)
        {
            return new ColorMatrix(
            [
                [0.299f * scale, 0.299f * scale, 0.299f * scale, 0, 0],
                [0.587f * scale, 0.587f * scale, 0.587f * scale, 0, 0],
                [0.114f * scale, 0.114f * scale, 0.114f * scale, 0, 0],
                [0, 0, 0, alpha, 0],
                [0, 0, 0, 0, 1]
            ]);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Back);
            if (Mark is null) return;

            // Example: an 800×600 client and a 32 px wide Mark give room 585, factor 18 and side
            // 576, drawn at (112, 12).
            int room = (int)(Math.Min(ClientSize.Width, ClientSize.Height) * Fraction);
            int factor = room / Mark.Width;
            // When the client area is smaller than the icon, only the background is drawn.
            if (factor < 1) return;

            int side = Mark.Width * factor;
            // Nearest-neighbour sampling with half-pixel offset keeps each source pixel a crisp
            // square with no shifted edge row.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(Mark, (ClientSize.Width - side) / 2, (ClientSize.Height - side) / 2, side, side);
            base.OnPaint(e);
        }
    }
}
