// Stand-in for CefSharp: the runtime (Cef), request contexts and the handler base classes.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using CefSharp.Enums;

namespace CefSharp
{
    /// <summary>The runtime: the registered schemes, and one engine thread on which handlers are called.</summary>
    public static class Cef
    {
        private static Thread _thread;
        private static BlockingCollection<(SendOrPostCallback Work, object State)> _queue;
        internal static readonly Dictionary<string, ISchemeHandlerFactory> Schemes = new(StringComparer.OrdinalIgnoreCase);
        internal static CefSettingsBase Settings { get; private set; }

        public static bool? IsInitialized { get; private set; }
        /// <summary>
        /// These are fixed text in this stub. CefSharp reports the real Chromium and CEF versions.
        /// </summary>
        public static string ChromiumVersion => "stand-in";
        public static string CefVersion => "stand-in";
        public static TaskFactory UIThreadTaskFactory { get; private set; } = new(TaskScheduler.Default);

        public static bool Initialize(CefSettingsBase settings)
        {
            if (IsInitialized == true) throw new InvalidOperationException("Cef.Initialize may only be called once.");
            Settings = settings;
            foreach (var scheme in settings.Schemes) Schemes[scheme.SchemeName] = scheme.SchemeHandlerFactory;
            _queue = new();
            using var ready = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new EngineContext());
                UIThreadTaskFactory = new TaskFactory(TaskScheduler.FromCurrentSynchronizationContext());
                ready.Set();
                foreach (var (work, state) in _queue.GetConsumingEnumerable())
                    try { work(state); } catch (Exception e) { System.Diagnostics.Trace.WriteLine("cef stand-in: " + e); }
            }) { IsBackground = true, Name = "CEF UI (stand-in)" };
            _thread.Start();
            ready.Wait();
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Here Shutdown only stops taking queued work. CefSharp's Shutdown closes the browsers and
        /// shuts CEF down.
        /// </summary>
        public static void Shutdown()
        {
            IsInitialized = false;
            _queue?.CompleteAdding();
        }

        /// <summary>
        /// The thread id is ignored, so every id means the one engine thread. CefSharp tells its
        /// UI, IO and other threads apart.
        /// </summary>
        public static bool CurrentlyOnThread(CefThreadIds threadId) => Thread.CurrentThread == _thread;

        public static IRequestContext GetGlobalRequestContext() => RequestContext.Global;

        /// <summary>Runs work on the engine thread, or on the pool before Initialize.</summary>
        internal static void Post(Action work)
        {
            if (_queue is { IsAddingCompleted: false }) try { _queue.Add((_ => work(), null)); return; } catch (InvalidOperationException) { }
            Task.Run(work);
        }

        private sealed class EngineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                try { _queue.Add((d, state)); } catch (InvalidOperationException) { ThreadPool.QueueUserWorkItem(s => d(s), state); }
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == _thread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    /// <summary>Cookies, content settings and certificate exceptions; a context with an empty cache path shares nothing with the global one.</summary>
    public sealed class RequestContext : IRequestContext
    {
        internal static readonly RequestContext Global = new(null);
        private readonly ConcurrentDictionary<(string, string, ContentSettingTypes), ContentSettingValues> _settings = new();
        internal readonly ConcurrentDictionary<string, bool> CertificateExceptions = new(StringComparer.OrdinalIgnoreCase);
        internal readonly System.Net.CookieContainer Cookies = new();

        private RequestContext(string cachePath) => CachePath = cachePath;

        internal string CachePath { get; }

        public static RequestContextBuilder Configure() => new();

        public bool SetContentSetting(string requestingUrl, string topLevelUrl, ContentSettingTypes contentType, ContentSettingValues value)
        {
            _settings[(requestingUrl ?? "", topLevelUrl ?? "", contentType)] = value;
            return true;
        }

        public ContentSettingValues GetContentSetting(string requestingUrl, string topLevelUrl, ContentSettingTypes contentType) =>
            _settings.TryGetValue((requestingUrl ?? "", topLevelUrl ?? "", contentType), out var value) ? value : ContentSettingValues.Default;

        public void ClearCertificateExceptions(ICompletionCallback callback)
        {
            CertificateExceptions.Clear();
            callback?.OnComplete();
        }

        /// <summary>
        /// This completes at once without closing anything. CefSharp closes the context's open
        /// connections first.
        /// </summary>
        public void CloseAllConnections(ICompletionCallback callback) => callback?.OnComplete();

        public void Dispose() { }

        public sealed class RequestContextBuilder
        {
            private string _cachePath;
            public RequestContextBuilder WithCachePath(string cachePath) { _cachePath = cachePath; return this; }
            public IRequestContext Create() => new RequestContext(_cachePath);
        }
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        bool IRequestHandler.OnBeforeBrowse(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool userGesture, bool isRedirect) => OnBeforeBrowse(w, b, f, r, userGesture, isRedirect);
        bool IRequestHandler.OnOpenUrlFromTab(IWebBrowser w, IBrowser b, IFrame f, string url, WindowOpenDisposition d, bool userGesture) => OnOpenUrlFromTab(w, b, f, url, d, userGesture);
        /// <summary>
        /// Resource handlers, auth credentials, client certificates, render-view-ready and
        /// document-available cannot be overridden in this stub. CefSharp's RequestHandler exposes
        /// them as protected virtual methods.
        /// </summary>
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser w, IBrowser b, IFrame f, IRequest r, bool isNavigation, bool isDownload, string initiator, ref bool disable) => null;
        bool IRequestHandler.GetAuthCredentials(IWebBrowser w, IBrowser b, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback) => false;
        bool IRequestHandler.OnCertificateError(IWebBrowser w, IBrowser b, CefErrorCode e, string url, ISslInfo ssl, IRequestCallback callback) => OnCertificateError(w, b, e, url, ssl, callback);
        bool IRequestHandler.OnSelectClientCertificate(IWebBrowser w, IBrowser b, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback) => false;
        void IRequestHandler.OnRenderViewReady(IWebBrowser w, IBrowser b) { }
        void IRequestHandler.OnRenderProcessTerminated(IWebBrowser w, IBrowser b, CefTerminationStatus s, int code, string message) => OnRenderProcessTerminated(w, b, s, code, message);
        void IRequestHandler.OnDocumentAvailableInMainFrame(IWebBrowser w, IBrowser b) { }

        protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect) => false;
        protected virtual bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture) => false;
        protected virtual bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback) => false;
        protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage) { }
    }

    public class LoadHandler : ILoadHandler
    {
        void ILoadHandler.OnFrameLoadStart(IWebBrowser w, FrameLoadStartEventArgs e) => OnFrameLoadStart(w, e);
        void ILoadHandler.OnFrameLoadEnd(IWebBrowser w, FrameLoadEndEventArgs e) => OnFrameLoadEnd(w, e);
        void ILoadHandler.OnLoadingStateChange(IWebBrowser w, LoadingStateChangedEventArgs e) => OnLoadingStateChange(w, e);
        void ILoadHandler.OnLoadError(IWebBrowser w, LoadErrorEventArgs e) => OnLoadError(w, e);

        protected virtual void OnFrameLoadStart(IWebBrowser chromiumWebBrowser, FrameLoadStartEventArgs frameLoadStartArgs) { }
        protected virtual void OnFrameLoadEnd(IWebBrowser chromiumWebBrowser, FrameLoadEndEventArgs frameLoadEndArgs) { }
        protected virtual void OnLoadingStateChange(IWebBrowser chromiumWebBrowser, LoadingStateChangedEventArgs loadingStateChangedArgs) { }
        protected virtual void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs loadErrorArgs) { }
    }

    public class DisplayHandler : IDisplayHandler
    {
        void IDisplayHandler.OnAddressChanged(IWebBrowser w, AddressChangedEventArgs e) => OnAddressChanged(w, e);
        void IDisplayHandler.OnTitleChanged(IWebBrowser w, TitleChangedEventArgs e) => OnTitleChanged(w, e);
        void IDisplayHandler.OnFaviconUrlChange(IWebBrowser w, IBrowser b, IList<string> urls) => OnFaviconUrlChange(w, b, urls);
        void IDisplayHandler.OnFullscreenModeChange(IWebBrowser w, IBrowser b, bool fullscreen) => OnFullscreenModeChange(w, b, fullscreen);
        bool IDisplayHandler.OnConsoleMessage(IWebBrowser w, ConsoleMessageEventArgs e) => OnConsoleMessage(w, e);

        protected virtual void OnAddressChanged(IWebBrowser chromiumWebBrowser, AddressChangedEventArgs addressChangedArgs) { }
        protected virtual void OnTitleChanged(IWebBrowser chromiumWebBrowser, TitleChangedEventArgs titleChangedArgs) { }
        protected virtual void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls) { }
        protected virtual void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen) { }
        protected virtual bool OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs) => false;
    }

    public class LifeSpanHandler : ILifeSpanHandler
    {
        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser w, IBrowser b, IFrame f, string url, string name, WindowOpenDisposition d, bool userGesture, IPopupFeatures features, IWindowInfo info, IBrowserSettings settings, ref bool noJavascriptAccess, out IWebBrowser newBrowser) =>
            OnBeforePopup(w, b, f, url, name, d, userGesture, features, info, settings, ref noJavascriptAccess, out newBrowser);
        void ILifeSpanHandler.OnAfterCreated(IWebBrowser w, IBrowser b) => OnAfterCreated(w, b);
        bool ILifeSpanHandler.DoClose(IWebBrowser w, IBrowser b) => DoClose(w, b);
        void ILifeSpanHandler.OnBeforeClose(IWebBrowser w, IBrowser b) => OnBeforeClose(w, b);

        protected virtual bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            return false;
        }
        protected virtual void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        protected virtual bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => false;
        protected virtual void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
    }

    public class DownloadHandler : IDownloadHandler
    {
        bool IDownloadHandler.CanDownload(IWebBrowser w, IBrowser b, string url, string method) => CanDownload(w, b, url, method);
        bool IDownloadHandler.OnBeforeDownload(IWebBrowser w, IBrowser b, DownloadItem item, IBeforeDownloadCallback callback) => OnBeforeDownload(w, b, item, callback);
        void IDownloadHandler.OnDownloadUpdated(IWebBrowser w, IBrowser b, DownloadItem item, IDownloadItemCallback callback) => OnDownloadUpdated(w, b, item, callback);

        protected virtual bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod) => true;
        protected virtual bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback) => false;
        protected virtual void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback) { }
    }

    public class JsDialogHandler : IJsDialogHandler
    {
        bool IJsDialogHandler.OnJSDialog(IWebBrowser w, IBrowser b, string origin, CefJsDialogType type, string text, string prompt, IJsDialogCallback callback, ref bool suppress) => OnJSDialog(w, b, origin, type, text, prompt, callback, ref suppress);
        bool IJsDialogHandler.OnBeforeUnloadDialog(IWebBrowser w, IBrowser b, string text, bool isReload, IJsDialogCallback callback) => OnBeforeUnloadDialog(w, b, text, isReload, callback);

        protected virtual bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage) => false;
        protected virtual bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback) => false;
    }

    public class DialogHandler : IDialogHandler
    {
        bool IDialogHandler.OnFileDialog(IWebBrowser w, IBrowser b, CefFileDialogMode mode, string title, string path, IReadOnlyCollection<string> filters, IReadOnlyCollection<string> extensions, IReadOnlyCollection<string> descriptions, IFileDialogCallback callback) =>
            OnFileDialog(w, b, mode, title, path, filters, extensions, descriptions, callback);

        protected virtual bool OnFileDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFileDialogMode mode, string title, string defaultFilePath, IReadOnlyCollection<string> acceptFilters, IReadOnlyCollection<string> acceptExtensions, IReadOnlyCollection<string> acceptDescriptions, IFileDialogCallback callback) => false;
    }

    public class ContextMenuHandler : IContextMenuHandler
    {
        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser w, IBrowser b, IFrame f, IContextMenuParams p, IMenuModel m) => OnBeforeContextMenu(w, b, f, p, m);
        bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser w, IBrowser b, IFrame f, IContextMenuParams p, CefMenuCommand c, CefEventFlags e) => OnContextMenuCommand(w, b, f, p, c, e);

        protected virtual void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model) { }
        protected virtual bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags) => false;
    }

    public class PermissionHandler : IPermissionHandler
    {
        bool IPermissionHandler.OnShowPermissionPrompt(IWebBrowser w, IBrowser b, ulong id, string origin, PermissionRequestType type, IPermissionPromptCallback callback) => OnShowPermissionPrompt(w, b, id, origin, type, callback);
        void IPermissionHandler.OnDismissPermissionPrompt(IWebBrowser w, IBrowser b, ulong id, PermissionRequestResult result) => OnDismissPermissionPrompt(w, b, id, result);
        bool IPermissionHandler.OnRequestMediaAccessPermission(IWebBrowser w, IBrowser b, IFrame f, string origin, MediaAccessPermissionType type, IMediaAccessCallback callback) => OnRequestMediaAccessPermission(w, b, f, origin, type, callback);

        protected virtual bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions, IPermissionPromptCallback callback) => false;
        protected virtual void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, PermissionRequestResult result) { }
        protected virtual bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback) => false;
    }
}

