using System.Text;
using System.Collections.Concurrent;
using eldeDor.App;
using eldeDor.Browser;
using eldeDor.Browser.Handlers;
using eldeDor.InternalPages;
using eldeDor.Storage;
using CefSharp;
using CefSharp.Enums;
using CefSharp.WinForms;
using CefSharp.WinForms.Host;

namespace eldeDor.Ui;

// One tab's web view and the state the chrome mirrors. A popup arrives already hosted, so it is
// wrapped here rather than created.
internal sealed class BrowserTab : IDisposable
{
    // A popup's host control resolves back to its tab here, so the handlers and Core find it
    // without any of those holding a reference to it.
    private static readonly ConcurrentDictionary<ChromiumHostControl, BrowserTab> Popups = new();

    /// <summary>
    /// Returns null for a null control or one that is not registered, which covers every tab
    /// created with its own ChromiumWebBrowser.
    /// </summary>
    internal static BrowserTab? ForPopup(ChromiumHostControl? control) =>
        control is not null && Popups.TryGetValue(control, out var tab) ? tab : null;

    /// <summary>
    /// A popup's browser maps to the popup tab; any other browser falls back to the tab that owns
    /// the handler.
    /// </summary>
    internal static BrowserTab? Resolve(CefSharp.IBrowser browser, BrowserTab? owner) =>
        ForPopup(ChromiumHostControl.FromBrowser(browser)) ?? owner;

    /// <summary>
    /// Exactly one of _web and _popup is set, chosen by the constructor used.
    /// </summary>
    private readonly ChromiumWebBrowser? _web;      // null for a popup, which arrives hosted
    private readonly ChromiumHostControl? _popup;
    /// <summary>
    /// While set, a data: address change is ignored and the title is kept out of history.
    /// </summary>
    private string? _errorUrl;                       // the address a failed load should display instead
    private bool _disposed;

    internal Control Control { get; }
    internal bool IsPopup => _popup is not null;

    // Where this tab's UI notifications go. It starts as the window it opens in but can move —
    // a tab dragged out of its window reports to the one it lands in.
    internal ITabHost? Host { get; private set; }
    /// <summary>
    /// Ignored after disposal, so a closed tab can never regain a host that Dispose cleared.
    /// </summary>
    internal void Rehost(ITabHost? host) { if (!_disposed) Host = host; }

    internal bool IsPrivate { get; }
    internal string Title { get; private set; } = "New Tab";
    internal string Url { get; private set; } = "about:blank";
    internal bool IsLoading { get; private set; }
    internal bool CanGoBack { get; private set; }
    internal bool CanGoForward { get; private set; }

    // An address typed while this tab shows one of our own pages, held until that page asks to
    // leave.
    internal LocationRequest? PendingLocation { get; set; }

    // A decision the certificate interstitial needs to keep rather than re-ask during its own
    // load cycle; cleared when the address moves away from that site.
    internal CertificateQuestion? PendingCertificate { get; set; }

    // An app-link question pending the user's consent; cleared when the address leaves its page.
    internal AppLinkQuestion? PendingAppLink { get; set; }

    internal BrowserTab(ITabHost host, string url, bool isPrivate = false)
    {
        Host = host;
        IsPrivate = isPrivate;
        // A blank or whitespace address opens about:blank; anything else is trimmed, so "
        // example.com " loads as "example.com".
        var address = string.IsNullOrWhiteSpace(url) ? "about:blank" : url.Trim();
        Url = address;
        Title = UrlHelper.HostLabel(address);

        _web = new ChromiumWebBrowser(address) { Dock = DockStyle.Fill, BackColor = Color.White };
        Control = _web;

        // A private tab gets the private request context and takes one session reference, which
        // Dispose releases.
        if (isPrivate) _web.RequestContext = PrivateSession.Acquire();

        // Handlers are attached before the browser is created, so its first load already goes
        // through them.
        _web.LifeSpanHandler = AppLifeSpanHandler.Create(this);
        _web.RequestHandler = new AppRequestHandler(this);
        _web.MenuHandler = new AppContextMenuHandler(this);
        _web.DownloadHandler = new AppDownloadHandler(this);
        _web.KeyboardHandler = new AppKeyboardHandler(this);
        _web.LoadHandler = new AppLoadHandler(this);
        _web.PermissionHandler = new AppPermissionHandler(this);
        _web.DisplayHandler = new AppDisplayHandler(this);

        _web.AddressChanged += OnAddressChanged;
        _web.TitleChanged += OnTitleChanged;
        _web.LoadingStateChanged += OnLoadingStateChanged;
        _web.IsBrowserInitializedChanged += OnInitialized;
    }

