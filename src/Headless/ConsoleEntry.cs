namespace eldeDor.Headless;

/// <summary>One console message of a page, numbered in the order it came.</summary>
internal sealed class ConsoleEntry
{
    internal ConsoleEntry(long seq, DateTime atUtc, string level, string text, string source, int line)
    {
        Seq = seq;
        AtUtc = atUtc;
        Level = level;
        Text = text;
        Source = source;
        Line = line;
    }

    internal long Seq { get; }
    internal DateTime AtUtc { get; }
    internal string Level { get; }
    internal string Text { get; }
    internal string Source { get; }
    internal int Line { get; }
}

/// <summary>What a script gave back: its value as JSON, or null for no value at all.</summary>
internal sealed class EvalOutcome
{
    internal EvalOutcome(string? valueJson) => ValueJson = valueJson;

    internal string? ValueJson { get; }
}
