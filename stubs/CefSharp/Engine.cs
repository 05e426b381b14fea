// Stand-in for Chromium's engine: one Engine behind each browser object. It loads documents from
// the registered schemes, http(s), file: and data:, calls the project's handlers the way CEF does,
// runs inline scripts with Jint over a small global, and downloads. It lays out nothing; the views
// paint the parsed document plainly.
using System.Collections.Specialized;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;
using Jint;
using Jint.Native;

namespace CefSharp.Internals
{
    /// <summary>What a browser object does for its engine: name the IWebBrowser, repaint, raise its own events.</summary>
    internal interface IEngineView
    {
        IWebBrowser WebBrowser { get; }
        void DocumentChanged();
        void RaiseAddressChanged(AddressChangedEventArgs e);
        void RaiseTitleChanged(TitleChangedEventArgs e);
        void RaiseLoadingStateChanged(LoadingStateChangedEventArgs e);
        void ShowDevTools(Engine engine);
        void Closed();
    }

    internal sealed class LoadFailure(CefErrorCode code, string text) : Exception(text)
    {
        internal CefErrorCode Code { get; } = code;
    }

    /// <summary>A fetched response: a page, or the start of a download.</summary>
    internal sealed class Fetched
    {
        internal int Status;
        internal string Mime = "text/html";
        internal string Url;
        internal NameValueCollection Headers = new();
        internal byte[] Body;
        internal HttpResponseMessage Pending;

        internal bool IsDownload =>
            (Headers["Content-Disposition"] ?? "").TrimStart().StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
            || !(Mime.StartsWith("text/") || Mime.Contains("html") || Mime.Contains("xml") || Mime.Contains("json") || Mime.Contains("javascript"));
    }

    internal sealed class Engine : IBrowser, IBrowserHost, IFrame
    {
        private static int _lastId, _lastDownload;
        private static long _lastPrompt;
        private readonly IEngineView _view;
        private readonly List<string> _history = [];
        private int _index = -1;
        private int _generation;
        private CancellationTokenSource _loading = new();
        private Jint.Engine _js;
        private readonly Dictionary<string, string> _sessionStorage = [];
        private readonly Dictionary<string, JsValue> _objects = [];
        internal readonly List<string> ConsoleLines = [];

        internal Engine(IEngineView view, IRequestContext context, bool isPopup)
        {
            _view = view;
            RequestContext = context as RequestContext ?? RequestContext.Global;
            IsPopup = isPopup;
            Identifier = Interlocked.Increment(ref _lastId);
        }

        public int Identifier { get; }
        public bool IsPopup { get; }
        public bool IsDisposed { get; private set; }
        public string Url { get; private set; } = "about:blank";
        public string Title { get; private set; } = "";
        public bool IsLoading { get; private set; }
        public bool CanGoBack => _index > 0;
        public bool CanGoForward => _index < _history.Count - 1;
        public IFrame MainFrame => this;
        public bool IsMain => true;
        public bool IsValid => !IsDisposed;
        public IBrowser Browser => this;
        IRequestContext IBrowserHost.RequestContext => RequestContext;
        internal RequestContext RequestContext { get; set; }
        internal HtmlDocument Document { get; private set; }
        internal double ZoomLevel { get; private set; }
        internal string FindTerm { get; private set; }
        internal bool Scripts { get; set; } = true;

        private IWebBrowser Web => _view.WebBrowser;

        public IBrowserHost GetHost() => this;

        // ---- navigation -------------------------------------------------------

        public void LoadUrl(string url) => Navigate(url, userGesture: true, record: true);

        internal void Navigate(string url, bool userGesture, bool record)
        {
            if (IsDisposed) return;
            _loading.Cancel();
            var cts = _loading = new CancellationTokenSource();
            Cef.Post(() => _ = LoadAsync(url, userGesture, record, cts.Token));
        }

        /// <summary>
        /// The ignoreCache argument is ignored in this stub, unlike CefSharp, where passing true
        /// reloads while bypassing the cache; here a reload always fetches the current history
        /// entry again the same way.
        /// </summary>
        public void Reload(bool ignoreCache = false) { if (_index >= 0) Navigate(_history[_index], false, false); }
        public void StopLoad() { _loading.Cancel(); }
        public void GoBack() { if (CanGoBack) Navigate(_history[--_index], false, false); }
        public void GoForward() { if (CanGoForward) Navigate(_history[++_index], false, false); }

