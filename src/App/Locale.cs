using System.Text.RegularExpressions;

namespace eldeDor.App;

/// <summary>One language the program can show itself in.</summary>
internal sealed record Language(string Name, string Code, bool RightToLeft);

/// <summary>
/// The program's own texts. The English text is the key; <c>{name}</c> placeholders are filled
/// from the named values. Each other language's texts are an embedded table beside this file
/// (<c>de.json</c>), English text to translation; a text the table lacks stays English.
/// </summary>
internal static class Locale
{
    internal static IReadOnlyList<Language> Languages { get; } = [new("English", "en", false), new("German", "de", false)];

    internal static Language Current { get; private set; } = Languages[0];

    /// <summary>The current language's table; empty for English.</summary>
    private static IReadOnlyDictionary<string, string> _texts = new Dictionary<string, string>();

    internal static bool RightToLeft => Current.RightToLeft;

    /// <summary>Raised after the language changes, on whichever thread changed it.</summary>
    internal static event Action? Changed;

    /// <summary>Selects a language by its listed name; an unknown name selects English.</summary>
    internal static void Use(string name)
    {
        Current = Languages.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];
        _texts = Table(Current);
        Changed?.Invoke();
    }

    /// <summary>The language's name as written in that language.</summary>
    internal static string ListedName(string name) =>
        Languages.FirstOrDefault(l => l.Name == name) is { } language && Table(language).TryGetValue(name, out var own) ? own : name;

    /// <summary>A language's texts from its embedded table, keyed by the English; English has none.</summary>
    private static Dictionary<string, string> Table(Language language)
    {
        using var stream = typeof(Locale).Assembly.GetManifestResourceStream("eldeDor.App." + language.Code + ".json");
        return stream is null ? [] : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }

    internal static string T(string text, params (string Name, object Value)[] args) =>
        Fill(_texts.TryGetValue(text, out var translated) ? translated : text, args);

    private static string Fill(string text, (string Name, object Value)[] args) =>
        args.Length == 0 ? text : Regex.Replace(text, @"\{(\w+)\}", m =>
        {
            foreach (var (key, value) in args)
                if (key == m.Groups[1].Value)
                    return Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? "";
            return m.Value;
        });

    /// <summary>A text with a count in it: fills <c>{count}</c> as well as the named values.</summary>
    internal static string N(string text, long count, params (string Name, object Value)[] args) =>
        T(text, [("count", count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)), .. args]);

    /// <summary>Adds the right-to-left flags when the current language reads that way.</summary>
    internal static TextFormatFlags Flow(TextFormatFlags flags, string? text) =>
        RightToLeft ? flags | TextFormatFlags.RightToLeft : flags;

    internal static MessageBoxOptions BoxOptions =>
        RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0;
}

/// <summary>The <c>"text".T(...)</c> form of <see cref="Locale.T"/>.</summary>
internal static class LocaleText
{
    internal static string T(this string text, params (string Name, object Value)[] args) => Locale.T(text, args);
}
