namespace eldeDor.Ui;

/// <summary>
/// Turns sizes given at 96 dpi into this screen's pixels. The factor comes from the screen's own
/// graphics, so it is known before a control has a handle.
/// </summary>
internal static class Dpi
{
    private static readonly float Factor = ReadFactor();

    private static float ReadFactor()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX > 0 ? g.DpiX / 96f : 1f;
        }
        catch (Exception)
        {
            return 1f;
        }
    }

    internal static int Px(Control control, int logical) => (int)Math.Round(logical * Factor);
    internal static float Px(Control control, float logical) => logical * Factor;
    internal static Size Px(Control control, Size logical) => new(Px(control, logical.Width), Px(control, logical.Height));

    internal static Padding Px(Control control, Padding logical) =>
        new(Px(control, logical.Left), Px(control, logical.Top), Px(control, logical.Right), Px(control, logical.Bottom));

    /// <summary>Pixels back to 96-dpi units, for sizes that are stored.</summary>
    internal static int ToLogical(Control control, int pixels) => (int)Math.Round(pixels / Factor);

    /// <summary>A font sized in points already follows the screen; one sized in pixels is scaled.</summary>
    internal static Font Scaled(Control control, Font font) =>
        font.Unit == GraphicsUnit.Pixel ? new Font(font.FontFamily, font.Size * Factor, font.Style, GraphicsUnit.Pixel) : font;

    internal static void DrawImage(Graphics g, Image image, Rectangle bounds)
    {
        var mode = g.InterpolationMode;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, bounds);
        g.InterpolationMode = mode;
    }

    /// <summary>A coordinate snapped to the pixel grid, so a stroke of this width centred on it stays sharp.</summary>
    internal static float Centre(float at, float stroke) =>
        (int)Math.Round(stroke) % 2 == 1 ? (float)Math.Floor(at) + 0.5f : (float)Math.Round(at);
}
