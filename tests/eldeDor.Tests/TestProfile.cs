using System.Runtime.CompilerServices;
using eldeDor.App;
using eldeDor.Storage;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eldeDor.Tests;

/// <summary>
/// Points the profile at a fresh temporary folder before any store or AppInfo member is touched,
/// and leaves there a vault in the older format, as an earlier build would have.
/// </summary>
internal static class TestProfile
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "eldeDor-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("ELDEDOR_PASSWORDMAP_API", PasswordMapServer.Api);
        ProtectedJsonFile.Save(AppInfo.VaultPath, new VaultData
        {
            LegacyLastLocation = "https://legacy.example/last",
            LegacyWinX = 10, LegacyWinY = 20, LegacyWinW = 800, LegacyWinH = 600,
            LegacyWindowState = FormWindowState.Maximized,
            LegacyHistory = ["https://legacy.example/one", "https://legacy.example/two"],
        });
        eldeDor.Browser.CefBootstrap.Initialize();

        // The first touch of the stores migrates that vault; seen here, before any test can change
        // history or the window sessions.
        LegacySessions = Vault.Current.WindowSessions;
        _ = HistoryStore.Current;
        for (var i = 0; i < 50 && !MigratedHistoryWritten; i++)
        {
            Thread.Sleep(100);
            MigratedHistoryWritten = File.Exists(AppInfo.HistoryPath)
                && ProtectedJsonFile.Load<HistoryData>(AppInfo.HistoryPath).Entries.Any(e => e.Url == "https://legacy.example/two");
        }
    }

    internal static List<WindowSession> LegacySessions = [];

    /// <summary>Whether the migrated history reached its file with nothing recorded after it.</summary>
    internal static bool MigratedHistoryWritten;

    /// <summary>Waits for a store's debounced write to reach its file.</summary>
    internal static void WaitFor(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            Thread.Sleep(100);
        Assert.True(done());
    }
}