        private async Task LoadAsync(string url, bool userGesture, bool record, CancellationToken ct)
        {
            var redirect = false;
            Fetched page;
            SetLoading(true);
            try
            {
                for (var hops = 0; ; hops++)
                {
                    if (Web.RequestHandler?.OnBeforeBrowse(Web, this, this, new Request { Url = url }, userGesture, redirect) == true)
                    {
                        SetLoading(false);
                        return;
                    }
                    page = await FetchAsync(url, ct);
                    var location = page.Headers["Location"];
                    if (page.Status is < 300 or >= 400 || location is null) break;
                    if (hops == 20) throw new LoadFailure(CefErrorCode.TooManyRedirects, "ERR_TOO_MANY_REDIRECTS");
                    url = new Uri(new Uri(url), location).ToString();
                    redirect = true;
                }
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                var failure = e as LoadFailure ?? new LoadFailure(CefErrorCode.ConnectionRefused, e.Message);
                Commit(url, record, ct);
                Web.LoadHandler?.OnLoadError(Web, new LoadErrorEventArgs(this, this, failure.Code, failure.Message, url));
                SetLoading(false);
                return;
            }
            catch (Exception)
            {
                Web.LoadHandler?.OnLoadError(Web, new LoadErrorEventArgs(this, this, CefErrorCode.Aborted, "ERR_ABORTED", url));
                SetLoading(false);
                return;
            }

            if (page.IsDownload)
            {
                SetLoading(false);
                await DownloadAsync(url, page);
                return;
            }
            if (!Commit(url, record, ct)) return;
            Show(page);
        }

        /// <summary>Makes the address current: history, AddressChanged, FrameLoadStart.</summary>
        private bool Commit(string url, bool record, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return false;
            if (record)
            {
                if (_index < _history.Count - 1) _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(url);
                _index = _history.Count - 1;
            }
            Url = url;
            var address = new AddressChangedEventArgs(this, url);
            Web.DisplayHandler?.OnAddressChanged(Web, address);
            _view.RaiseAddressChanged(address);
            Web.LoadHandler?.OnFrameLoadStart(Web, new FrameLoadStartEventArgs(this, this));
            return true;
        }

        private void SetLoading(bool loading)
        {
            IsLoading = loading;
            var e = new LoadingStateChangedEventArgs(this, CanGoBack, CanGoForward, loading);
            Web.LoadHandler?.OnLoadingStateChange(Web, e);
            _view.RaiseLoadingStateChanged(e);
        }