    internal BrowserTab(ITabHost host, ChromiumHostControl popup, string url, bool isPrivate)
    {
        Host = host;
        IsPrivate = isPrivate;
        var address = string.IsNullOrWhiteSpace(url) ? "about:blank" : url.Trim();
        Url = address;
        Title = UrlHelper.HostLabel(address);

        _popup = popup;
        Control = popup;
        // Registered so Resolve and ForPopup can find this tab; Dispose removes the entry.
        Popups[popup] = this;

        popup.Dock = DockStyle.Fill;
        popup.BackColor = Color.White;

        // The opener's request context comes with the popup; only the session count is kept.
        if (isPrivate) PrivateSession.Acquire();

        popup.AddressChanged += OnAddressChanged;
        popup.TitleChanged += OnTitleChanged;
        popup.LoadingStateChanged += OnLoadingStateChanged;
        popup.IsBrowserInitializedChanged += OnInitialized;
    }

    private IBrowser? Core
    {
        get
        {
            if (_disposed) return null;
            // An own browser yields a core only after initialization; a popup's core comes from
            // its host control.
            var core = _popup is null
                ? (_web is { IsBrowserInitialized: true } ? _web.GetBrowser() : null)
                : _popup.BrowserCore;
            // A disposed core is treated as absent, so every command through Core becomes a no-op.
            return core is { IsDisposed: false } live ? live : null;
        }
    }

    private void OnInitialized(object? sender, EventArgs e)
    {
        Diagnostics.Step($"browser: created {(IsPopup ? "popup" : "own")} {Url}");
        // The stored zoom is applied only once the core exists; a zero level is left at the
        // browser default.
        if (Core is null) return;
        var zoom = Vault.Current.Read(d => d.CurrentZoomLevel);
        if (Math.Abs(zoom) > double.Epsilon) TrySetZoom(zoom);
    }

