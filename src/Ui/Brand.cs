namespace eldeDor.Ui;

/// <summary>The colours and typeface the browser's own chrome is drawn with.</summary>
static class Brand
{
    /// <summary>The muted text colour.</summary>
    internal static Color Ink => Theme.Passive;

    /// <summary>The first installed face of the preferred monospace ones, else the generic monospace.</summary>
    static Font Resolve()
    {
        foreach (var name in new[] { "Consolas", "Cascadia Mono", "Lucida Console" })
        {
            var font = new Font(name, 8.5f, FontStyle.Bold, GraphicsUnit.Point);
            // A font whose face is not installed is given a substitute, so a differing name shows
            // the face is missing and the font is disposed.
            if (string.Equals(font.Name, name, StringComparison.OrdinalIgnoreCase)) return font;
            font.Dispose();
        }

        // Used only when none of the preferred faces is installed.
        return new(FontFamily.GenericMonospace, 8.5f, FontStyle.Bold);
    }

    internal static readonly Color Surface = Color.FromArgb(32, 32, 32); // calm dark, never pure black

    /// <summary>The pill at rest, one step above the bar so it reads as a raised button on the same strip rather than a hole punched in it.</summary>
    internal static readonly Color PillIdle = Color.FromArgb(43, 43, 43);

    /// <summary>The pill under the cursor, lifted again on top of the resting colour.</summary>
    internal static readonly Color PillHover = Color.FromArgb(52, 52, 52);

    /// <summary>The pill whose folder is open.</summary>
    internal static readonly Color PillActive = Color.FromArgb(64, 64, 64);

    /// <summary>
    /// Declared after Resolve but still created once, when the class is first used.
    /// </summary>
    internal static readonly Font Font = Resolve();
}