        private void Show(Fetched page)
        {
            // The body is always decoded as UTF-8 in this stub, whatever charset the response or a
            // meta tag declares, unlike Chromium, which honours the declared encoding.
            var text = Encoding.UTF8.GetString(page.Body ?? []);
            if (!page.Mime.Contains("html")) text = "<pre>" + WebUtility.HtmlEncode(text) + "</pre>";
            var doc = new HtmlDocument();
            doc.LoadHtml(text);
            Document = doc;
            _generation++;
            _js = null;
            _objects.Clear();

            var title = HtmlEntity.DeEntitize(doc.DocumentNode.SelectSingleNode("//title")?.InnerText ?? "").Trim();
            SetTitle(title.Length > 0 ? title : Url);

            var icons = doc.DocumentNode.SelectNodes("//link[@rel and @href]")?
                .Where(l => l.GetAttributeValue("rel", "").Split(' ').Contains("icon", StringComparer.OrdinalIgnoreCase))
                .Select(l => Resolve(l.GetAttributeValue("href", ""))).Where(u => u != null).ToList() ?? [];
            if (icons.Count == 0 && Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                icons.Add(new Uri(new Uri(Url), "/favicon.ico").ToString());
            if (icons.Count > 0) Web.DisplayHandler?.OnFaviconUrlChange(Web, this, icons);

            _view.DocumentChanged();
            // Only inline scripts run in this stub: script elements with a src attribute are never
            // fetched or executed, unlike Chromium, which loads and runs external scripts in
            // document order.
            if (Scripts)
                foreach (var script in doc.DocumentNode.SelectNodes("//script[not(@src)]")?.ToList() ?? [])
                    Run(HtmlEntity.DeEntitize(script.InnerText), Url);

            Web.LoadHandler?.OnFrameLoadEnd(Web, new FrameLoadEndEventArgs(this, this, page.Status));
            SetLoading(false);
        }

        internal string Resolve(string href)
        {
            try { return new Uri(new Uri(Url), HtmlEntity.DeEntitize(href)).ToString(); }
            catch (UriFormatException) { return null; }
        }

        private void SetTitle(string title)
        {
            Title = title;
            var e = new TitleChangedEventArgs(title);
            Web.DisplayHandler?.OnTitleChanged(Web, e);
            _view.RaiseTitleChanged(e);
        }

        // ---- fetching ---------------------------------------------------------

        internal async Task<Fetched> FetchAsync(string url, CancellationToken ct, bool download = false)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                throw new LoadFailure(CefErrorCode.NameNotResolved, "ERR_NAME_NOT_RESOLVED");
            if (Cef.Schemes.TryGetValue(uri.Scheme, out var factory))
                return FromScheme(factory, url);
            switch (uri.Scheme.ToLowerInvariant())
            {
                case "about": return new Fetched { Status = 200, Url = url, Body = [] };
                case "data": return FromData(url);
                case "file":
                    if (!File.Exists(uri.LocalPath)) throw new LoadFailure(CefErrorCode.FileNotFound, "ERR_FILE_NOT_FOUND");
                    var ext = Path.GetExtension(uri.LocalPath).ToLowerInvariant();
                    // This stub maps only a few file extensions: .css and .js come back as
                    // text/plain, and every other extension, images included, becomes
                    // application/octet-stream and so takes the download path. Chromium sniffs and
                    // displays such files instead.
                    return new Fetched
                    {
                        Status = 200, Url = url, Body = File.ReadAllBytes(uri.LocalPath),
                        Mime = ext is ".htm" or ".html" or ".mhtml" ? "text/html" : ext is ".txt" or ".json" or ".xml" or ".css" or ".js" ? "text/plain" : "application/octet-stream",
                    };
                case "http":
                case "https": return await FromHttpAsync(url, ct, download);
                default: throw new LoadFailure(CefErrorCode.UnknownUrlScheme, "ERR_UNKNOWN_URL_SCHEME");
            }
        }

        private Fetched FromScheme(ISchemeHandlerFactory factory, string url)
        {
            var handler = factory.Create(this, this, new Uri(url).Scheme, new Request { Url = url }) as ResourceHandler
                ?? throw new LoadFailure(CefErrorCode.UnknownUrlScheme, "ERR_UNKNOWN_URL_SCHEME");
            using (handler)
            {
                var callback = new Callbacks.Callback();
                // The CefReturnValue from ProcessRequestAsync and the callback are ignored in this
                // stub, which reads Stream right away. CefSharp instead waits for
                // callback.Continue when a handler answers asynchronously. Factories that return
                // anything other than a ResourceHandler are rejected with ERR_UNKNOWN_URL_SCHEME
                // in this stub, though CefSharp accepts any IResourceHandler.
                handler.ProcessRequestAsync(new Request { Url = url }, callback);
                using var body = new MemoryStream();
                handler.Stream?.CopyTo(body);
                return new Fetched { Status = handler.StatusCode, Mime = handler.MimeType ?? "text/html", Url = url, Headers = handler.Headers, Body = body.ToArray() };
            }
        }

