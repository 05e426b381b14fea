using System.Runtime.InteropServices;

using eldeDor.Storage;

namespace eldeDor.Ui;

/// <summary>The stored site icons, decoded once and kept until the store says a site's icon changed.</summary>
internal static class Favicons
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Bitmap?> Decoded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The site's icon, or null for an unknown site or bytes that cannot be decoded (WebP).</summary>
    internal static Bitmap? For(string? site)
    {
        if (string.IsNullOrEmpty(site)) return null;
        lock (Gate)
        {
            if (Decoded.TryGetValue(site, out var known)) return known;
            Bitmap? icon = null;
            if (FaviconStore.Current.Raw(site) is { } raw)
            {
                try
                {
                    using var stream = new MemoryStream(raw.Bytes);
                    using var image = raw.Mime == "image/x-icon" ? new Icon(stream).ToBitmap() : Image.FromStream(stream);
                    icon = new Bitmap(image);
                }
                catch (Exception e) when (e is ArgumentException or ExternalException or OutOfMemoryException) { }
            }
            Decoded[site] = icon;
            return icon;
        }
    }

    /// <summary>Forgets one site's icon; null forgets all.</summary>
    internal static void Forget(string? site)
    {
        lock (Gate)
        {
            if (site is null) Decoded.Clear();
            else Decoded.Remove(site);
        }
    }
}
