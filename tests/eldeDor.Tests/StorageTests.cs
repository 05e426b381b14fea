using eldeDor.App;
using eldeDor.Storage;

namespace eldeDor.Tests;

public class StorageTests
{
    [Fact]
    public void SettingsWrittenThroughUpdateSurviveAReload()
    {
        Vault.Current.Update(d => { d.Settings.Homepage = "https://home.example/"; d.Settings.MaxHistory = 42; });
        Vault.Current.FlushNow();

        var reloaded = ProtectedJsonFile.Load<VaultData>(AppInfo.VaultPath);
        Assert.Equal("https://home.example/", reloaded.Settings.Homepage);
        Assert.Equal(42, reloaded.Settings.MaxHistory);
        Assert.Equal(2, reloaded.SettingsVersion);
    }

    [Fact]
    public void AReadOnlyVaultWritesNothing()
    {
        Vault.Current.FlushNow();
        var before = File.ReadAllBytes(AppInfo.VaultPath);
        Vault.ReadOnly = true;
        try
        {
            Vault.Current.SetLocationDecision("https://readonly.example", true);
            Vault.Current.FlushNow();
            Assert.Equal(before, File.ReadAllBytes(AppInfo.VaultPath));
        }
        finally { Vault.ReadOnly = false; }
    }

    [Fact]
    public void TheLegacyWindowKeysBecomeAWindowSession()
    {
        var session = Assert.Single(TestProfile.LegacySessions);
        Assert.Equal(["https://legacy.example/last"], session.Tabs);
        Assert.Equal((10, 20, 800, 600), (session.X, session.Y, session.W, session.H));
        Assert.Equal(FormWindowState.Maximized, session.State);

        Vault.Current.FlushNow();
        var reloaded = ProtectedJsonFile.Load<VaultData>(AppInfo.VaultPath);
        Assert.Null(reloaded.LegacyLastLocation);
        Assert.Null(reloaded.LegacyWinX);
    }

    [Fact]
    public void TheMigratedHistoryReachesItsFileWithNothingRecordedAfterIt()
    {
        Assert.True(TestProfile.MigratedHistoryWritten);
        Vault.Current.FlushNow();
        Assert.Null(ProtectedJsonFile.Load<VaultData>(AppInfo.VaultPath).LegacyHistory);
    }

    [Fact]
    public void BookmarksAreOnDiskAfterFlushNowAndTheDepthLimitHolds()
    {
        var folder = BookmarkStore.AddFolder("Reading", BookmarkStore.RootId);
        var first = BookmarkStore.Add("First", "https://first.example/", BookmarkStore.RootId);
        var second = BookmarkStore.Add("Second", "https://second.example/", folder);
        Assert.True(BookmarkStore.Move(first, folder));
        Assert.True(BookmarkStore.Reorder(first, -1));
        Assert.True(BookmarkStore.Remove(second));
        BookmarkStore.FlushNow();

        var saved = ProtectedJsonFile.Load<BookmarkData>(AppInfo.BookmarksPath);
        var reading = Assert.Single(saved.Root.Children, n => n.Id == folder);
        var kept = Assert.Single(reading.Children);
        Assert.Equal(("First", "https://first.example/"), (kept.Title, kept.Url));

        var parent = folder;
        for (var depth = 2; depth < 8; depth++)
            parent = BookmarkStore.AddFolder("Level " + depth, parent);
        Assert.Null(BookmarkStore.AddFolder("Too deep", parent));
    }

    [Fact]
    public void HistoryRecordsSuggestsAndTrimsToMaxHistory()
    {
        var history = HistoryStore.Current;
        history.Record("https://news.example/today", "Today");
        history.Record("https://news.example/today");
        history.SetTitle("https://news.example/today", "Today's news");
        var entry = Assert.Single(history.Recent(100), e => e.Url == "https://news.example/today");
        Assert.Equal((2, "Today's news"), (entry.VisitCount, entry.Title));
        history.Record("eldedor://about/");
        Assert.DoesNotContain(history.Recent(100), e => e.Url.StartsWith("eldedor:"));

        Assert.Contains(history.Suggest("news", 5), s => s.Url.StartsWith("https://news.example"));
        Assert.Contains(history.Suggest("news.example/tod", 5), s => s.Url == "https://news.example/today");

        Vault.Current.Update(d => d.Settings.MaxHistory = 2);
        try
        {
            for (var i = 0; i < 4; i++)
                history.Record($"https://trim{i}.example/");
            history.FlushNow();
            Assert.Equal(2, history.Count);
            Assert.Equal(["https://trim3.example/", "https://trim2.example/"],
                ProtectedJsonFile.Load<HistoryData>(AppInfo.HistoryPath).Entries.OrderByDescending(e => e.LastVisitUtc).Select(e => e.Url));
        }
        finally { Vault.Current.Update(d => d.Settings.MaxHistory = 5000); }
    }

    [Fact]
    public void TopSitesPinIgnoreAndRestore()
    {
        HistoryStore.Current.Record("https://pinned.example/", "Pinned");
        HistoryStore.Current.Record("https://hidden.example/", "Hidden");

        TopSites.Pin("pinned.example");
        Assert.True(TopSites.Current().First().Pinned);
        Assert.Equal("pinned.example", TopSites.Current().First().Site);

        TopSites.Ignore("hidden.example");
        Assert.DoesNotContain(TopSites.Current(), s => s.Site == "hidden.example");
        Assert.Contains("hidden.example", ProtectedJsonFile.Load<VaultData>(AppInfo.VaultPath).DashboardIgnored);

        TopSites.RestoreIgnored();
        Assert.Contains(TopSites.Current(), s => s.Site == "hidden.example");
        TopSites.Unpin("pinned.example");
        Assert.DoesNotContain(TopSites.Current(), s => s.Pinned);
    }

    [Fact]
    public void TheFaviconStoreKeepsAndEvictsIcons()
    {
        byte[] Png(int n) => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, (byte)n, (byte)(n >> 8)];
        var icons = FaviconStore.Current;
        Assert.False(icons.Store("text.example", "https://text.example/favicon.ico", [1, 2, 3, 4]));
        Assert.True(icons.Store("first.example", "https://first.example/favicon.ico", Png(0)));
        Assert.Equal("image/png", icons.Raw("first.example")!.Value.Mime);
        Assert.False(icons.Needs("first.example", "https://first.example/favicon.ico"));

        for (var i = 1; i <= 200; i++)
        {
            Thread.Sleep(i == 1 ? 20 : 0);
            icons.Store($"site{i}.example", $"https://site{i}.example/favicon.ico", Png(i));
        }
        Assert.Equal(200, icons.Count);
        Assert.Null(icons.Raw("first.example"));
        icons.FlushNow();
        Assert.Equal(200, ProtectedJsonFile.Load<FaviconData>(AppInfo.FaviconPath).Icons.Count);
    }

    [Fact]
    public void LocaleFillsPlaceholders()
    {
        Assert.Equal("Open example.org in 3 tabs", Locale.T("Open {host} in {n} tabs", ("host", "example.org"), ("n", 3)));
        Assert.Equal("{unknown} stays", Locale.T("{unknown} stays", ("host", "x")));
        Assert.Equal("12 carried over to Work.", Locale.N("{count} carried over to {folder}.", 12, ("folder", "Work")));
        Assert.Equal("Proceed", "Proceed".T());
    }
}