namespace CefSharp.WinForms.Handler
{
    public class DisplayHandler : CefSharp.Handler.DisplayHandler { }
    public class LoadHandler : CefSharp.Handler.LoadHandler { }

    /// <summary>Hosts each popup in a <see cref="Host.ChromiumHostControl"/> and hands it to the callback given with OnPopupCreated.</summary>
    public class LifeSpanHandler : CefSharp.Handler.LifeSpanHandler
    {
        private Action<Host.ChromiumHostControl, string> _created;
        private readonly Action<Host.ChromiumHostControl> _destroyed;

        public LifeSpanHandler(Action<Host.ChromiumHostControl> onPopupDestroyed = null) => _destroyed = onPopupDestroyed;

        public LifeSpanHandler OnPopupCreated(Action<Host.ChromiumHostControl, string> onPopupCreated)
        {
            _created = onPopupCreated;
            return this;
        }

        protected override bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // A control made on the engine thread would install the WinForms context there in place
            // of the engine's own, and the engine's awaits would wait for a message loop it has not.
            var engineContext = SynchronizationContext.Current;
            var control = new Host.ChromiumHostControl(chromiumWebBrowser, this);
            SynchronizationContext.SetSynchronizationContext(engineContext);
            newBrowser = null;
            _created?.Invoke(control, targetUrl);
            control.Start(targetUrl);
            return false;
        }

        protected override bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
            if (browser.IsPopup && Host.ChromiumHostControl.FromBrowser(browser) is { } control)
                _destroyed?.Invoke(control);
            return false;
        }
    }
}