    private void OnAddressChanged(object? sender, AddressChangedEventArgs e)
    {
        if (_disposed) return;
        // The error page loaded for a popup arrives as a data: address; accepting it would replace
        // the failed address on show.
        if (_errorUrl is not null && e.Address.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return; // a stray echo from the error page's own load
        // Any other address ends error mode, so later titles are recorded again.
        _errorUrl = null;
        Url = e.Address;
        Diagnostics.Step($"tab: address {e.Address}");
        // The pending decision is site-scoped; leaving that site leaves the question.
        if (PendingCertificate is { } asked && CertificatePolicy.SiteOf(e.Address) != asked.Site)
            PendingCertificate = null;
        // Pages are compared by origin, so moving within the same origin keeps the question.
        if (PendingAppLink is { } link && UrlHelper.Origin(e.Address) != link.Page)
            PendingAppLink = null;
        SyncLocationPermission(e.Address);
        // Private tabs never write history.
        if (!IsPrivate) HistoryStore.Current.Record(e.Address);
        // Handlers fire on CEF threads; the update is marshalled to the host, and Host is read
        // again there because Dispose may have cleared it.
        Host?.Post(() => Host?.OnTabChanged(this));
    }

    private void OnTitleChanged(object? sender, TitleChangedEventArgs e)
    {
        if (_disposed) return;
        // An empty title falls back to the host label, but history receives the page's own title
        // as sent.
        Title = string.IsNullOrWhiteSpace(e.Title) ? UrlHelper.HostLabel(Url) : e.Title;
        if (_errorUrl is null && !IsPrivate) HistoryStore.Current.SetTitle(Url, e.Title);
        Host?.Post(() => Host?.OnTabChanged(this));
    }

    private void OnLoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
    {
        if (_disposed) return;
        Diagnostics.Step(e.IsLoading ? $"tab: loading {Url}" : $"tab: loaded {Url}");
        // Only the switch from idle to loading clears the location indicators, so repeated loading
        // events keep them.
        if (e.IsLoading && !IsLoading) EndLocationUse();
        IsLoading = e.IsLoading;
        CanGoBack = e.CanGoBack;
        CanGoForward = e.CanGoForward;
        Host?.Post(() => Host?.OnTabChanged(this));
    }

    // --- Commands the chrome drives ---

    internal bool Navigate(string input)
    {
        if (_disposed) return false;
        // A null input is treated as empty.
        var typed = (input ?? "").Trim();
        // An address of one of our own pages is routed here rather than left to fail DNS.
        if (InternalPageRouter.Resolve(typed) is { } page) { Load(page); return true; }
        var url = UrlHelper.Resolve(typed);
        // Returns false when the text cannot be resolved into an address, leaving the tab
        // untouched.
        if (url is null) return false;
        Load(url);
        return true;
    }

    private void Load(string url)
    {
        // Clearing error mode first lets the next address change update Url normally.
        _errorUrl = null;
        Url = url;
        if (_web is not null) _web.LoadUrl(url);
        else _popup?.LoadUrl(url);
    }

    // A failure page rendered in place of the web content, keeping the failed address on show.
    internal void ShowError(string failedUrl, string reason)
    {
        if (_disposed) return;
        // Set before the load so the data: echo from the error page is recognised and ignored.
        _errorUrl = failedUrl;
        Url = failedUrl;
        Title = "Cannot open page".T();
        var html = InternalPageBuilder.Error(failedUrl, reason);
        // An own browser loads the HTML directly; a popup host has no LoadHtml, so the page is
        // sent as a base64 data: address.
        if (_web is not null) _web.LoadHtml(html);
        else _popup?.LoadUrl("data:text/html;base64," +
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html)));
        Host?.Post(() => Host?.OnTabChanged(this));
    }

    internal void Reload(bool ignoreCache = false) => Core?.Reload(ignoreCache);
    internal void Stop() => Core?.StopLoad();

    // The page itself leaves its fullscreen; the browser is only asked to run the call.
    internal void ExitFullScreen()
        => Core?.MainFrame?.ExecuteJavaScriptAsync(
            "document.fullscreenElement && document.exitFullscreen();");
    /// <summary>
    /// Uses the flags mirrored from the last loading event rather than querying the browser.
    /// </summary>
    internal void Back() { if (CanGoBack) Core?.GoBack(); }
    internal void Forward() { if (CanGoForward) Core?.GoForward(); }
    internal void ShowDevTools() => Core?.GetHost()?.ShowDevTools();

    // --- Find ---

    internal void Find(string term, bool forward)
    {
        var core = Core;
        if (core is null) return;
        // An empty term clears the current highlights instead of searching.
        if (string.IsNullOrEmpty(term)) { core.StopFinding(true); return; }  // Never search with an empty needle.
        // The arguments are the term, the direction, case-insensitive matching and a follow-up
        // search.
        core.Find(term, forward, false, true);
    }

    internal void StopFinding() => Core?.StopFinding(true);

    // --- Zoom ---

    // Every tab zooms together; the stored zoom is applied on init.
    internal void ApplyZoom(double level) => TrySetZoom(level);

    private void TrySetZoom(double level)
    {
        try { Core?.GetHost()?.SetZoomLevel(level); }
        catch (ObjectDisposedException) { /* closed between GetBrowser and here; the next init re-applies */ }
    }

    // --- Location ---

    // The permission banner's origin while the site is actively using location, so the button stays.
    internal string? LocationOrigin { get; private set; }

    // Mirrors this site's stored decision onto the browser for the HTML5 Geolocation API.
    // With location turned off, or nothing stored, the browser asks.
    private void SyncLocationPermission(string url)
    {
        // Private tabs never mirror stored decisions into the browser.
        if (IsPrivate) return;
        var origin = UrlHelper.Origin(url);
        if (origin is null) return;
        // Location turned off counts as no decision, so the browser will ask.
        var allowed = Vault.Current.Settings.LocationEnabled ? Vault.Current.LocationDecision(origin) : null;
        var value = allowed == true ? ContentSettingValues.Allow
            : allowed == false ? ContentSettingValues.Block : ContentSettingValues.Ask;
        SetLocationPermission(origin, value);
    }

    // Re-applies the stored decision for an origin.
    internal void ApplyLocationPermission(string origin) => SyncLocationPermission(origin);

    // Handler callbacks run on CEF's threads, so settings writes are posted through LocationSettings.
    private void SetLocationPermission(string origin, ContentSettingValues value)
    {
        if (_disposed) return;
        // _disposed is checked again inside the posted work because the tab can close before it
        // runs.
        LocationSettings.Post(() =>
        {
            if (_disposed) return;
            Diagnostics.Step($"location: write {origin} {value}");
            // Uses the request context at run time; it is null when the core is gone.
            LocationSettings.Write(Core?.GetHost()?.RequestContext, origin, value);
            Diagnostics.Step($"location: wrote {origin}");
        });
    }

    // Set when the site's device access was refused; the indicator turns red for it.
    internal string? LocationRefusedOrigin { get; private set; }

    // Called by the window so the refusal display is instant; the site is blocked from now on.
    internal void RevokeLocation()
    {
        // Falls back to the current page's origin when the site has not yet been seen using
        // location.
        var origin = LocationOrigin ?? UrlHelper.Origin(Url);
        if (origin is null) return;
        LocationOrigin = null;
        LocationRefusedOrigin = origin;
        SetLocationPermission(origin, ContentSettingValues.Block);
        Host?.Post(() => Host?.OnTabChanged(this));
    }

    internal void NoteLocationRefused(string origin)
    {
        // Repeats for the same origin do not trigger another UI update.
        if (_disposed || LocationRefusedOrigin == origin) return;
        LocationRefusedOrigin = origin;
        Host?.Post(() => Host?.OnTabChanged(this));
    }

    internal void NoteLocationUsed(string origin)
    {
        if (_disposed || LocationOrigin == origin) return;
        LocationOrigin = origin;
        Host?.Post(() => Host?.OnTabChanged(this));
    }

    private void EndLocationUse()
    {
        LocationOrigin = null;
        LocationRefusedOrigin = null;
    }

    public void Dispose()
    {
        // Dispose is idempotent; a second call does nothing.
        if (_disposed) return;
        _disposed = true;
        Diagnostics.Step($"tab: dispose {(IsPopup ? "popup" : "own")} {Url}");
        // Host is cleared first so that posted updates already queued find no host.
        Host = null;

        // Unsubscribe before disposing, so a late CEF callback cannot reach the tab.
        if (_web is not null)
        {
            _web.AddressChanged -= OnAddressChanged;
            _web.TitleChanged -= OnTitleChanged;
            _web.LoadingStateChanged -= OnLoadingStateChanged;
            _web.IsBrowserInitializedChanged -= OnInitialized;
            // Null out the handlers before disposing: a load cycle still in flight must not
            // call into them once the control is gone.
            _web.LifeSpanHandler = null;
            _web.RequestHandler = null;
            _web.MenuHandler = null;
            _web.DownloadHandler = null;
            _web.KeyboardHandler = null;
            _web.LoadHandler = null;
            _web.PermissionHandler = null;
            _web.DisplayHandler = null;
        }

        if (_popup is not null)
        {
            // Removed before closing so Resolve no longer maps the closing popup to this tab.
            Popups.TryRemove(_popup, out _);
            _popup.AddressChanged -= OnAddressChanged;
            _popup.TitleChanged -= OnTitleChanged;
            _popup.LoadingStateChanged -= OnLoadingStateChanged;
            _popup.IsBrowserInitializedChanged -= OnInitialized;
            // A popup's browser is closed outright rather than the host control being disposed.
            if (_popup.BrowserCore is { IsDisposed: false } core) { try { core.GetHost()?.CloseBrowser(true); } catch (ObjectDisposedException) { } }
        }
        else
        {
            // Exceptions from disposing the control are swallowed so the session release below
            // still runs.
            try { Control.Dispose(); } catch { }
        }

        // Balances the Acquire done by either constructor.
        if (IsPrivate) PrivateSession.Release();
        Diagnostics.Step("tab: disposed");
    }
}
