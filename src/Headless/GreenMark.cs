/*
 * Builds and caches a green-tinted copy of the executable's icon for each requested size. A
 * missing icon or a failed build is cached as null too, so each size is tried only once. The cache
 * owns the icons until Dispose.
 */
using System.Drawing.Imaging;

namespace eldeDor.Headless;

/// <summary>The program's mark tinted green, which tells the headless host's window apart; cached per size.</summary>
internal sealed class GreenMark : IDisposable
{
    private readonly Dictionary<int, Icon?> _icons = new();

    internal Icon? IconAt(int size)
    {
        if (_icons.TryGetValue(size, out var icon)) return icon;
        try
        {
            using var mark = Icon.ExtractIcon(Application.ExecutablePath, 0, size);
            if (mark is not null)
            {
                using var source = mark.ToBitmap();
                using var green = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(green))
                using (var tint = new ImageAttributes())
                {
                    // Keeps alpha and brightness, and moves every colour towards green.
                    tint.SetColorMatrix(new ColorMatrix([
                        [0.2f, 0.4f, 0.1f, 0, 0], [0.2f, 0.6f, 0.1f, 0, 0], [0.2f, 0.3f, 0.1f, 0, 0], [0, 0, 0, 1, 0], [0, 0.15f, 0, 0, 1],
                    ]));
                    // Example: white (1,1,1) comes out as red 0.6, green 1.45 clamped to 1, and
                    // blue 0.3, keeping its alpha.
                    g.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, tint);
                }
                icon = Icon.FromHandle(green.GetHicon());
            }
        }
        catch (Exception) { icon = null; }
        // Null is stored too, so a later call for this size returns at once.
        _icons[size] = icon;
        return icon;
    }

    public void Dispose()
    {
        foreach (var icon in _icons.Values) icon?.Dispose();
        _icons.Clear();
    }
}