        private static Fetched FromData(string url)
        {
            var comma = url.IndexOf(',');
            if (comma < 0) throw new LoadFailure(CefErrorCode.FileNotFound, "ERR_INVALID_URL");
            var meta = url.Substring(5, comma - 5);
            var data = url.Substring(comma + 1);
            var body = meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(data)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data));
            var mime = meta.Split(';')[0];
            return new Fetched { Status = 200, Url = url, Body = body, Mime = mime.Length > 0 ? mime : "text/plain" };
        }

        private async Task<Fetched> FromHttpAsync(string url, CancellationToken ct, bool download)
        {
            var host = new Uri(url).Host;
            for (var attempt = 0; ; attempt++)
            {
                CefErrorCode certificateError = CefErrorCode.None;
                System.Security.Cryptography.X509Certificates.X509Certificate2 certificate = null;
                var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    CookieContainer = RequestContext.Cookies,
                    ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                    {
                        if (errors == SslPolicyErrors.None || RequestContext.CertificateExceptions.ContainsKey(host)) return true;
                        certificate = cert is null ? null : new(cert);
                        certificateError = errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? CefErrorCode.CertCommonNameInvalid : CefErrorCode.CertAuthorityInvalid;
                        return false;
                    },
                };
                var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
                try
                {
                    var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                    var fetched = new Fetched { Status = (int)response.StatusCode, Url = url, Mime = response.Content.Headers.ContentType?.MediaType ?? "text/html" };
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                        fetched.Headers[header.Key] = string.Join(", ", header.Value);
                    if (response.Headers.Location is { } location) fetched.Headers["Location"] = location.OriginalString;
                    if (download || fetched.IsDownload) fetched.Pending = response;
                    else fetched.Body = await response.Content.ReadAsByteArrayAsync();
                    return fetched;
                }
                catch (HttpRequestException) when (certificateError != CefErrorCode.None && attempt == 0)
                {
                    if (!await AskCertificateAsync(certificateError, url, certificate))
                        throw new LoadFailure(certificateError, "ERR_CERT_INVALID");
                    RequestContext.CertificateExceptions[host] = true;
                }
                catch (HttpRequestException e) { throw Failure(e); }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new LoadFailure(CefErrorCode.TimedOut, "ERR_TIMED_OUT"); }
            }
        }

        private Task<bool> AskCertificateAsync(CefErrorCode error, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            var callback = new Callbacks.RequestCallback();
            if (Web.RequestHandler?.OnCertificateError(Web, this, error, url, new Callbacks.SslInfo(certificate), callback) != true)
                callback.Continue(false);
            return callback.Answer;
        }

        private static LoadFailure Failure(Exception e)
        {
            for (var inner = e; inner != null; inner = inner.InnerException)
            {
                if (inner is WebException web)
                    return web.Status switch
                    {
                        WebExceptionStatus.NameResolutionFailure => new(CefErrorCode.NameNotResolved, "ERR_NAME_NOT_RESOLVED"),
                        WebExceptionStatus.ConnectFailure => new(CefErrorCode.ConnectionRefused, "ERR_CONNECTION_REFUSED"),
                        WebExceptionStatus.Timeout => new(CefErrorCode.TimedOut, "ERR_TIMED_OUT"),
                        WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure => new(CefErrorCode.ConnectionClosed, "ERR_CONNECTION_CLOSED"),
                        WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure => new(CefErrorCode.SslProtocolError, "ERR_SSL_PROTOCOL_ERROR"),
                        _ => new(CefErrorCode.ConnectionReset, "ERR_CONNECTION_RESET"),
                    };
                if (inner is System.Net.Sockets.SocketException socket)
                    return socket.SocketErrorCode switch
                    {
                        System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.NoData => new(CefErrorCode.NameNotResolved, "ERR_NAME_NOT_RESOLVED"),
                        System.Net.Sockets.SocketError.ConnectionRefused => new(CefErrorCode.ConnectionRefused, "ERR_CONNECTION_REFUSED"),
                        System.Net.Sockets.SocketError.TimedOut => new(CefErrorCode.ConnectionTimedOut, "ERR_CONNECTION_TIMED_OUT"),
                        _ => new(CefErrorCode.ConnectionReset, "ERR_CONNECTION_RESET"),
                    };
            }
            return new(CefErrorCode.ConnectionRefused, e.Message);
        }

        /// <summary>A new window the page asks for, by window.open or a link's target: the life span handler decides what becomes of it.</summary>
        internal void Popup(string target)
        {
            if (target is null || Web.LifeSpanHandler is not { } life) return;
            var noJs = false;
            // The target frame name is always empty, the disposition is always NewForegroundTab,
            // user gesture is always true, and the popup features and window info are null in this
            // stub; CEF reports the real values for each request. Whatever the handler returns and
            // whatever browser it hands out are discarded, so no popup window is ever created,
            // even when CEF would create one.
            life.OnBeforePopup(Web, this, this, target, "", WindowOpenDisposition.NewForegroundTab, true, null, null, new BrowserSettings(), ref noJs, out _);
        }

        // ---- downloads --------------------------------------------------------

        public void StartDownload(string url) => Download(url, null);

        internal void Download(string url, string suggested) => Cef.Post(async () =>
        {
            try { await DownloadAsync(url, await FetchAsync(url, CancellationToken.None, download: true), suggested); }
            catch (Exception e) { System.Diagnostics.Trace.WriteLine("cef stand-in: download " + e.Message); }
        });

        private async Task DownloadAsync(string url, Fetched page, string suggested = null)
        {
            var handler = Web.DownloadHandler;
            using var response = page.Pending;
            if (handler is null || !handler.CanDownload(Web, this, url, "GET")) return;
            var name = Regex.Match(page.Headers["Content-Disposition"] ?? "", "filename\\*?=\"?(?:UTF-8'')?([^\";]+)").Groups[1].Value;
            var item = new DownloadItem
            {
                Id = Interlocked.Increment(ref _lastDownload), Url = url, OriginalUrl = url, MimeType = page.Mime, IsInProgress = true,
                SuggestedFileName = name.Length > 0 ? Uri.UnescapeDataString(name) : suggested is { Length: > 0 } ? suggested : Path.GetFileName(new Uri(url).LocalPath),
                TotalBytes = response?.Content.Headers.ContentLength ?? page.Body?.LongLength ?? -1,
            };
            var before = new Callbacks.BeforeDownloadCallback();
            if (!handler.OnBeforeDownload(Web, this, item.Copy(), before)) return;
            var path = await before.Path;
            var control = new Callbacks.DownloadItemCallback();
            if (string.IsNullOrEmpty(path))
            {
                item.IsInProgress = false;
                item.IsCancelled = true;
                handler.OnDownloadUpdated(Web, this, item.Copy(), control);
                return;
            }
            item.FullPath = path;
            handler.OnDownloadUpdated(Web, this, item.Copy(), control);
            // An error status interrupts the download before anything is written, with the server's reason.
            item.InterruptReason = page.Status switch
            {
                < 400 => DownloadInterruptReason.None,
                401 => DownloadInterruptReason.ServerUnauthorized,
                403 => DownloadInterruptReason.ServerForbidden,
                404 => DownloadInterruptReason.ServerBadContent,
                _ => DownloadInterruptReason.ServerFailed,
            };
            item.IsInterrupted = item.InterruptReason != DownloadInterruptReason.None;
            if (!item.IsInterrupted)
            try
            {
                using (var source = response is null ? new MemoryStream(page.Body ?? []) : await response.Content.ReadAsStreamAsync())
                using (var target = File.Create(path))
                {
                    var buffer = new byte[64 * 1024];
                    var reported = Environment.TickCount;
                    for (int read; (read = await Receive(source, buffer)) > 0;)
                    {
                        if (control.Cancelled) break;
                        await target.WriteAsync(buffer, 0, read);
                        item.ReceivedBytes += read;
                        if (Environment.TickCount - reported > 200)
                        {
                            reported = Environment.TickCount;
                            handler.OnDownloadUpdated(Web, this, item.Copy(), control);
                        }
                    }
                }
                if (control.Cancelled) { File.Delete(path); item.IsCancelled = true; }
                else { item.IsComplete = true; item.TotalBytes = item.ReceivedBytes; }
            }
            catch (Exception e) when (e is IOException or HttpRequestException or UnauthorizedAccessException)
            {
                item.IsInterrupted = true;
                item.InterruptReason = e is HttpRequestException ? DownloadInterruptReason.NetworkFailed : DownloadInterruptReason.FileFailed;
            }
            item.IsInProgress = false;
            handler.OnDownloadUpdated(Web, this, item.Copy(), control);
        }

        /// <summary>Reads the response: a failure here is the network's, not the file's.</summary>
        private static async Task<int> Receive(Stream source, byte[] buffer)
        {
            try { return await source.ReadAsync(buffer, 0, buffer.Length); }
            catch (Exception e) when (e is IOException or WebException) { throw new HttpRequestException(e.Message, e); }
        }

        // ---- scripts ----------------------------------------------------------

        public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1) =>
            Cef.Post(() => Run(code, scriptUrl));

        private Jint.Engine Js => _js ??= NewScriptEngine();

        private void Run(string code, string source)
        {
            try { Js.Execute(code); }
            catch (Exception e)
            {
                Console(LogSeverity.Error, "Uncaught " + e.Message, source, (e as Jint.Runtime.JavaScriptException)?.Location.Start.Line ?? 0);
            }
        }

        private Jint.Engine NewScriptEngine()
        {
            var js = new Jint.Engine(o => o.TimeoutInterval(TimeSpan.FromSeconds(10)).LimitRecursion(2000));
            js.SetValue("__host", new ScriptHost(this, _generation));
            js.Execute(Prelude);
            return js;
        }

        private const string Prelude = @"
