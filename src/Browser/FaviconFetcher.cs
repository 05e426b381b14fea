using CefSharp;
using eldeDor.App;
using eldeDor.Storage;
using System.IO;

namespace eldeDor.Browser;

// Fetches a page's favicon for the speed-dial grid through the same
// request context as the tab that loaded it.
//
// Same context is the whole point: CreateUrlRequest off an existing frame
// returns a request that runs on that frame's context, so an icon fetched
// for a private window never goes through the normal session.
internal static class FaviconFetcher
{
    // One in-flight fetch per site at a time — only the first tab to load
    // a host fetches; the rest do not make their own request.
    private static readonly HashSet<string> InFlight = new(StringComparer.OrdinalIgnoreCase);

    // Requests stay rooted here until their completion callback runs, so
    // none is collected while still in flight.
    private static readonly List<IUrlRequest> Pending = new();
    private static readonly object Gate = new();

    // URLs that came back missing, keyed by URL (not site) — a host can
    // legitimately offer more than one candidate across different pages,
    // and only the exact one that failed should be excluded.
    private static readonly HashSet<string> Failed = new(StringComparer.Ordinal);

    // Sites already asked about this session, whether they arrived cached
    // or fetched.
    private static readonly HashSet<string> Checked = new(StringComparer.OrdinalIgnoreCase);

    internal static void Fetch(IBrowser browser, string? pageUrl, IList<string>? iconUrls)
    {
        if (Diagnostics.FaviconsDisabled)
        {
            // Isolates whether fetching itself destabilizes the program
            // under test, without touching any other page behavior.
            return;
        }

        if (browser is null || iconUrls is null || iconUrls.Count == 0)
        {
            return;
        }

        // Icons are keyed per site, so every page on the same site shares one icon.
        string? site = TopSites.SiteOf(pageUrl);
        if (site is null)
        {
            return;
        }

        // First http(s) candidate the renderer offered.
        string? iconUrl = iconUrls.FirstOrDefault(u => Uri.TryCreate(u, UriKind.Absolute, out Uri? a) &&
            (a.Scheme == Uri.UriSchemeHttp || a.Scheme == Uri.UriSchemeHttps));
        if (iconUrl is null)
        {
            return;
        }

        // The store is asked outside the lock, which keeps storage I/O away from Gate.
        bool needs = FaviconStore.Current.Needs(site, iconUrl);
        lock (Gate)
        {
            // A URL that failed once is not asked for again this session,
            // even from a different site's link to the same resource.
            if (Failed.Contains(iconUrl))
            {
                return;
            }

            if (!needs && Checked.Contains(site))
            {
                return;
            }

            // Add returns false when a fetch for this site is already running, and this request is
            // dropped.
            if (!InFlight.Add(site))
            {
                return;
            }
        }

        try
        {
            IRequest request = Request.Create();
            request.Url = iconUrl;
            request.Method = "GET";

            // The tab's own stored credentials may go with the request, so
            // the icon comes back as the page itself would see it.
            request.Flags = UrlRequestFlags.AllowStoredCredentials;

            IconClient client = new(site, iconUrl);
            Diagnostics.Step("favicon: create-request " + site);
            IUrlRequest? urlRequest = browser.MainFrame?.CreateUrlRequest(request, client);
            Diagnostics.Step("favicon: request-created " + site);
            if (urlRequest is null)
            {
                // Without a request no completion callback will ever run, so the in-flight mark is
                // released here or the site would stay blocked.
                lock (Gate)
                {
                    InFlight.Remove(site);
                }
                return;
            }

            lock (Gate)
            {
                Pending.Add(urlRequest);
            }
        }
        catch (Exception)
        {
            // If the request fails to be created, InFlight is cleared but Checked and Failed are
            // not, so a later page load can try again.
            lock (Gate)
            {
                InFlight.Remove(site);
            }
        }
    }

    private static void Release(string site)
    {
        lock (Gate)
        {
            InFlight.Remove(site);
        }
    }

    // Closes both ledgers at once — the fetch is over, successful or not.
    private static void Done(string site, string url, bool kept)
    {
        lock (Gate)
        {
            InFlight.Remove(site);
            Checked.Add(site);
            if (!kept)
            {
                Failed.Add(url);
            }
        }
    }

    private static void Retire(IUrlRequest request)
    {
        lock (Gate)
        {
            Pending.Remove(request);
        }
    }

    private sealed class IconClient : UrlRequestClient
    {
        private readonly string _site;
        private readonly string _url;
        private readonly MemoryStream _body = new();
        private bool _tooBig;

        internal IconClient(string site, string url)
        {
            _site = site;
            _url = url;
        }

        protected override void OnDownloadData(IUrlRequest request, Stream data)
        {
            if (_tooBig)
            {
                return;
            }

            // Favicons are untrusted input of any size. A site serving an
            // endless or huge response must not be buffered whole.
            if (_body.Length + data.Length > FaviconStore.MaxBytes)
            {
                _tooBig = true;
                _body.SetLength(0);
                return;
            }

            data.CopyTo(_body);
        }
        protected override void OnRequestComplete(IUrlRequest request)
        {
            Diagnostics.Step("favicon: complete " + _site);
            FaviconFetcher.Retire(request);
            // The order matters: the store is called only after status and size checks pass, so a
            // failed or oversize body is never written.
            bool kept = !_tooBig && request.RequestStatus == UrlRequestStatus.Success &&
                request.Response?.StatusCode == 200 &&
                FaviconStore.Current.Store(_site, _url, _body.ToArray());

            FaviconFetcher.Done(_site, _url, kept);
            // The buffer is freed as soon as the request completes, because the client object can
            // outlive it.
            _body.Dispose();
            Diagnostics.Step($"favicon: done {_site} kept={kept}");
        }
        protected override bool GetAuthCredentials(bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            // An icon request never answers an auth challenge: the callback
            // is released and the request fails. A site that requires auth
            // just keeps the letter fallback.
            callback.Dispose();
            return false;
        }
    }
}
