// Stand-in for CefSharp: the callback objects the engine hands to the project's handlers, the
// URL request behind IFrame.CreateUrlRequest, and the DevTools client.
using System.Collections.Specialized;
using System.Text.Json.Nodes;
using CefSharp.Internals;

namespace CefSharp.Internals.Callbacks
{
    internal abstract class Once : IDisposable
    {
        public bool IsDisposed { get; private set; }
        public void Dispose() => IsDisposed = true;
    }

    internal sealed class Callback : Once, ICallback
    {
        /// <summary>
        /// Continue and Cancel do nothing in this stub. In CefSharp they resume or cancel the
        /// pending request.
        /// </summary>
        public void Continue() { }
        public void Cancel() { }
    }

    internal sealed class RequestCallback : Once, IRequestCallback
    {
        private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task<bool> Answer => _answer.Task;
        public void Continue(bool allow) => _answer.TrySetResult(allow);
        public void Cancel() => _answer.TrySetResult(false);
    }

    internal sealed class SslInfo(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate) : ISslInfo
    {
        public System.Security.Cryptography.X509Certificates.X509Certificate2 X509Certificate { get; } = certificate;
    }

    internal sealed class BeforeDownloadCallback : Once, IBeforeDownloadCallback
    {
        private readonly TaskCompletionSource<string> _path = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task<string> Path => _path.Task;
        public void Continue(string downloadPath, bool showDialog) => _path.TrySetResult(downloadPath ?? "");
    }

    internal sealed class DownloadItemCallback : Once, IDownloadItemCallback
    {
        internal volatile bool Cancelled;
        public void Cancel() => Cancelled = true;
        /// <summary>
        /// Pause and Resume do nothing in this stub. In CefSharp they pause and resume the
        /// download.
        /// </summary>
        public void Pause() { }
        public void Resume() { }
    }

    internal sealed class JsDialogCallback : Once, IJsDialogCallback
    {
        private readonly TaskCompletionSource<(bool, string)> _answer = new();
        public void Continue(bool success, string userInput) => _answer.TrySetResult((success, userInput));
        public void Continue(bool success) => _answer.TrySetResult((success, null));
        internal (bool, string) Wait(TimeSpan limit) => _answer.Task.Wait(limit) ? _answer.Task.Result : (false, null);
    }

    internal sealed class PermissionPromptCallback(Action<PermissionRequestResult> answer) : Once, IPermissionPromptCallback
    {
        private int _answered;
        public void Continue(PermissionRequestResult result) { if (Interlocked.Exchange(ref _answered, 1) == 0) answer(result); }
    }

    internal sealed class Response(int status, string mime, NameValueCollection headers) : IResponse
    {
        public int StatusCode { get; } = status;
        public string MimeType { get; } = mime;
        public NameValueCollection Headers { get; } = headers;
    }

    /// <summary>A request made from a frame: fetched the way a page is, the body handed to the client.</summary>
    internal sealed class UrlRequest : IUrlRequest
    {
        internal UrlRequest(Engine engine, IRequest request, IUrlRequestClient client)
        {
            RequestStatus = UrlRequestStatus.IoPending;
            Cef.Post(async () =>
            {
                try
                {
                    var fetched = await engine.FetchAsync(request.Url, CancellationToken.None);
                    var body = fetched.Body ?? await fetched.Pending.Content.ReadAsByteArrayAsync();
                    Response = new Response(fetched.Status, fetched.Mime, fetched.Headers);
                    client.OnDownloadData(this, new MemoryStream(body));
                    RequestStatus = UrlRequestStatus.Success;
                }
                catch (Exception)
                {
                    RequestStatus = UrlRequestStatus.Failed;
                }
                client.OnRequestComplete(this);
            });
        }

        public UrlRequestStatus RequestStatus { get; private set; }
        public IResponse Response { get; private set; }
        public void Dispose() { }
    }
}

namespace CefSharp.DevTools
{
    public sealed class DevToolsMethodResponse
    {
        public bool Success { get; set; }
        public string ResponseAsJsonString { get; set; }
        public int MessageId { get; set; }
    }

    /// <summary>Answers the DevTools methods the headless host sends, from the page's script engine and view.</summary>
    public sealed class DevToolsClient : IDisposable
    {
        private readonly Engine _engine;
        private int _lastId;

        internal DevToolsClient(Engine engine) => _engine = engine;

        public bool CaptureSyncContext { get; set; } = true;

        public Task<DevToolsMethodResponse> ExecuteDevToolsMethodAsync(string method, IDictionary<string, object> parameters = null)
        {
            var answer = new TaskCompletionSource<DevToolsMethodResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            var id = Interlocked.Increment(ref _lastId);
            Cef.Post(() =>
            {
                try
                {
                    var result = Answer(method, parameters ?? new Dictionary<string, object>());
                    answer.TrySetResult(new() { Success = true, MessageId = id, ResponseAsJsonString = result.ToJsonString() });
                }
                catch (Exception e)
                {
                    answer.TrySetResult(new() { Success = false, MessageId = id, ResponseAsJsonString = new JsonObject { ["code"] = -32000, ["message"] = e.Message }.ToJsonString() });
                }
            });
            return answer.Task;
        }

        private JsonObject Answer(string method, IDictionary<string, object> p)
        {
            T Get<T>(string key, T fallback) => p.TryGetValue(key, out var v) && v is T t ? t : fallback;
            if (_engine.IsDisposed) throw new InvalidOperationException("Navigate cancelled: the BrowserClient is gone");
            switch (method)
            {
                case "Runtime.evaluate":
                    return _engine.Evaluate(Get("expression", ""), Get("awaitPromise", false), Get("returnByValue", false), Get("objectGroup", ""));
                case "Runtime.callFunctionOn":
                    return _engine.CallOn(Get("objectId", ""), Get("returnByValue", false));
                case "Runtime.releaseObjectGroup":
                    _engine.ReleaseObjects(Get("objectGroup", ""));
                    return new JsonObject();
                case "Emulation.setFocusEmulationEnabled":
                    return new JsonObject();
                case "Page.captureScreenshot":
                    var frame = Snapshot.Take(_engine) ?? throw new InvalidOperationException("Unable to capture screenshot");
                    using (frame)
                    using (var png = new MemoryStream())
                    {
                        frame.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        return new JsonObject { ["data"] = Convert.ToBase64String(png.ToArray()) };
                    }
                default:
                    // Here any method not listed fails. Chromium's DevTools answers the whole
                    // protocol.
                    throw new InvalidOperationException("'" + method + "' wasn't found");
            }
        }

        public void Dispose() { }
    }
}