var window = this, self = this;
(function (h) {
  function join(a) { return Array.prototype.map.call(a, function (x) { return typeof x === 'string' ? x : String(x); }).join(' '); }
  window.console = { log: function () { h.Console(1, join(arguments)); }, info: function () { h.Console(1, join(arguments)); },
    debug: function () { h.Console(0, join(arguments)); }, warn: function () { h.Console(2, join(arguments)); }, error: function () { h.Console(3, join(arguments)); } };
  var root = { requestFullscreen: function () { window.document.fullscreenElement = root; h.Fullscreen(true); } };
  window.document = { documentElement: root, body: root, fullscreenElement: null,
    exitFullscreen: function () { window.document.fullscreenElement = null; h.Fullscreen(false); } };
  Object.defineProperty(window.document, 'title', { get: function () { return h.Title; }, set: function (v) { h.SetTitle(String(v)); } });
  window.location = { assign: function (u) { h.Navigate(String(u)); }, replace: function (u) { h.Navigate(String(u)); }, reload: function () { h.Navigate(h.Url); } };
  Object.defineProperty(window.location, 'href', { get: function () { return h.Url; }, set: function (v) { h.Navigate(String(v)); } });
  window.alert = function (m) { h.Dialog(0, String(m === undefined ? '' : m), ''); };
  window.confirm = function (m) { return h.Dialog(1, String(m === undefined ? '' : m), '') !== null; };
  window.prompt = function (m, d) { return h.Dialog(2, String(m === undefined ? '' : m), d === undefined ? '' : String(d)); };
  window.open = function (u) { h.Open(String(u === undefined ? 'about:blank' : u)); return null; };
  window.setTimeout = function (f, ms) { return h.SetTimeout(f, ms || 0); };
  window.sessionStorage = { getItem: function (k) { return h.StorageGet(String(k)); }, setItem: function (k, v) { h.StorageSet(String(k), String(v)); },
    removeItem: function (k) { h.StorageSet(String(k), null); } };
  window.scrollY = 0; window.scrollTo = function () {};
  window.navigator = { geolocation: { getCurrentPosition: function (ok, fail) { h.Locate(ok || null, fail || null); } } };
  window.performance = { now: function () { return h.Now; }, memory: { get usedJSHeapSize() { return h.HeapBytes; } } };
})(__host);
";

        internal void Console(LogSeverity level, string message, string source, int line)
        {
            lock (ConsoleLines) ConsoleLines.Add($"[{level}] {message}");
            Web.DisplayHandler?.OnConsoleMessage(Web, new ConsoleMessageEventArgs(this, level, message, source, line));
        }

        /// <summary>The members the page's global reaches, through __host.</summary>
        public sealed class ScriptHost
        {
            private readonly Engine _engine;
            private readonly int _generation;

            internal ScriptHost(Engine engine, int generation) { _engine = engine; _generation = generation; }

            private bool Current => _generation == _engine._generation && !_engine.IsDisposed;
            private IWebBrowser Web => _engine.Web;

            public string Url => _engine.Url;
            public string Title => _engine.Title;
            public double Now => Environment.TickCount;
            public long HeapBytes => GC.GetTotalMemory(false);
            public void SetTitle(string title) => _engine.SetTitle(title);
            public void Console(int level, string text) =>
                _engine.Console(level switch { 0 => LogSeverity.Verbose, 2 => LogSeverity.Warning, 3 => LogSeverity.Error, _ => LogSeverity.Info }, text, _engine.Url, 0);
            public void Navigate(string url) { if (_engine.Resolve(url) is { } to) _engine.Navigate(to, false, true); }
            public string StorageGet(string key) => _engine._sessionStorage.TryGetValue(key, out var v) ? v : null;
            public void StorageSet(string key, string value) { if (value is null) _engine._sessionStorage.Remove(key); else _engine._sessionStorage[key] = value; }
            public void Fullscreen(bool on) => Web.DisplayHandler?.OnFullscreenModeChange(Web, _engine, on);

            public int SetTimeout(JsValue callback, double ms)
            {
                var generation = _generation;
                System.Threading.Timer timer = null;
                timer = new System.Threading.Timer(_ => Cef.Post(() =>
                {
                    timer.Dispose();
                    if (!Current) return;
                    try { _engine.Js.Invoke(callback); }
                    catch (Exception e) { _engine.Console(LogSeverity.Error, "Uncaught " + e.Message, _engine.Url, 0); }
                }), null, (int)Math.Max(0, ms), Timeout.Infinite);
                return timer.GetHashCode();
            }

            /// <summary>alert, confirm and prompt: the JsDialogHandler answers, or nothing is shown and the default stands.</summary>
            public string Dialog(int type, string message, string defaultText)
            {
                var callback = new Callbacks.JsDialogCallback();
                var suppress = false;
                // When no handler takes the dialog, this stub shows nothing, so alert returns at
                // once, confirm yields false and prompt yields null. CEF would show its default
                // dialog in that case unless the handler sets suppressMessage.
                if (Web.JsDialogHandler?.OnJSDialog(Web, _engine, _engine.Url, (CefJsDialogType)type, message, defaultText, callback, ref suppress) != true)
                    return type == 0 ? "" : null;
                var (ok, input) = callback.Wait(TimeSpan.FromSeconds(30));
                return ok ? input ?? "" : null;
            }

            public void Open(string url) => _engine.Popup(_engine.Resolve(url));

            /// <summary>There is no location device here: a granted request ends in "position unavailable".</summary>
            public void Locate(JsValue ok, JsValue fail)
            {
                var callback = new Callbacks.PermissionPromptCallback(result => Cef.Post(() =>
                {
                    if (!Current || fail is null || fail.IsNull()) return;
                    var code = result == PermissionRequestResult.Accept ? 2 : 1;
                    var error = _engine.Js.Evaluate($"({{ code: {code}, message: '{(code == 1 ? "User denied Geolocation" : "Position unavailable")}' }})");
                    try { _engine.Js.Invoke(fail, error); } catch (Exception e) when (e is Jint.Runtime.JavaScriptException) { }
                }));
                var origin = new Uri(_engine.Url).GetLeftPart(UriPartial.Authority);
                if (Web.PermissionHandler?.OnShowPermissionPrompt(Web, _engine, (ulong)Interlocked.Increment(ref _lastPrompt), origin, PermissionRequestType.Geolocation, callback) != true)
                    callback.Continue(PermissionRequestResult.Deny);
            }
        }

        // ---- DevTools ---------------------------------------------------------

        internal System.Text.Json.Nodes.JsonObject Evaluate(string expression, bool awaitPromise, bool returnByValue, string group)
        {
            JsValue value;
            try
            {
                value = Js.Evaluate(expression);
                if (awaitPromise) value = value.UnwrapIfPromise();
            }
            catch (Jint.Runtime.JavaScriptException e)
            {
                var description = e.Error.IsObject() && e.Error.AsObject().Get("stack") is { } stack && stack.IsString()
                    ? e.Error.AsObject().Get("name") + ": " + e.Error.AsObject().Get("message") + "\n" + stack.AsString()
                    : e.Message;
                var exception = new System.Text.Json.Nodes.JsonObject { ["description"] = description };
                if (e.Error.IsString()) exception["value"] = e.Error.AsString();
                return new() { ["exceptionDetails"] = new System.Text.Json.Nodes.JsonObject { ["text"] = "Uncaught", ["exception"] = exception } };
            }
            return new() { ["result"] = Describe(value, returnByValue, group) };
        }

        internal System.Text.Json.Nodes.JsonObject CallOn(string objectId, bool returnByValue) =>
            _objects.TryGetValue(objectId, out var value)
                ? new() { ["result"] = Describe(value, returnByValue) }
                : throw new InvalidOperationException("Could not find object with given id");

        /// <summary>Releases the handles made under this object group, and only those.</summary>
        internal void ReleaseObjects(string group)
        {
            foreach (var id in _objects.Keys.Where(k => k.StartsWith(group + "/", StringComparison.Ordinal)).ToList()) _objects.Remove(id);
        }

        private System.Text.Json.Nodes.JsonObject Describe(JsValue value, bool byValue, string group = "")
        {
            var result = new System.Text.Json.Nodes.JsonObject();
            if (value.IsUndefined()) { result["type"] = "undefined"; return result; }
            if (value.IsNumber() && (double.IsNaN(value.AsNumber()) || double.IsInfinity(value.AsNumber())))
            {
                result["type"] = "number";
                result["unserializableValue"] = double.IsNaN(value.AsNumber()) ? "NaN" : value.AsNumber() > 0 ? "Infinity" : "-Infinity";
                return result;
            }
            result["type"] = value.IsNull() ? "object" : value.IsString() ? "string" : value.IsNumber() ? "number" : value.IsBoolean() ? "boolean"
                : value.IsSymbol() ? "symbol" : value is Jint.Native.Function.Function ? "function" : value.IsBigInt() ? "bigint" : "object";
            if (value.IsBigInt()) { result["unserializableValue"] = value.ToString() + "n"; return result; }
            if (value.IsSymbol()) return result;
            if (value.IsObject() && !byValue)
            {
                var id = group + "/obj-" + Guid.NewGuid().ToString("N");
                _objects[id] = value;
                result["objectId"] = id;
                return result;
            }
            if (value is Jint.Native.Function.Function) return result;
            string json;
            try { json = Js.Invoke(Js.Evaluate("JSON.stringify"), value).ToString(); }
            catch (Jint.Runtime.JavaScriptException) { throw new InvalidOperationException("Object couldn't be returned by value"); }
            result["value"] = System.Text.Json.Nodes.JsonNode.Parse(json);
            return result;
        }

        // ---- host -------------------------------------------------------------

        public void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0) => _view.ShowDevTools(this);

        public void SetZoomLevel(double zoomLevel)
        {
            ZoomLevel = zoomLevel;
            _view.DocumentChanged();
        }

        /// <summary>
        /// Only the search term is kept in this stub, and the forward and matchCase arguments are
        /// ignored. There is no find-next step and no find result reporting, unlike CefSharp's
        /// Find, which searches in the given direction and case mode and reports matches through
        /// the find handler.
        /// </summary>
        internal void Find(string term, bool forward, bool matchCase)
        {
            FindTerm = string.IsNullOrEmpty(term) ? null : term;
            _view.DocumentChanged();
        }

        public void CloseBrowser(bool forceClose)
        {
            if (IsDisposed) return;
            var life = Web.LifeSpanHandler;
            if (life?.DoClose(Web, this) == true && !forceClose) return;
            life?.OnBeforeClose(Web, this);
            Dispose();
            _view.Closed();
        }

        /// <summary>
        /// An empty body in this stub, so nothing is muted, unlike CefSharp, where this mutes or
        /// unmutes the browser's audio output.
        /// </summary>
        public void SetAudioMuted(bool mute) { }
        /// <summary>
        /// An empty body in this stub, so focus is unchanged, unlike CefSharp, where this gives the
        /// browser focus or takes it away.
        /// </summary>
        public void SetFocus(bool focus) { }
        public void Invalidate(PaintElementType type) => _view.DocumentChanged();

        public IUrlRequest CreateUrlRequest(IRequest request, IUrlRequestClient client) => new Callbacks.UrlRequest(this, request, client);

        public void Dispose()
        {
            IsDisposed = true;
            _loading.Cancel();
        }
    }
}
