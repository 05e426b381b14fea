namespace eldeDor.App;

/// <summary>Trace lines for finding out what the program did, from any thread.</summary>
internal static class Diagnostics
{
    /// <summary>Set ELDEDOR_NO_FAVICONS=1 to stop favicon fetches while looking for what destabilises a run.</summary>
    internal static bool FaviconsDisabled { get; } = Environment.GetEnvironmentVariable("ELDEDOR_NO_FAVICONS") == "1";

    /// <summary>Writes one trace line. Never throws: tracing must not change what it traces.</summary>
    internal static void Step(string what)
    {
        try
        {
            System.Diagnostics.Trace.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {what}");
        }
        catch
        {
        }
    }
}
