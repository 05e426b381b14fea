using eldeDor.App;

namespace eldeDor.Ui;

/// <summary>
/// One colour of the palette the user picks the interface colours from in
/// Settings (text, highlight, passive, field and border).
/// </summary>
internal readonly record struct Swatch(string Key, string Label, Color Color);

internal static class Theme
{
    /// <summary>The palette the user picks from.</summary>
    internal static readonly Swatch[] Palette =
    [
        new("black",    "Black",       Color.FromArgb(0, 0, 0)),
        new("gunmetal", "Gunmetal",    Color.FromArgb(40, 40, 40)),
        new("charcoal", "Charcoal",    Color.FromArgb(64, 64, 64)),
        new("grey",     "Grey",        Color.FromArgb(128, 128, 128)),
        new("silver",   "Silver",      Color.FromArgb(192, 192, 192)),
        new("white",    "White",       Color.FromArgb(255, 255, 255)),
        new("red",      "Red",         Color.FromArgb(224, 82, 82)),
        new("orange",   "Orange",      Color.FromArgb(224, 138, 48)),
        new("yellow",   "Yellow",      Color.FromArgb(216, 200, 64)),
        new("green",    "Green",       Color.FromArgb(82, 196, 110)),
        new("cyan",     "Cyan",        Color.FromArgb(192, 255, 255)),
        new("blue",     "Blue",        Color.FromArgb(90, 155, 234)),
        new("magenta",  "Magenta",     Color.FromArgb(192, 0, 192)),
        new("pink",     "Light Pink",  Color.FromArgb(255, 182, 193)),
        new("lavender", "Lavender",    Color.FromArgb(201, 169, 233)),
    ];

    /// <summary>
    /// A swatch's name as the user reads it, so it goes through the locale like the
    /// rest of the interface. A key the locale has no entry for keeps its palette
    /// label.
    /// </summary>
    internal static string Name(Swatch swatch) => swatch.Key switch
    {
        "black" => Locale.T("Black"),
        "gunmetal" => Locale.T("Gunmetal"),
        "charcoal" => Locale.T("Charcoal"),
        "grey" => Locale.T("Grey"),
        "silver" => Locale.T("Silver"),
        "white" => Locale.T("White"),
        "red" => Locale.T("Red"),
        "orange" => Locale.T("Orange"),
        "yellow" => Locale.T("Yellow"),
        "green" => Locale.T("Green"),
        "cyan" => Locale.T("Cyan"),
        "blue" => Locale.T("Blue"),
        "magenta" => Locale.T("Magenta"),
        "pink" => Locale.T("Light Pink"),
        "lavender" => Locale.T("Lavender"),
        _ => swatch.Label,
    };

    internal static Color Text { get; private set; }
    internal static Color Highlight { get; private set; }
    internal static Color Passive { get; private set; }
    internal static Color Field { get; private set; }
    internal static Color Border { get; private set; }
    internal static Color OnField { get; private set; }
    internal static Color OnHighlight { get; private set; }

    internal const string DefaultText = "cyan";
    internal const string DefaultHighlight = "magenta";
    internal const string DefaultPassive = "grey";
    internal const string DefaultField = "charcoal";
    internal const string DefaultBorder = "gunmetal";

    private const double DeepenAmount = 0.5;
    private const int DeepenFloorStep = 16;
    private const int DeepenMinBand = 12;

    /// <summary>Fired after a change is saved, so open surfaces can repaint.</summary>
    internal static event Action? Changed;

    /// <summary>
    /// Runs on first use of any member, so the colours are filled from saved settings before
    /// anything reads them; that needs the vault to be loaded by then.
    /// </summary>
    static Theme() => Load();

    /// <summary>Re-read the saved colours after a change.</summary>
    internal static void Reload()
    {
        Load();
        // Raised only after every colour is reassigned, so a handler never sees a mix of old and
        // new values.
        Changed?.Invoke();
    }

    private static void Load()
    {
        var settings = Storage.Vault.Current.Settings;
        Text = Resolve(settings.TextColor, DefaultText);
        Highlight = Resolve(settings.HighlightColor, DefaultHighlight);
        Passive = Resolve(settings.PassiveColor, DefaultPassive);
        Field = Resolve(settings.FieldColor, DefaultField);
        // An unknown or missing saved key falls back to that role's default, not to white.
        Border = Resolve(settings.BorderColor, DefaultBorder);
        // Letters on the accent are light or dark by whichever contrasts, and the
        // typed text on the field is the text colour itself whenever it reads
        // against the field.
        OnHighlight = Contrast(Highlight);
        // Computed after Text and Field are both resolved. With the defaults, cyan on charcoal
        // keeps cyan.
        OnField = Readable(Text, Field);
    }

