using System.Net;
using CefSharp;
using eldeDor.App;
using eldeDor.Browser;
using eldeDor.Storage;
using eldeDor.Ui;

namespace eldeDor.Tests;

/// <summary>The engine layer as the program joins it: CefBootstrap registers eldedor://, a tab's stand-in browser loads the page.</summary>
public class EngineTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test starts with a fresh host whose
    /// Asked list is empty; prompts from the tab land there and LocationAnswer supplies replies.
    /// </summary>
    private readonly TestTabHost _host = new();

    /// <summary>A tab whose first page has been shown, so nothing of it is still on its way.</summary>
    private BrowserTab NewTab()
    {
        var tab = new BrowserTab(_host, "data:text/html,ready");
        // Polls until the data: page's text appears, compared as "ready " with the trailing space
        // the control reports, so later Show calls don't race the first load.
        TestProfile.WaitFor(() => tab.Control.Text == "ready ");
        return tab;
    }

    [Fact]
    public void EachInternalPageRendersFromTheStores()
    {
        // Seeded first so the dashboard and history pages have an entry to render.
        HistoryStore.Current.Record("https://rendered.example/page", "Rendered page");
        var bookmark = BookmarkStore.Add("Kept bookmark", "https://kept.example/", BookmarkStore.RootId);
        using var tab = NewTab();
        try
        {
            Assert.Contains("Rendered page", TestTabHost.Show(tab, "dashboard"));
            Assert.Contains(AppInfo.Version, TestTabHost.Show(tab, "eldedor://about/"));
            Assert.Contains("rendered.example", TestTabHost.Show(tab, "history"));
            Assert.Contains("Nothing here yet.", TestTabHost.Show(tab, "downloads"));
            Assert.Contains("Kept bookmark", TestTabHost.Show(tab, "bookmarks"));
            Assert.Contains("Language", TestTabHost.Show(tab, "Settings/"));
            // The pattern test makes Show run before tab.Url is read, so the alias "config" must
            // leave the tab at the settings address.
            Assert.Equal("eldedor://settings/", TestTabHost.Show(tab, "config") is { } _ ? tab.Url : null);
        }
        finally { BookmarkStore.Remove(bookmark); }
    }

    [Fact]
    public void BookmarkActionsReachTheStoreAndAFullFolderIsConfirmedFirst()
    {
        using var tab = NewTab();
        // The create command returns no id, so the new folder is looked up by its path ending in
        // Travel.
        TestTabHost.Show(tab, "eldedor://bookmarks/?create=1&name=Travel&folder=root");
        var folder = BookmarkStore.Folders().Single(f => f.Path.EndsWith("Travel")).Id;
        var first = BookmarkStore.Add("Trains", "https://trains.example/", folder);
        var second = BookmarkStore.Add("Planes", "https://planes.example/", folder);

        // The URL is percent-encoded so its colon and slashes survive inside the query; save is
        // expected to rewrite both the title and the URL.
        TestTabHost.Show(tab, $"eldedor://bookmarks/?save=1&id={second}&name=Flights&url=https%3A%2F%2Fflights.example%2F&folder={folder}");
        Assert.Equal(("Flights", "https://flights.example/"), (BookmarkStore.Node(second).Title, BookmarkStore.Node(second).Url));
        // Trains sits at index 0 and Planes at 1, so one step up puts Planes (second) at index 0.
        TestTabHost.Show(tab, $"eldedor://bookmarks/?up={second}");
        Assert.Equal(0, BookmarkStore.PositionOf(second).Index);

        // A folder that still holds bookmarks is not removed at once: the tab is sent to the
        // confirm page and the folder stays. Only purge deletes it, and its bookmarks go with it.
        TestTabHost.Show(tab, $"eldedor://bookmarks/?remove={folder}");
        Assert.Equal($"eldedor://bookmarks/?confirm={folder}", tab.Url);
        Assert.NotNull(BookmarkStore.Node(folder));
        TestTabHost.Show(tab, $"eldedor://bookmarks/?purge={folder}");
        Assert.Null(BookmarkStore.Node(folder));
        Assert.Null(BookmarkStore.Node(first));
    }

    [Fact]
    public void DashboardActionsPinIgnoreAndRestore()
    {
        // Recorded so tile.example exists as a dashboard site to pin and ignore.
        HistoryStore.Current.Record("https://tile.example/", "Tile");
        using var tab = NewTab();
        TestTabHost.Show(tab, "eldedor://dashboard/?pin=tile.example");
        Assert.Contains(Vault.Current.DashboardPins, p => p.Site == "tile.example");
        // Ignoring a pinned site is expected to unpin it as well.
        TestTabHost.Show(tab, "eldedor://dashboard/?ignore=tile.example");
        Assert.Contains("tile.example", Vault.Current.DashboardIgnored);
        Assert.DoesNotContain(Vault.Current.DashboardPins, p => p.Site == "tile.example");
        // restore=1 empties the whole ignored list, not just this site.
        TestTabHost.Show(tab, "eldedor://dashboard/?restore=1");
        Assert.Empty(Vault.Current.DashboardIgnored);
    }

    [Fact]
    public void SettingsSaveAndClearReachTheVault()
    {
        using var tab = NewTab();
        // Kept so the finally block can put the shared setting back.
        var before = Vault.Current.Settings.MaxHistory;
        try
        {
            // The form sends only checked boxes, so restore, bookmarks and location are on. The
            // two boxes not sent, ask-where-to-save and invalid certificates, are expected off.
            // The lowercase "english" is expected to be stored as "English".
            TestTabHost.Show(tab, "eldedor://settings/?save=1&language=english&engine=custom&template=https%3A%2F%2Ffind.example%2F%3Fq%3D%7Bq%7D"
                + "&homepage=https%3A%2F%2Fhome.example%2F&text=green&highlight=blue&restore=on&bookmarks=on&location=on&maxhistory=321");
            Assert.Equal("eldedor://settings/?saved=1", tab.Url);
            var s = Vault.Current.Settings;
            Assert.Equal(("English", "https://find.example/?q={q}", "https://home.example/"), (s.Language, s.SearchTemplate, s.Homepage));
            Assert.Equal(("green", "blue", 321), (s.TextColor, s.HighlightColor, s.MaxHistory));
            Assert.True(s.RestoreSession && s.ShowBookmarksBar && s.LocationEnabled);
            Assert.False(s.AskWhereToSaveDownloads || s.AllowInvalidCertificates);
            // Saving the text colour is also expected to update the live Theme.Text, resolved from
            // "green".
            Assert.Equal(Theme.Resolve("green", Theme.DefaultText), Theme.Text);

            HistoryStore.Current.Record("https://forgotten.example/");
            Vault.Current.SetLocationDecision("https://where.example", true);
            TestTabHost.Show(tab, "eldedor://settings/?clearhistory=1");
            Assert.Equal(0, HistoryStore.Current.Count);
            TestTabHost.Show(tab, "eldedor://settings/?clearlocation=1");
            Assert.Equal(0, Vault.Current.LocationSiteCount);
        }
        finally { Vault.Current.Update(d => { d.Settings.MaxHistory = before; d.Settings.SearchTemplate = "https://duckduckgo.com/?q={q}"; }); }
    }

    [Fact]
    public void AFailedLoadShowsTheErrorPageWithItsReason()
    {
        // Nothing listens on a freshly found free port, so the connection is refused.
        var url = $"http://127.0.0.1:{PasswordMapServer.FreePort()}/";
        using var tab = NewTab();
        var shown = TestTabHost.Show(tab, url);
        // The tab keeps the failed URL as its address while it shows the error page's title and
        // reason.
        TestProfile.WaitFor(() => tab.Control.Text.Contains(url.TrimEnd('/')));
        Assert.Equal(url, tab.Url);
        Assert.Equal("Cannot open page", tab.Title);
        Assert.Contains("refused", tab.Control.Text, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void ADownloadRunsThroughTheHandlerIntoTheDownloadCenterAndItsFile()
    {
        using var server = new HttpListener();
        var port = PasswordMapServer.FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // 200,000 bytes cycling through 0–255, so a truncated or shifted file would not compare
        // equal.
        var body = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        _ = Task.Run(async () =>
        {
            // Whole, then cut off part of the way.
            foreach (var name in new[] { "report.bin", "cut.bin" })
            {
                var context = await server.GetContextAsync();
                context.Response.ContentType = "application/octet-stream";
                context.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{name}\"");
                // The full length is announced for both files, so the cut one ends 1,000 bytes
                // into a declared 200,000 and must fail rather than complete.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, 0, name == "cut.bin" ? 1000 : body.Length);
                if (name == "cut.bin") context.Response.Abort(); else context.Response.Close();
            }
        });

        using var tab = NewTab();
        // Asking is switched on for these downloads and off again in finally; the saved file is
        // still expected in TestProfile.Root.
        Vault.Current.Update(d => d.Settings.AskWhereToSaveDownloads = true);
        try
        {
            tab.Navigate($"http://127.0.0.1:{port}/report");
            TestProfile.WaitFor(() => DownloadCenter.Recent().Any(r => r.FileName == "report.bin" && r.State == DownloadState.Complete));
            tab.Navigate($"http://127.0.0.1:{port}/cut");
            TestProfile.WaitFor(() => DownloadCenter.Recent().Any(r => r.FileName == "cut.bin" && r.State == DownloadState.Failed));
            var cut = DownloadCenter.Recent().First(r => r.FileName == "cut.bin");
            // The aborted transfer is expected to carry this reason. It is then removed so it
            // doesn't linger in Recent for other tests.
            Assert.Equal("The connection failed", cut.Reason);
            DownloadCenter.Remove(cut.Id);
        }
        finally { Vault.Current.Update(d => d.Settings.AskWhereToSaveDownloads = false); }
        // Checked after the finally block; the completed record must point at the real file with
        // every byte received.
        var record = DownloadCenter.Recent().First(r => r.FileName == "report.bin");
        Assert.Equal(Path.Combine(TestProfile.Root, "report.bin"), record.FullPath);
        Assert.Equal(body, File.ReadAllBytes(record.FullPath));
        Assert.Equal(body.Length, record.ReceivedBytes);

        // show is expected to open the folder that holds the file, and remove to drop the record
        // from Recent.
        TestTabHost.Show(tab, $"eldedor://downloads/?show={record.Id}");
        TestProfile.WaitOpened(TestProfile.Root);
        TestTabHost.Show(tab, $"eldedor://downloads/?remove={record.Id}");
        Assert.DoesNotContain(DownloadCenter.Recent(), r => r.Id == record.Id);
    }

    [Fact]
    public void TheCertificatePolicyAsksTrustsAndRevokes()
    {
        using var tab = NewTab();
        var site = "https://self-signed.example";
        var callback = new Answer();
        // While invalid certificates are disallowed, the request is refused without prompting the
        // host.
        Assert.False(CertificatePolicy.Decide(tab, site + "/", CefErrorCode.CertAuthorityInvalid, callback));
        Assert.Empty(_host.Asked);

        Vault.Current.Update(d => d.Settings.AllowInvalidCertificates = true);
        try
        {
            // Once allowed, an unknown site is still refused for this request, but the host is
            // asked once with "certificate" and the URL.
            Assert.False(CertificatePolicy.Decide(tab, site + "/", CefErrorCode.CertAuthorityInvalid, callback));
            Assert.Equal($"certificate {site}/", Assert.Single(_host.Asked));
            // After SiteOf's key for the site is trusted, another path on it passes, and
            // callback.Continue(true) records the allow.
            CertificatePolicy.Trust(tab, CertificatePolicy.SiteOf(site)!);
            Assert.True(CertificatePolicy.Decide(tab, site + "/page", CefErrorCode.CertAuthorityInvalid, callback));
            Assert.True(callback.Allowed);
            Assert.False(CertificatePolicy.MustAsk(tab, site + "/"));

            // After Revoke, MustAsk stays false, yet Decide refuses the site again and prompts
            // once more, bringing Asked to two.
            CertificatePolicy.Revoke();
            Assert.False(CertificatePolicy.MustAsk(tab, site + "/"));
            Assert.False(CertificatePolicy.Decide(tab, site + "/", CefErrorCode.CertAuthorityInvalid, new Answer()));
            Assert.Equal(2, _host.Asked.Count);
        }
        finally { Vault.Current.Update(d => d.Settings.AllowInvalidCertificates = false); }
    }

    [Fact]
    public void TypedTextBecomesAnAddressOrASearch()
    {
        // A bare host gains https; an explicit scheme and port are kept; text with a space becomes
        // a search with %20; javascript: gives null; blank input gives about:blank.
        Assert.Equal("https://example.com", UrlHelper.Resolve("example.com"));
        Assert.Equal("http://localhost:3000/x", UrlHelper.Resolve("http://localhost:3000/x"));
        Assert.Equal("https://duckduckgo.com/?q=two%20words", UrlHelper.Resolve("two words"));
        Assert.Null(UrlHelper.Resolve("javascript:alert(1)"));
        Assert.Equal("about:blank", UrlHelper.Resolve("  "));
    }

    [Fact]
    public void ShortcutsMapKeysToActions()
    {
        // FromKeys reads WinForms key combinations, and FromCef reads a key code with CEF flags.
        // IsReserved is expected true for Borderless in full screen and false for Find outside it.
        Assert.Equal(ShortcutAction.FindPrev, Shortcuts.FromKeys(Keys.Shift | Keys.F3));
        Assert.Equal(ShortcutAction.Borderless, Shortcuts.FromKeys(Keys.Shift | Keys.F11));
        Assert.Equal(ShortcutAction.FullScreen, Shortcuts.FromCef((int)Keys.F11, CefEventFlags.None));
        Assert.Equal(ShortcutAction.NewTab, Shortcuts.FromKeys(Keys.Control | Keys.T));
        Assert.Equal(ShortcutAction.Back, Shortcuts.FromCef((int)Keys.Left, CefEventFlags.AltDown));
        Assert.True(Shortcuts.IsReserved(ShortcutAction.Borderless, fullScreen: true));
        Assert.False(Shortcuts.IsReserved(ShortcutAction.Find, fullScreen: false));
    }

    [Fact]
    public void ALocationRequestIsAnsweredFromSettingsMemoryAndThePrompt()
    {
        using var server = new HttpListener();
        var page = $"http://127.0.0.1:{PasswordMapServer.FreePort()}/";
        server.Prefixes.Add(page);
        server.Start();
        _ = Task.Run(async () =>
        {
            // The page asks for a position and writes the W3C error code into its title: 1 means
            // permission denied, 2 means permission granted but no position available.
            var html = System.Text.Encoding.UTF8.GetBytes("<title>where</title><script>navigator.geolocation.getCurrentPosition(function(){}, function(e){ document.title = 'code ' + e.code; });</script>");
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.ContentType = "text/html";
                await context.Response.OutputStream.WriteAsync(html, 0, html.Length);
                context.Response.Close();
            }
        });
        string Ask(BrowserTab tab)
        {
            // The blank page first clears the previous "code" title; otherwise WaitFor would be
            // satisfied at once by the old answer.
            TestTabHost.Show(tab, "about:blank");
            tab.Navigate(page);
            TestProfile.WaitFor(() => tab.Title.StartsWith("code "));
            return tab.Title;
        }
        using var tab = NewTab();
        // With location turned off, requests are denied without prompting.
        Vault.Current.Update(d => d.Settings.LocationEnabled = false);
        Assert.Equal("code 1", Ask(tab));
        Assert.Empty(_host.Asked);

        Vault.Current.Update(d => d.Settings.LocationEnabled = true);
        // The first request prompts and the Always answer grants access. A repeat is answered from
        // memory with no new prompt.
        _host.LocationAnswer = () => LocationChoice.Always;
        Assert.Equal("code 2", Ask(tab));
        Assert.Equal("location " + page.TrimEnd('/'), Assert.Single(_host.Asked));
        Assert.Equal("code 2", Ask(tab));
        Assert.Single(_host.Asked);

        // A stored refusal for the origin denies the request, and the host is still not prompted.
        Vault.Current.SetLocationDecision(UrlHelper.Origin(tab.Url)!, false);
        Assert.Equal("code 1", Ask(tab));
        Assert.Single(_host.Asked);
    }

    /// <summary>
    /// Records the value passed to Continue so tests can see whether CertificatePolicy allowed the
    /// request.
    /// </summary>
    private sealed class Answer : IRequestCallback
    {
        internal bool Allowed;
        public bool IsDisposed { get; private set; }
        public void Continue(bool allow) => Allowed = allow;
        public void Cancel() { }
        public void Dispose() => IsDisposed = true;
    }
}
