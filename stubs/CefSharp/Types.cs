// Stand-in for CefSharp: the enums, interfaces, data and callback types eldeDor calls, with the
// members its callers use. Written from those callers; Chromium itself is not here.
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;

namespace CefSharp
{
    public enum CefThreadIds { TID_UI, TID_FILE_BACKGROUND, TID_IO, TID_RENDERER }
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Fatal, Disable = 99 }
    public enum CefReturnValue { Cancel, Continue, ContinueAsync }
    public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }
    [Flags]
    public enum CefEventFlags { None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8, LeftMouseButton = 16, MiddleMouseButton = 32, RightMouseButton = 64, IsKeyPad = 512 }
    public enum CefMenuCommand { NoCommand = -1, Back = 100, Forward = 101, Reload = 102, StopLoad = 104, Copy = 111, CustomFirst = 26500, CustomLast = 28500 }
    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow, SaveToDisk, OffTheRecord, IgnoreAction }
    [Flags]
    public enum PermissionRequestType { None = 0, Geolocation = 1 << 9 }
    public enum PermissionRequestResult { Accept, Deny, Dismiss, Ignore }
    [Flags]
    public enum MediaAccessPermissionType { None = 0, DeviceAudioCapture = 1, DeviceVideoCapture = 2, DesktopAudioCapture = 4, DesktopVideoCapture = 8 }
    [Flags]
    public enum UrlRequestFlags { None = 0, SkipCache = 1, AllowStoredCredentials = 8 }
    public enum UrlRequestStatus { Unknown, Success, IoPending, Canceled, Failed }
    public enum CefTerminationStatus { AbnormalTermination, ProcessWasKilled, ProcessCrashed, OutOfMemory }
    public enum PaintElementType { View, Popup }
    public enum CefJsDialogType { Alert, Confirm, Prompt }
    public enum CefFileDialogMode { Open, OpenMultiple, OpenFolder, Save }
    public enum CefErrorCode
    {
        None = 0, Aborted = -3, FileNotFound = -6, TimedOut = -7, ConnectionClosed = -100, ConnectionReset = -101,
        ConnectionRefused = -102, NameNotResolved = -105, InternetDisconnected = -106, SslProtocolError = -107,
        ConnectionTimedOut = -118, BlockedByClient = -20, CertCommonNameInvalid = -200, CertDateInvalid = -201,
        CertAuthorityInvalid = -202, CertRevoked = -206, EmptyResponse = -324, TooManyRedirects = -310, UnknownUrlScheme = -302,
    }
    public enum DownloadInterruptReason
    {
        None = 0, FileFailed = 1, FileAccessDenied = 2, FileNoSpace = 3, FileNameTooLong = 5, FileTooLarge = 6, FileVirusInfected = 7,
        FileTransientError = 10, FileBlocked = 11, NetworkFailed = 20, NetworkTimeout = 21, NetworkDisconnected = 22, NetworkServerDown = 23,
        NetworkInvalidRequest = 24, ServerFailed = 30, ServerNoRange = 31, ServerBadContent = 33, ServerUnauthorized = 34,
        ServerCertProblem = 35, ServerForbidden = 36, ServerUnreachable = 37, UserShutdown = 41, Crash = 50,
    }

    public interface IWebBrowser : IDisposable
    {
        IRequestHandler RequestHandler { get; set; }
        ILoadHandler LoadHandler { get; set; }
        IDisplayHandler DisplayHandler { get; set; }
        ILifeSpanHandler LifeSpanHandler { get; set; }
        IDownloadHandler DownloadHandler { get; set; }
        IKeyboardHandler KeyboardHandler { get; set; }
        IJsDialogHandler JsDialogHandler { get; set; }
        IDialogHandler DialogHandler { get; set; }
        IContextMenuHandler MenuHandler { get; set; }
        IPermissionHandler PermissionHandler { get; set; }
        bool IsBrowserInitialized { get; }
        IBrowser GetBrowser();
        void LoadUrl(string url);
    }

    public interface IBrowser : IDisposable
    {
        bool IsDisposed { get; }
        bool IsPopup { get; }
        int Identifier { get; }
        IFrame MainFrame { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        IBrowserHost GetHost();
        void Reload(bool ignoreCache = false);
        void StopLoad();
        void GoBack();
        void GoForward();
    }

    public interface IBrowserHost : IDisposable
    {
        IRequestContext RequestContext { get; }
        void ShowDevTools(IWindowInfo windowInfo = null, int inspectElementAtX = 0, int inspectElementAtY = 0);
        void SetZoomLevel(double zoomLevel);
        void CloseBrowser(bool forceClose);
        void StartDownload(string url);
        void SetAudioMuted(bool mute);
        void SetFocus(bool focus);
        void Invalidate(PaintElementType type);
    }

    public interface IFrame : IDisposable
    {
        string Url { get; }
        bool IsMain { get; }
        bool IsValid { get; }
        IBrowser Browser { get; }
        void LoadUrl(string url);
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
        IUrlRequest CreateUrlRequest(IRequest request, IUrlRequestClient client);
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
        UrlRequestFlags Flags { get; set; }
        NameValueCollection Headers { get; set; }
    }

    public interface IResponse
    {
        int StatusCode { get; }
        string MimeType { get; }
        NameValueCollection Headers { get; }
    }

    public interface IUrlRequest : IDisposable
    {
        UrlRequestStatus RequestStatus { get; }
        IResponse Response { get; }
    }

    public interface IUrlRequestClient
    {
        void OnDownloadData(IUrlRequest request, Stream data);
        void OnRequestComplete(IUrlRequest request);
        bool GetAuthCredentials(bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
    }

    public interface IRequestContext : IDisposable
    {
        bool SetContentSetting(string requestingUrl, string topLevelUrl, Enums.ContentSettingTypes contentType, Enums.ContentSettingValues value);
        Enums.ContentSettingValues GetContentSetting(string requestingUrl, string topLevelUrl, Enums.ContentSettingTypes contentType);
        void ClearCertificateExceptions(ICompletionCallback callback);
        void CloseAllConnections(ICompletionCallback callback);
    }

    public interface ICompletionCallback : IDisposable { void OnComplete(); }
    public interface ICallback : IDisposable { bool IsDisposed { get; } void Continue(); void Cancel(); }
    public interface IRequestCallback : IDisposable { bool IsDisposed { get; } void Continue(bool allow); void Cancel(); }
    public interface IAuthCallback : IDisposable { bool IsDisposed { get; } void Continue(string username, string password); void Cancel(); }
    public interface IPermissionPromptCallback : IDisposable { bool IsDisposed { get; } void Continue(PermissionRequestResult result); }
    public interface IBeforeDownloadCallback : IDisposable { bool IsDisposed { get; } void Continue(string downloadPath, bool showDialog); }
    public interface IDownloadItemCallback : IDisposable { bool IsDisposed { get; } void Cancel(); void Pause(); void Resume(); }
    public interface IJsDialogCallback : IDisposable { bool IsDisposed { get; } void Continue(bool success, string userInput); void Continue(bool success); }
    public interface IFileDialogCallback : IDisposable { bool IsDisposed { get; } void Continue(List<string> files); void Cancel(); }
    public interface IMediaAccessCallback : IDisposable { bool IsDisposed { get; } void Continue(MediaAccessPermissionType allowedPermissions); void Cancel(); }
    public interface ISelectClientCertificateCallback : IDisposable { void Select(X509Certificate2 cert); }
    public interface ISslInfo { X509Certificate2 X509Certificate { get; } }
    public interface IWindowInfo { }
    public interface IPopupFeatures { }
    public interface IBrowserSettings : IDisposable { int WindowlessFrameRate { get; set; } }
    public interface IResourceHandler : IDisposable { }
    public interface IResourceRequestHandler : IDisposable { }

    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public interface IContextMenuParams
    {
        string LinkUrl { get; }
        string FrameUrl { get; }
        string PageUrl { get; }
        int XCoord { get; }
        int YCoord { get; }
    }

    public interface IMenuModel
    {
        int Count { get; }
        bool InsertItemAt(int index, CefMenuCommand commandId, string label);
        bool InsertSeparatorAt(int index);
        bool AddItem(CefMenuCommand commandId, string label);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
        bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        bool OnSelectClientCertificate(IWebBrowser chromiumWebBrowser, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        void OnRenderViewReady(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage);
        void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface ILoadHandler
    {
        void OnFrameLoadStart(IWebBrowser chromiumWebBrowser, FrameLoadStartEventArgs frameLoadStartArgs);
        void OnFrameLoadEnd(IWebBrowser chromiumWebBrowser, FrameLoadEndEventArgs frameLoadEndArgs);
        void OnLoadingStateChange(IWebBrowser chromiumWebBrowser, LoadingStateChangedEventArgs loadingStateChangedArgs);
        void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs loadErrorArgs);
    }

    public interface IDisplayHandler
    {
        void OnAddressChanged(IWebBrowser chromiumWebBrowser, AddressChangedEventArgs addressChangedArgs);
        void OnTitleChanged(IWebBrowser chromiumWebBrowser, TitleChangedEventArgs titleChangedArgs);
        void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls);
        void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen);
        bool OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
        bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText, bool isReload, IJsDialogCallback callback);
    }

    public interface IDialogHandler
    {
        bool OnFileDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, CefFileDialogMode mode, string title, string defaultFilePath, IReadOnlyCollection<string> acceptFilters, IReadOnlyCollection<string> acceptExtensions, IReadOnlyCollection<string> acceptDescriptions, IFileDialogCallback callback);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
    }

    public interface IPermissionHandler
    {
        bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions, IPermissionPromptCallback callback);
        void OnDismissPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId, PermissionRequestResult result);
        bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions, IMediaAccessCallback callback);
    }

    public interface IRenderHandler : IDisposable
    {
        Structs.Rect GetViewRect();
        void OnPaint(PaintElementType type, Structs.Rect dirtyRect, IntPtr buffer, int width, int height);
    }

    /// <summary>A download as the handlers see it.</summary>
    public sealed class DownloadItem
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public string OriginalUrl { get; set; }
        public string SuggestedFileName { get; set; }
        public string FullPath { get; set; }
        public string MimeType { get; set; }
        public long ReceivedBytes { get; set; }
        public long TotalBytes { get; set; }
        public bool IsValid { get; set; } = true;
        public bool IsInProgress { get; set; }
        public bool IsComplete { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsInterrupted { get; set; }
        public DownloadInterruptReason InterruptReason { get; set; }
        internal DownloadItem Copy() => (DownloadItem)MemberwiseClone();
    }

    public sealed class AddressChangedEventArgs(IBrowser browser, string address) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public string Address { get; } = address;
    }

    public sealed class TitleChangedEventArgs(string title) : EventArgs
    {
        public string Title { get; } = title;
    }

    public sealed class LoadingStateChangedEventArgs(IBrowser browser, bool canGoBack, bool canGoForward, bool isLoading) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public bool CanGoBack { get; } = canGoBack;
        public bool CanGoForward { get; } = canGoForward;
        public bool IsLoading { get; } = isLoading;
        public bool CanReload { get; } = !isLoading;
    }

    public sealed class ConsoleMessageEventArgs(IBrowser browser, LogSeverity level, string message, string source, int line) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public LogSeverity Level { get; } = level;
        public string Message { get; } = message;
        public string Source { get; } = source;
        public int Line { get; } = line;
    }

    public sealed class FrameLoadStartEventArgs(IBrowser browser, IFrame frame) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public IFrame Frame { get; } = frame;
        public string Url { get; } = frame.Url;
    }

    public sealed class FrameLoadEndEventArgs(IBrowser browser, IFrame frame, int httpStatusCode) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public IFrame Frame { get; } = frame;
        public string Url { get; } = frame.Url;
        public int HttpStatusCode { get; } = httpStatusCode;
    }

    public sealed class LoadErrorEventArgs(IBrowser browser, IFrame frame, CefErrorCode errorCode, string errorText, string failedUrl) : EventArgs
    {
        public IBrowser Browser { get; } = browser;
        public IFrame Frame { get; } = frame;
        public CefErrorCode ErrorCode { get; } = errorCode;
        public string ErrorText { get; } = errorText;
        public string FailedUrl { get; } = failedUrl;
    }

    /// <summary>A custom scheme and the factory that answers it.</summary>
    public sealed class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public bool IsStandard { get; set; }
        public bool IsSecure { get; set; }
        public bool IsLocal { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public class CefSettingsBase
    {
        internal readonly List<CefCustomScheme> Schemes = [];
        public string CachePath { get; set; }
        public string LogFile { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public void RegisterScheme(CefCustomScheme scheme) => Schemes.Add(scheme);
    }

    public sealed class BrowserSettings(bool autoDispose = false) : IBrowserSettings
    {
        public bool AutoDispose { get; } = autoDispose;
        public int WindowlessFrameRate { get; set; } = 30;
        /// <summary>
        /// Dispose does nothing in this stub, while CefSharp's BrowserSettings releases the native
        /// settings object it wraps.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Request : IRequest
    {
        public string Url { get; set; } = "";
        public string Method { get; set; } = "GET";
        public UrlRequestFlags Flags { get; set; }
        public NameValueCollection Headers { get; set; } = new();
        public static IRequest Create() => new Request();
    }

    /// <summary>Base of the resource handlers a scheme factory returns: the handler fills in the response and continues.</summary>
    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType = "text/html", Stream stream = null, bool autoDisposeStream = false)
        {
            MimeType = mimeType;
            Stream = stream;
            AutoDisposeStream = autoDisposeStream;
        }

        public int StatusCode { get; set; } = 200;
        public string StatusText { get; set; } = "OK";
        public string MimeType { get; set; }
        public Stream Stream { get; set; }
        public bool AutoDisposeStream { get; set; }
        public NameValueCollection Headers { get; set; } = new();

        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            callback.Continue();
            return CefReturnValue.Continue;
        }

        public virtual void Dispose()
        {
            if (AutoDisposeStream) Stream?.Dispose();
        }
    }

    /// <summary>Base of a client for requests made with <see cref="IFrame.CreateUrlRequest"/>.</summary>
    public abstract class UrlRequestClient : IUrlRequestClient
    {
        void IUrlRequestClient.OnDownloadData(IUrlRequest request, Stream data) => OnDownloadData(request, data);
        void IUrlRequestClient.OnRequestComplete(IUrlRequest request) => OnRequestComplete(request);
        bool IUrlRequestClient.GetAuthCredentials(bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback) =>
            GetAuthCredentials(isProxy, host, port, realm, scheme, callback);

        protected virtual void OnDownloadData(IUrlRequest request, Stream data) { }
        protected virtual void OnRequestComplete(IUrlRequest request) { }
        protected virtual bool GetAuthCredentials(bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback) => false;
    }

    public static class WebBrowserExtensions
    {
        public static void LoadHtml(this IWebBrowser browser, string html) =>
            browser.LoadUrl("data:text/html;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html)));

        /// <summary>
        /// The findNext argument is ignored in this stub, while CefSharp passes it to Chromium to
        /// mark the call as a continuation of the current search. The cast means any IBrowser that
        /// is not an Internals.Engine throws InvalidCastException here.
        /// </summary>
        public static void Find(this IBrowser browser, string searchText, bool forward, bool matchCase, bool findNext) =>
            ((Internals.Engine)browser).Find(searchText, forward, matchCase);

        /// <summary>
        /// The clearSelection argument is ignored in this stub, while CefSharp uses it to decide
        /// whether the current selection is cleared when finding stops. Stopping is done by calling
        /// Find with null search text.
        /// </summary>
        public static void StopFinding(this IBrowser browser, bool clearSelection) =>
            ((Internals.Engine)browser).Find(null, true, false);

        public static DevTools.DevToolsClient GetDevToolsClient(this IBrowser browser) =>
            new((Internals.Engine)browser);

        /// <summary>
        /// This stub goes straight to the main frame, without the check CefSharp makes that throws
        /// when the browser is not yet initialized.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script) =>
            browser.GetBrowser().MainFrame.ExecuteJavaScriptAsync(script);
    }
}

namespace CefSharp.Structs
{
    public readonly struct Rect(int x, int y, int width, int height)
    {
        public int X { get; } = x;
        public int Y { get; } = y;
        public int Width { get; } = width;
        public int Height { get; } = height;
    }
}

namespace CefSharp.Enums
{
    public enum ContentSettingTypes { Geolocation = 5 }
    public enum ContentSettingValues { Default, Allow, Block, Ask }
}

namespace CefSharp.Callback
{
    public sealed class NoOpCompletionCallback : ICompletionCallback
    {
        public void OnComplete() { }
        public void Dispose() { }
    }
}