    /// <summary>The Color for a saved key, falling back when it names nothing.</summary>
    internal static Color Resolve(string? key, string fallback)
    {
        foreach (var swatch in Palette)
        {
            // Saved keys match regardless of case, and a null key matches nothing, so it falls
            // through to the fallback.
            if (string.Equals(swatch.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return swatch.Color;
            }
        }
        foreach (var swatch in Palette)
        {
            // The fallback is compared exactly, since it is always one of the Default constants.
            if (swatch.Key == fallback)
            {
                return swatch.Color;
            }
        }
        // Reached only if the fallback names no palette entry.
        return Color.White;
    }

    internal static bool IsKnown(string? key)
    {
        foreach (var swatch in Palette)
        {
            if (string.Equals(swatch.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Shading
    // ------------------------------------------------------------------

    /// <summary>Move a colour part of the way toward white.</summary>
    internal static Color Lift(Color c, double amount)
    {
        // Each channel moves the fraction t of its distance to 255; 100 lifted by 0.2 gives 100 +
        // 155 × 0.2 = 131.
        int Mix(int v, double t) => (int)Math.Round(v + (255 - v) * t);
        // Alpha is kept as it is; only the colour channels move.
        return Color.FromArgb(c.A, Mix(c.R, amount), Mix(c.G, amount), Mix(c.B, amount));
    }

    /// <summary>
    /// Move a colour away from its own brightness: a pale one is shaded down,
    /// because lifting it only ever reaches pure white, and a dark one is lifted.
    /// </summary>
    internal static Color Shade(Color c, double amount) =>
        Luminance(c) > 0.5
            ? Color.FromArgb(c.A,
                (int)Math.Round(c.R * (1 - amount)),
                (int)Math.Round(c.G * (1 - amount)),
                (int)Math.Round(c.B * (1 - amount)))
            : Lift(c, amount);

    /// <summary>
    /// A deeper shade of a colour. A pale colour is shaded down; a dark one is
    /// halved, and where halving would change it too little, every channel is
    /// stepped up by a fixed amount instead.
    /// </summary>
    internal static Color Deepen(Color c)
    {
        int Down(int v) => (int)Math.Round(v * DeepenAmount);
        int Up(int v) => Math.Min(255, v + DeepenFloorStep);
        // A pale colour takes the fixed 16% shade-down instead of halving.
        if (Luminance(c) > 0.5)
        {
            return Shade(c, 0.16);
        }
        // Halving: grey 128 becomes 64, a band of 64, so the darker colour is used.
        var darker = Color.FromArgb(c.A, Down(c.R), Down(c.G), Down(c.B));
        // The band is the largest per-channel change the halving made.
        var band = Math.Max(Math.Max(Math.Abs(c.R - darker.R),
            Math.Abs(c.G - darker.G)), Math.Abs(c.B - darker.B));
        // Near black the halving barely moves anything. A channel of 20 halves to 10, a band of
        // 10, so it is stepped up to 36 instead. Black steps up to 16, and channels stop at 255.
        return band >= DeepenMinBand
            ? darker
            : Color.FromArgb(c.A, Up(c.R), Up(c.G), Up(c.B));
    }

    // ------------------------------------------------------------------
    // Readability — the user's colours must still be legible.
    // ------------------------------------------------------------------

    /// <summary>
    /// The ink, unless it would fade against its surface — then black or white,
    /// whichever contrasts with that surface.
    /// </summary>
    internal static Color Readable(Color ink, Color on) =>
        Reads(ink, on) ? ink : Contrast(on);

    /// <summary>Whether the ink reaches a contrast ratio of 3:1 against its surface.</summary>
    internal static bool Reads(Color ink, Color on) => Ratio(ink, on) >= 3.0;

    /// <summary>
    /// The ink, lifted toward white a few steps at a time until it reads against
    /// its surface; black or white when no lift is enough.
    /// </summary>
    internal static Color Lit(Color ink, Color on)
    {
        // At most five lifts of 20% each. Each lift leaves 80% of the gap to white, so after five
        // about 33% of it is still open.
        for (var step = 0; step < 5 && !Reads(ink, on); step++)
        {
            ink = Lift(ink, 0.2);
        }
        // Checked again because the loop can stop on its count while the ink still fails.
        return Reads(ink, on) ? ink : Contrast(on);
    }

    private static double Ratio(Color a, Color b)
    {
        var la = Luminance(a);
        var lb = Luminance(b);
        // The 0.05 added to both sides keeps the ratio finite against black: black on white gives
        // 1.05 / 0.05 = 21.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    private static double Luminance(Color c)
    {
        // Undoes the sRGB gamma so the channels can be weighted as linear light.
        static double Linear(int v)
        {
            var s = v / 255.0;
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }
        // Green weighs most and blue least, so a blue and a green of equal channel values differ
        // widely in luminance.
        return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
    }

    internal static Color Contrast(Color on)
    {
        // This is a quick perceived-brightness weighting on the 0–255 scale, separate from
        // Luminance. Cyan gives about 236, so black ink; magenta gives about 79, so white ink.
        var luminance = 0.299 * on.R + 0.587 * on.G + 0.114 * on.B;
        return luminance > 150 ? Color.Black : Color.White;
    }

    /// <summary>Hex form for an HTML or CSS colour.</summary>
    internal static string Hex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";
}
