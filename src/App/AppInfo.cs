namespace eldeDor.App;

/// <summary>The program's version and where it keeps its files: one per-user profile folder and one machine-local folder.</summary>
internal static class AppInfo
{
    /// <summary>Major.minor.build of this assembly, e.g. 1.4.2.</summary>
    internal static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>The profile root; the stores, the cache and the log sit below it.</summary>
    internal static string DataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eldeDor");

    internal static string LocalDataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eldeDor");

    internal static string CachePath { get; } = Path.Combine(DataDir, "Cache");
    internal static string LogPath { get; } = Path.Combine(DataDir, "cef.log");
    internal static string VaultPath { get; } = Path.Combine(DataDir, "vault.bin");
    internal static string HistoryPath { get; } = Path.Combine(DataDir, "history.bin");
    internal static string BookmarksPath { get; } = Path.Combine(DataDir, "bookmarks.bin");
    internal static string FaviconPath { get; } = Path.Combine(DataDir, "favicons.bin");
    internal static string DownloadsPath { get; } = Path.Combine(DataDir, "downloads.bin");

    /// <summary>Where a running headless host leaves the address of its control pipe.</summary>
    internal static string HeadlessDir { get; } = Path.Combine(LocalDataDir, "headless");
    internal static string HeadlessChannelPath { get; } = Path.Combine(HeadlessDir, "channel");

    internal static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
