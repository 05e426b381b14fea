/*
 * Runs one off-screen Chromium page and exposes its status, console, frames, script evaluation and
 * screenshots. Create builds the instance and Start wires the render sink and client handlers
 * before asking for the browser; browser events then arrive through the Note methods, which change
 * state under _gate through Mutate and raise Changed outside the lock. Commands wait for creation
 * through CreatedAsync, take the DevTools client, and run each protocol call through GuardAsync,
 * which races the call against a deadline and an abort signal that AbortPending fires on crash or
 * close. CloseAsync starts the teardown once and hands every caller the same task.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Timer = System.Threading.Timer;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.OffScreen;
using eldeDor.App;

namespace eldeDor.Headless;

/// <summary>
/// One off-screen CefSharp browser in its own request context, with nothing
/// cached to disk.
///
/// Status fields, the console ring and the heap reading are kept under one
/// lock; scripts and screenshots go through the browser's DevTools client,
/// and every failure comes back as a structured error.
/// </summary>
internal sealed class Instance
{
    /// <summary>
    /// Used both as the heap polling period and as the deadline for each single heap reading, so a
    /// slow reading never overlaps the next tick by more than one period.
    /// </summary>
    private static readonly TimeSpan HeapInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Bounds each of the two waits in CloseCoreAsync (for creation, then for the browser's closed
    /// notification), so a close can take up to about ten seconds before teardown continues
    /// regardless.
    /// </summary>
    private static readonly TimeSpan CloseWait = TimeSpan.FromSeconds(5);
    private const int ConsoleLimit = 1000;
    /// <summary>
    /// The wait for browser creation in NavigateAsync, and the whole time budget of
    /// ScreenshotAsync, including that creation wait.
    /// </summary>
    private const int EngineWaitMs = 30_000;
    /// <summary>
    /// Prefix of the per-call object group names in EvalAsync; the third evaluation, for example,
    /// uses this prefix followed by "-3".
    /// </summary>
    private const string EvalGroup = "eldedor-eval";

    private readonly FrameSink _sink;
    private readonly object _gate = new();
    /// <summary>
    /// Counter that gives each evaluation its own object group suffix; it is advanced with
    /// Interlocked because evaluations can run at the same time.
    /// </summary>
    private int _evals;
    /// <summary>
    /// Ring of retained console entries, oldest first, trimmed to ConsoleLimit in NoteConsole.
    /// </summary>
    private readonly Queue<ConsoleEntry> _console = new();
    /// <summary>
    /// Abort signals of the GuardAsync calls now in flight; AbortPending completes and clears them
    /// all at once.
    /// </summary>
    private readonly HashSet<TaskCompletionSource> _aborts = new();
    /// <summary>
    /// Completed with the browser by NoteCreated, including when a close raced creation, so waiters
    /// in CreatedAsync and CloseCoreAsync are released in both cases.
    /// </summary>
    private readonly TaskCompletionSource<IBrowser> _created = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed by NoteBrowserClosed; CloseCoreAsync waits on it after forcing the browser closed.
    /// </summary>
    private readonly TaskCompletionSource _browserGone = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private ChromiumWebBrowser _web;
    private IRequestContext _context;
    private IBrowser _browser;
    private DevToolsClient _devTools;
    private Timer _heapTimer;
    /// <summary>
    /// 1 while a heap reading is under way, 0 otherwise; PollHeap uses it to skip a timer tick that
    /// arrives during a slow reading.
    /// </summary>
    private int _heapBusy;
    /// <summary>
    /// Non-null from the moment CloseAsync first runs and never reset; most Note methods and
    /// commands check it to stop acting on an instance being torn down.
    /// </summary>
    private TaskCompletionSource _closing;
    /// <summary>
    /// Sequence number for the next console entry; numbers start at 1 and keep rising even after
    /// old entries are dropped from the ring.
    /// </summary>
    private long _nextSeq = 1;

    internal DateTime OpenedUtc { get; } = DateTime.UtcNow;

    private Instance(string id, OpenRequest request)
    {
        Id = id;
        Label = request.Label;
        Width = request.Width;
        Height = request.Height;
        Fps = request.Fps;
        Url = request.Url;
        // The sink receives painted frames at the requested size and calls RaiseFrameReady when
        // one is stored.
        _sink = new FrameSink(request.Width, request.Height, RaiseFrameReady);
    }

    /// <summary>Brings up a started instance: the context without a disk cache, every client callback wired.</summary>
    internal static Instance Create(string id, OpenRequest request)
    {
        // The constructor only copies the request; nothing touches the engine until Start.
        var instance = new Instance(id, request);
        try
        {
            instance.Start(request);
        }
        catch (Exception ex)
        {
            Diagnostics.Step($"headless: {id} would not start, {ex.GetType().Name}");
            // The close is started but not awaited, so teardown of whatever Start managed to
            // create continues in the background while the caller receives the error.
            instance.CloseAsync();
            throw new HostError("not-ready", "The engine would not start a browser.");
        }
        return instance;
    }

    internal string Id { get; }
    internal string Label { get; }
    internal int Width { get; }
    internal int Height { get; }
    internal int Fps { get; }
    internal string Url { get; private set; }
    internal string Title { get; private set; } = string.Empty;

    internal InstanceState State { get; private set; }
    internal ConsoleEntry LastError { get; private set; }
    internal long? JsHeapBytes { get; private set; }

    internal event Action<Instance> Changed;
    internal event Action<Instance> FrameReady;

    /// <summary>Whether frames are wanted; turning it on asks the browser for a fresh frame.</summary>
    internal bool Watched
    {
        get => _sink.Watched;
        set
        {
            _sink.Watched = value;
            // Asking for a repaint means a newly watched instance gets a frame without waiting for
            // the page to change.
            if (value) RequestFrame();
        }
    }

    /// <summary>A defensive copy of the current frame, for the window to draw.</summary>
    internal Bitmap CopyLatestFrame() => _sink.CopyLatest();

    /// <summary>
    /// Must run before any Note callback can be useful, since it sets _context and _web that the
    /// close path later disposes.
    /// </summary>
    private void Start(OpenRequest request)
    {
        // Nothing cached to disk.
        _context = RequestContext.Configure()
            .WithCachePath(string.Empty)
            .Create();

        // Browser creation is deferred here so the render sink and every handler are in place
        // before CreateBrowser runs further down.
        var web = new ChromiumWebBrowser(request.Url, null, _context, false, null, true)
        {
            Size = new Size(request.Width, request.Height),
        };

        var old = web.RenderHandler;
        web.RenderHandler = _sink;
        // The default render handler is replaced by the sink and disposed, unless it already is
        // the sink, so only one handler holds frame resources.
        if (old != null && !ReferenceEquals(old, _sink))
        {
            try { old.Dispose(); } catch { }
        }

        web.LifeSpanHandler   = new HostLifeSpanHandler(this);
        web.RequestHandler    = new HostRequestHandler(this);
        web.DisplayHandler    = new HostDisplayHandler(this);
        web.LoadHandler       = new HostLoadHandler(this);
        web.DownloadHandler   = new HostDownloadHandler();
        web.PermissionHandler = new HostPermissionHandler();
        web.JsDialogHandler   = new HostJsDialogHandler(this);
        web.DialogHandler     = new HostDialogHandler();

        // Taken under the lock because CloseCoreAsync reads and clears _web under the same lock.
        lock (_gate) _web = web;

        // WindowlessFrameRate caps how often the off-screen browser paints, so it limits the
        // frames reaching the sink.
        var settings = new BrowserSettings(true)
        {
            WindowlessFrameRate = request.Fps,
        };
        web.CreateBrowser(null, settings);

        Diagnostics.Step($"headless: {Id} created");
    }

    // ── lifecycle handlers ───────────────────────────────────────────────

    /// <summary>CEF's creation completion — the only place an instance becomes available.</summary>
    internal void NoteCreated(IBrowser browser)
    {
        // The browser is stored before the closing check so CloseCoreAsync, which reads _browser
        // after waiting on _created, can still find and close it.
        bool closing;
        lock (_gate)
        {
            _browser = browser;
            closing = _closing != null;
        }
        if (closing)
        {
            // A close raced the creation — unwind it from here.
            try { browser.GetHost().CloseBrowser(true); } catch { }
            // Completing _created here lets a CloseCoreAsync that is waiting on creation move on
            // without its full wait.
            _created.TrySetResult(browser);
            return;
        }

        // Muted and focused through the host; focus emulation through the
        // DevTools client.
        try
        {
            var host = browser.GetHost();
            host.SetAudioMuted(true);
            host.SetFocus(true);
        }
        catch { }

        try
        {
            var client = browser.GetDevToolsClient();
            // CaptureSyncContext is turned off so the client's continuations do not try to return
            // to the thread that created it.
            client.CaptureSyncContext = false;
            lock (_gate) _devTools = client;
        }
        catch { }
        SendFocusEmulation();

        // The closing check is repeated under the lock: a close that began after the first check
        // may already have run StopHeapTimer, and a timer created after that would never be
        // disposed.
        lock (_gate)
        {
            if (_closing == null)
            {
                _heapTimer = new Timer(_ => PollHeap(), null, HeapInterval, HeapInterval);
            }
        }

        _created.TrySetResult(browser);
    }

    internal void NoteLoadStart()
    {
        if (Mutate(() =>
        {
            // A load start while already Loading raises no second Changed; Crashed and Closed are
            // left only through NavigateAsync or not at all.
            if (State is InstanceState.Loading or InstanceState.Crashed or InstanceState.Closed) return false;
            State = InstanceState.Loading;
            return true;
        })) RaiseChanged();
    }

    internal void NoteLoadEnd()
    {
        // Focus emulation is page-scoped and is sent again after every load.
        SendFocusEmulation();
        try { _browser?.GetHost().SetFocus(true); } catch { }
        NoteLoadingDone();
    }

    /// <summary>Loading has ended for this instance.</summary>
    internal void NoteLoadingDone()
    {
        if (Mutate(() =>
        {
            // A load ending on a crashed page does not mark it Ready, so commands keep failing
            // until a navigation.
            if (State is InstanceState.Ready or InstanceState.Crashed or InstanceState.Closed) return false;
            State = InstanceState.Ready;
            return true;
        })) RaiseChanged();
    }

    internal void NoteCrashed()
    {
        if (Mutate(() =>
        {
            if (State is InstanceState.Crashed or InstanceState.Closed) return false;
            State = InstanceState.Crashed;
            return true;
        }))
        {
            // Pending commands are released before Changed is raised, so their callers fail with
            // not-ready instead of waiting out their timeouts.
            AbortPending();
            RaiseChanged();
        }
    }

    internal void NoteBrowserClosed()
    {
        // Signalled before any state check so a close in progress stops waiting for the browser
        // even when it owns the state change.
        _browserGone.TrySetResult();
        if (Mutate(() =>
        {
            // While a close is running, CloseCoreAsync sets Closed itself at the end, so this path
            // only handles a browser that went away on its own.
            if (_closing != null || State == InstanceState.Closed) return false;
            State = InstanceState.Closed;
            return true;
        }))
        {
            StopHeapTimer();
            AbortPending();
            RaiseChanged();
        }
    }

    internal void NoteAddress(string url)
    {
        if (url == null) return;
        if (Mutate(() =>
        {
            // Setting the same URL again is ignored, so Changed fires only on a real change; the
            // same holds for NoteTitle below.
            if (_closing != null || Url == url) return false;
            Url = url;
            return true;
        })) RaiseChanged();
    }

    internal void NoteTitle(string title)
    {
        if (title == null) title = string.Empty;
        if (Mutate(() =>
        {
            if (_closing != null || Title == title) return false;
            Title = title;
            return true;
        })) RaiseChanged();
    }

    internal void NoteConsole(string level, string text, string source, int line)
    {
        // Only the exact level "error" counts; LevelOf maps both Error and Fatal to it.
        var error = level == "error";
        ConsoleEntry entry;
        lock (_gate)
        {
            if (_closing != null) return;
            // The sequence number is taken under the lock so entry numbers match their order in
            // the ring.
            entry = new ConsoleEntry(_nextSeq++, DateTime.UtcNow, level, text, source, line);
            _console.Enqueue(entry);
            while (_console.Count > ConsoleLimit) _console.Dequeue();
            if (error) LastError = entry;
        }
        // Only an error changes a reported status field (LastError), so only then are listeners
        // told.
        if (error) RaiseChanged();
    }

    /// <summary>CefSharp's severity, collapsed into the four levels the surface carries.</summary>
    internal static string LevelOf(LogSeverity severity) => severity switch
    {
        LogSeverity.Verbose => "debug",
        LogSeverity.Warning => "warning",
        LogSeverity.Error or LogSeverity.Fatal => "error",
        _ => "info",
    };

    // ── commands ─────────────────────────────────────────────────────────

    /// <summary>
    /// Starts a navigation once the browser exists; a crashed page comes back
    /// this way. The load's progress arrives through the load handlers.
    /// </summary>
    internal async Task NavigateAsync(string url)
    {
        // Waits up to EngineWaitMs for the browser; if it has not appeared by then, or the
        // instance is closing, this throws not-ready before anything changes.
        var browser = await CreatedAsync(EngineWaitMs).ConfigureAwait(false);

        // Unlike NoteLoadStart, this moves a Crashed instance to Loading, which is how a crashed
        // page becomes usable again.
        if (Mutate(() =>
        {
            if (_closing != null || State == InstanceState.Closed) return false;
            State = InstanceState.Loading;
            return true;
        })) RaiseChanged();

        browser.MainFrame.LoadUrl(url);
    }

    /// <summary>
    /// Evaluates script in the page and copies its value as JSON. The outcome
    /// carries one JSON token or null; a thrown error or a value that cannot
    /// be copied comes back as the structured error.
    /// </summary>
    internal async Task<EvalOutcome> EvalAsync(string script, int timeoutMs)
    {
        // Checked before any waiting so a closed or crashed instance fails at once instead of
        // spending its timeout.
        ThrowIfNotReady();
        var clock = Stopwatch.StartNew();

        var client = await ClientAsync(timeoutMs).ConfigureAwait(false);
        // The one timeout budget is shared by the client wait and both protocol calls; with
        // timeoutMs 5000 and 4800 ms already spent, the next call gets 200 ms, and once the budget
        // is gone it gets 1 ms, never 0, which GuardAsync would read as no limit.
        int Remaining() => Math.Max(1, timeoutMs - (int)clock.ElapsedMilliseconds);

        // The first call keeps the result as a remote object (returnByValue false), so promises
        // are awaited and replMode applies. The value is copied only in the second step, and every
        // handle is placed in a group of this call's own so that it can be released without
        // taking the handle of another evaluation still being copied.
        var group = EvalGroup + "-" + Interlocked.Increment(ref _evals).ToString(CultureInfo.InvariantCulture);
        var response = await GuardAsync(() => client.ExecuteDevToolsMethodAsync(
            "Runtime.evaluate",
            new Dictionary<string, object>
            {
                ["expression"] = script,
                ["awaitPromise"] = true,
                ["returnByValue"] = false,
                ["replMode"] = true,
                ["userGesture"] = true,
                ["objectGroup"] = group,
            }),
            Remaining(),
            () => new HostError("timeout", $"No value within {timeoutMs.ToString(CultureInfo.InvariantCulture)} ms. The script may still be running.")).ConfigureAwait(false);

        // No object id means the result is a primitive, undefined or a thrown error, which
        // ReadEval can read straight from the first response.
        var objectId = ObjectIdOf(response);
        if (objectId == null) return ReadEval(response);

        try
        {
            // Calling a function that returns this on the remote object copies it by value in a
            // second round trip, so ReadEval sees the same response shape as for a primitive.
            return ReadEval(await GuardAsync(() => client.ExecuteDevToolsMethodAsync(
                "Runtime.callFunctionOn",
                new Dictionary<string, object>
                {
                    ["objectId"] = objectId,
                    ["functionDeclaration"] = "function () { return this; }",
                    ["awaitPromise"] = true,
                    ["returnByValue"] = true,
                    ["userGesture"] = true,
                }),
                Remaining(),
                () => new HostError("timeout", $"No value within {timeoutMs.ToString(CultureInfo.InvariantCulture)} ms. The script may still be running.")).ConfigureAwait(false));
        }
        finally
        {
            // The group is released whether the copy succeeded, failed or timed out; the release
            // is not awaited, and its continuation only observes a possible fault.
            try
            {
                var release = client.ExecuteDevToolsMethodAsync(
                    "Runtime.releaseObjectGroup",
                    new Dictionary<string, object> { ["objectGroup"] = group });
                release.ContinueWith(t => t.Exception, TaskScheduler.Default);
            }
            catch { }
        }
    }

    private static string ObjectIdOf(DevToolsMethodResponse response)
    {
        // A failed protocol call yields null, sending EvalAsync to ReadEval, which turns the
        // failure into an error.
        if (!response.Success) return null;
        try
        {
            using var document = JsonDocument.Parse(response.ResponseAsJsonString ?? "{}");
            var root = document.RootElement;
            // exceptionDetails and result are siblings: a script that throws
            // carries a result too, and calling that back would not rethrow.
            if (root.TryGetProperty("exceptionDetails", out var ex) && ex.ValueKind == JsonValueKind.Object) return null;
            return root.TryGetProperty("result", out var result)
                && result.ValueKind == JsonValueKind.Object
                && result.TryGetProperty("objectId", out var id)
                && id.ValueKind == JsonValueKind.String
                    ? id.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A PNG of the page, from the DevTools screenshot.</summary>
    internal async Task<byte[]> ScreenshotAsync()
    {
        ThrowIfNotReady();
        var clock = Stopwatch.StartNew();
        var client = await ClientAsync(EngineWaitMs).ConfigureAwait(false);
        // The budget starts before the client wait, so the capture gets what remains of
        // EngineWaitMs after creation.
        int Remaining() => Math.Max(1, EngineWaitMs - (int)clock.ElapsedMilliseconds);

        var response = await GuardAsync(
            () => client.ExecuteDevToolsMethodAsync(
                "Page.captureScreenshot",
                new Dictionary<string, object> { ["format"] = "png" }),
            Remaining(),
            () => new HostError("timeout", "The page gave no picture in time.")).ConfigureAwait(false);

        if (!response.Success)
        {
            // The engine's own message is passed on when the failure response has one.
            throw new HostError("not-ready", EngineMessage(response.ResponseAsJsonString) ?? "The page gave no picture.");
        }

        try
        {
            using var document = JsonDocument.Parse(response.ResponseAsJsonString);
            if (document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.String)
            {
                // The capture arrives as base64 text and is decoded into the PNG bytes returned to
                // the caller.
                return Convert.FromBase64String(data.GetString());
            }
        }
        catch (JsonException) { }
        catch (FormatException) { }

        // Reached when the response has no string "data" field or its text is not valid base64.
        throw new HostError("not-ready", "The page gave no picture.");
    }

    /// <summary>Console entries from the one you name — absent, every retained.</summary>
    internal (IReadOnlyList<ConsoleEntry> Entries, long Next) ConsoleSince(long? since)
    {
        lock (_gate)
        {
            // Without a starting number every retained entry qualifies; entries already dropped
            // from the ring cannot be returned.
            var floor = since ?? long.MinValue;
            var entries = _console.Where(e => e.Seq >= floor).ToList();
            // The next number follows the last entry delivered — or, with none,
            // the next one to be recorded.
            var next = entries.Count > 0 ? entries[^1].Seq + 1 : Math.Max(since ?? _nextSeq, _nextSeq);
            return (entries, next);
        }
    }

    // ── close ────────────────────────────────────────────────────────────

    internal Task CloseAsync()
    {
        TaskCompletionSource first;
        lock (_gate)
        {
            // Only the first caller starts the teardown; later callers get the same task.
            if (_closing != null) return _closing.Task;
            _closing = first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Not awaited: the task returned is first.Task, which CloseCoreAsync completes in its
        // finally block.
        CloseCoreAsync(first);
        return first.Task;
    }

    private async Task CloseCoreAsync(TaskCompletionSource done)
    {
        // Yielding returns the task to the caller before any teardown work runs on the caller's
        // thread.
        await Task.Yield();
        try
        {
            Diagnostics.Step($"headless: {Id} closing");

            // Pending commands are released first.
            AbortPending();
            StopHeapTimer();
            _sink.Watched = false;

            DevToolsClient devTools;
            lock (_gate)
            {
                devTools = _devTools;
                _devTools = null;
            }
            // Disposal runs on the CEF UI thread through OnCefUi, as do the browser close and the
            // context disposal below.
            if (devTools != null) await OnCefUi(devTools.Dispose).ConfigureAwait(false);

            // A browser still being created is waited for, up to CloseWait, so it can be closed
            // below; NoteCreated also closes it if it arrives later.
            if (!_created.Task.IsCompleted)
            {
                await Task.WhenAny(_created.Task, Task.Delay(CloseWait)).ConfigureAwait(false);
            }

            IBrowser browser;
            lock (_gate) browser = _browser;

            if (browser != null && !_browserGone.Task.IsCompleted)
            {
                // The forced close skips the page's unload handlers; the browser may already be
                // disposed by the time the UI thread runs this.
                await OnCefUi(() => { if (!browser.IsDisposed) browser.GetHost().CloseBrowser(true); }).ConfigureAwait(false);

                // If the closed notification does not come within CloseWait, teardown goes on
                // anyway.
                await Task.WhenAny(_browserGone.Task, Task.Delay(CloseWait)).ConfigureAwait(false);
            }

            ChromiumWebBrowser web;
            lock (_gate)
            {
                web = _web;
                _web = null;
                // Clearing _browser and _web under the lock stops RequestFrame and later readers
                // from reaching a browser being disposed.
                _browser = null;
            }
            if (web != null)
            {
                try
                {
                    // Handlers are detached before disposal so late engine callbacks no longer
                    // reach this instance.
                    web.LifeSpanHandler   = null;
                    web.RequestHandler    = null;
                    web.DisplayHandler    = null;
                    web.LoadHandler       = null;
                    web.JsDialogHandler   = null;
                    web.DialogHandler     = null;
                    web.PermissionHandler = null;
                    web.DownloadHandler   = null;
                }
                catch { }

                try { web.Dispose(); } catch { }
            }

            IRequestContext context;
            lock (_gate)
            {
                context = _context;
                _context = null;
            }
            if (context != null) await OnCefUi(context.Dispose).ConfigureAwait(false);

            _sink.Dispose();
            // Set directly under the lock rather than through Mutate, and no Changed is raised for
            // it.
            lock (_gate) State = InstanceState.Closed;
            Diagnostics.Step($"headless: {Id} closed");
        }
        catch
        {
        }
        finally
        {
            // Completed in finally so callers of CloseAsync are released even when a step threw;
            // TrySetResult leaves an earlier completion in place.
            done.TrySetResult(); // the first completion is kept
        }
    }

    // ── guards ───────────────────────────────────────────────────────────

    /// <summary>Throws not-ready once the instance is closing, closed or crashed.</summary>
    private void ThrowIfNotReady()
    {
        lock (_gate)
        {
            // Closing counts as closed from the moment CloseAsync has run, before State itself
            // changes.
            if (_closing != null || State == InstanceState.Closed)
            {
                throw new HostError("not-ready", "The instance is closed.");
            }
            if (State == InstanceState.Crashed)
            {
                throw new HostError("not-ready", "The instance's page has crashed. Navigate to bring it back.");
            }
        }
    }

    private async Task<IBrowser> CreatedAsync(int timeoutMs)
    {
        // The timeout applies only while creation is still pending; an already completed creation
        // costs no wait.
        if (!_created.Task.IsCompleted)
        {
            var finished = await Task.WhenAny(_created.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (finished != _created.Task)
            {
                throw new HostError("not-ready", "The instance's browser has not started.");
            }
        }
        var browser = await _created.Task.ConfigureAwait(false);
        // Rechecked after the wait because a close may have started while waiting.
        lock (_gate)
        {
            if (_closing != null || State == InstanceState.Closed) throw new HostError("not-ready", "The instance is closed.");
        }
        return browser;
    }

    private async Task<DevToolsClient> ClientAsync(int timeoutMs)
    {
        await CreatedAsync(timeoutMs).ConfigureAwait(false);
        lock (_gate)
        {
            // C# lock is reentrant, so calling ThrowIfNotReady while already holding _gate is
            // allowed.
            ThrowIfNotReady();
            // The client can be missing if GetDevToolsClient failed in NoteCreated or the close
            // path already cleared it.
            return _devTools ?? throw new HostError("not-ready", "The instance cannot be reached.");
        }
    }

    /// <summary>
    /// An awaited call on the per-instance client, bounded and released early
    /// when the page crashes or the instance closes — and the failures of a
    /// page that went away converted into the structured one.
    /// </summary>
    private async Task<T> GuardAsync<T>(Func<Task<T>> start, int timeoutMs, Func<HostError> onTimeout)
    {
        // The call is started before its abort signal is registered, so an AbortPending that runs
        // in between does not reach it and only the deadline bounds it.
        var work = start();
        var abort = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _aborts.Add(abort);
        T value;
        try
        {
            var timeout = new CancellationTokenSource();
            // A timeout of zero or less means wait without limit; the token cancels the delay
            // timer once any task finishes.
            var delay = Task.Delay(timeoutMs <= 0 ? Timeout.Infinite : timeoutMs, timeout.Token);
            var first = await Task.WhenAny(work, delay, abort.Task).ConfigureAwait(false);
            timeout.Cancel();
            if (first == abort.Task)
            {
                // The abandoned call is observed so a later fault does not surface as an
                // unobserved task exception.
                Observe(work);
                throw new HostError("not-ready", "The page went away while the script ran - it navigated, reloaded or crashed.");
            }
            if (first == delay)
            {
                Observe(work);
                throw onTimeout();
            }
            value = await work.ConfigureAwait(false);
        }
        catch (HostError) { throw; }
        catch (Exception ex)
        {
            // The inner exception's message is preferred because the engine's failure often
            // arrives wrapped.
            var message = ex.InnerException?.Message ?? ex.Message ?? string.Empty;
            // Messages containing these phrases are treated as the page going away mid-call and
            // become not-ready; any other exception is rethrown as it is.
            if (message.Contains("Navigate cancelled", StringComparison.OrdinalIgnoreCase)
                || message.Contains("WebContentsObserver", StringComparison.OrdinalIgnoreCase)
                || message.Contains("BrowserClient", StringComparison.Ordinal))
            {
                throw new HostError("not-ready", "The page went away while the script ran - it navigated, reloaded or crashed.");
            }
            throw;
        }
        finally
        {
            // Removed in every outcome so the set only holds calls still in flight.
            lock (_gate) _aborts.Remove(abort);
        }

        return value;
    }

    private void AbortPending()
    {
        TaskCompletionSource[] pending;
        lock (_gate)
        {
            // The set is copied and cleared under the lock and the signals are completed outside
            // it, so no continuation runs while _gate is held.
            pending = _aborts.ToArray();
            _aborts.Clear();
        }
        foreach (var abort in pending) abort.TrySetResult();
    }

    // ── evaluation reading ───────────────────────────────────────────────

    /// <summary>
    /// Reads the engine's verdict: a value copied as JSON, a structured
    /// serialization failure, or a structured script error.
    /// </summary>
    private static EvalOutcome ReadEval(DevToolsMethodResponse response)
    {
        // A failed response here is a protocol error rather than a script error, which would have
        // come back as a successful response with exceptionDetails.
        if (!response.Success)
        {
            // A protocol failure with no "exceptionDetails".
            throw EngineFailure(EngineMessage(response.ResponseAsJsonString));
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(response.ResponseAsJsonString ?? "{}");
        }
        catch (JsonException)
        {
            throw new HostError("not-serializable", "The value could not be copied as JSON.");
        }

        using (document)
        {
            var root = document.RootElement;

            if (root.TryGetProperty("exceptionDetails", out var exception) && exception.ValueKind == JsonValueKind.Object)
            {
                throw ScriptError(exception);
            }

            if (!root.TryGetProperty("result", out var result) || result.ValueKind != JsonValueKind.Object)
            {
                // A missing result yields an outcome with no token, as undefined does, which
                // differs from the JSON text "null".
                return new EvalOutcome(null);
            }

            var type = result.TryGetProperty("type", out var t) ? t.GetString() : null;
            if (type == "undefined") return new EvalOutcome(null);

            // Values JSON can hold come with a "value" field, whose raw text is passed on as one
            // JSON token.
            if (result.TryGetProperty("value", out var value))
            {
                // The engine's own serialization of the value it returned.
                return new EvalOutcome(value.GetRawText());
            }

            if (result.TryGetProperty("unserializableValue", out var unserializable) && unserializable.ValueKind == JsonValueKind.String)
            {
                var representation = unserializable.GetString() ?? string.Empty;
                // NaN and the infinities become the JSON token null and negative zero becomes 0,
                // the same as JSON.stringify gives.
                if (representation is "NaN" or "Infinity" or "-Infinity") return new EvalOutcome("null");
                if (representation == "-0") return new EvalOutcome("0");
                // BigInt results come back as digits ending in n, for example "10n", and are
                // refused.
                if (representation.EndsWith('n')) throw new HostError("not-serializable", "A BigInt cannot be copied as JSON.");
                throw new HostError("not-serializable", "The value could not be copied as JSON.");
            }

            // Functions and symbols have no JSON form and give no token, like undefined.
            if (type is "function" or "symbol") return new EvalOutcome(null);

            // Something came back that is neither data nor a function — report
            // that rather than inventing a value.
            throw new HostError("not-serializable", "The value could not be copied as JSON.");
        }
    }

    private static HostError EngineFailure(string message)
    {
        // Engine messages containing these phrases are classed as not-serializable; any other
        // failure is treated as the page going away.
        if (message != null && (message.Contains("returned by value", StringComparison.OrdinalIgnoreCase)
            || message.Contains("reference chain", StringComparison.OrdinalIgnoreCase)
            || message.Contains("serializ", StringComparison.OrdinalIgnoreCase)))
        {
            return new HostError("not-serializable", message);
        }

        return new HostError("not-ready", message ?? "The page went away while the script ran - it navigated, reloaded or crashed.");
    }

    /// <summary>
    /// One script-error report. The first line of the error's description is
    /// the message; a description of several lines rides along as detail.
    /// </summary>
    private static HostError ScriptError(JsonElement details)
    {
        string description = null;
        string thrown = null;
        // The exception object's description is the primary source; its value covers throws that
        // are not Error objects, such as a thrown string.
        if (details.TryGetProperty("exception", out var exception) && exception.ValueKind == JsonValueKind.Object)
        {
            if (exception.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String)
            {
                description = d.GetString();
            }
            if (exception.TryGetProperty("value", out var value))
            {
                thrown = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
            }
        }

        var text = details.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String ? textElement.GetString() : null;
        string message;
        if (!string.IsNullOrEmpty(description))
        {
            var newline = description.IndexOf('\n');
            // A description "TypeError: x is not a function\n    at <anonymous>:1:1" gives the
            // message "TypeError: x is not a function", with a trailing carriage return removed.
            message = newline >= 0 ? description[..newline].TrimEnd('\r') : description;
        }
        else if (!string.IsNullOrEmpty(thrown))
        {
            message = thrown;
        }
        else
        {
            // The fallback is the engine's own text for the exception, and a fixed message when
            // even that is empty.
            message = string.IsNullOrEmpty(text) ? "The script threw." : text;
        }

        // The full description travels as detail only when it runs over several lines, as a stack
        // trace does.
        var detail = description != null && description.Contains('\n') ? description : null;

        return new HostError("exception", message, detail);
    }

    private static string EngineMessage(string json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            // The "message" field is returned only when the root is an object and the field is a
            // string; anything else gives null so callers use their own wording.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                    ? message.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ── periodic readings ────────────────────────────────────────────────

    /// <summary>One heap reading every 3 s while Ready — best effort, the value stays when a reading does not come.</summary>
    private async void PollHeap()
    {
        // An exception escaping this async void method would be rethrown on the thread pool, so
        // the body catches everything.
        if (Interlocked.Exchange(ref _heapBusy, 1) != 0) return;

        try
        {
            DevToolsClient client;
            lock (_gate)
            {
                // Readings are taken only while Ready, so a loading, crashed or closing page keeps
                // its last value.
                if (_closing != null || State != InstanceState.Ready) return;
                client = _devTools;
            }
            if (client == null) return;

            var request = client.ExecuteDevToolsMethodAsync(
                "Runtime.evaluate",
                new Dictionary<string, object>
                {
                    ["expression"] = "performance.memory.usedJSHeapSize",
                    ["returnByValue"] = true,
                    ["silent"] = true,
                });

            // A reading slower than one interval is abandoned and observed, and the value stays as
            // it was.
            var finished = await Task.WhenAny(request, Task.Delay(HeapInterval)).ConfigureAwait(false);
            if (finished != request)
            {
                Observe(request);
                return;
            }

            var response = await request.ConfigureAwait(false);
            if (!response.Success) return;

            using var document = JsonDocument.Parse(response.ResponseAsJsonString);
            // If performance.memory is missing or the value is not an integer, nothing changes.
            if (document.RootElement.TryGetProperty("result", out var result)
                && result.TryGetProperty("value", out var value)
                && value.TryGetInt64(out var bytes))
            {
                if (Mutate(() =>
                {
                    // Changed fires only when the byte count actually moves.
                    if (_closing != null || JsHeapBytes == bytes) return false;
                    JsHeapBytes = bytes;
                    return true;
                })) RaiseChanged();
            }
        }
        catch { }
        finally
        {
            // Cleared in finally so every early return above still lets the next tick run.
            Volatile.Write(ref _heapBusy, 0);
        }
    }

    private void StopHeapTimer()
    {
        Timer timer;
        lock (_gate)
        {
            timer = _heapTimer;
            _heapTimer = null;
        }
        try { timer?.Dispose(); } catch { }
    }

    /// <summary>
    /// Emulation.setFocusEmulationEnabled — page-scoped, so it goes out from
    /// the per-instance client; re-sent after every load.
    /// </summary>
    private void SendFocusEmulation()
    {
        DevToolsClient client;
        // Skipped once closing has begun or before the client exists, as happens when NoteLoadEnd
        // runs before NoteCreated.
        lock (_gate) client = _closing == null ? _devTools : null;
        if (client == null) return;

        try
        {
            // Fire and forget: the call is not awaited and its failure is only observed.
            Observe(client.ExecuteDevToolsMethodAsync(
                "Emulation.setFocusEmulationEnabled",
                new Dictionary<string, object> { ["enabled"] = true }));
        }
        catch { }
    }

    private void RequestFrame()
    {
        IBrowser browser;
        lock (_gate) browser = _closing == null ? _browser : null;
        if (browser == null) return;
        OnCefUi(() =>
        {
            // Invalidating the view makes the browser paint again, and the new frame reaches the
            // sink.
            if (!browser.IsDisposed) browser.GetHost().Invalidate(PaintElementType.View);
        });
    }

    private static async Task OnCefUi(Action act)
    {
        try
        {
            // Runs the action on CEF's UI thread; failures both inside the action and in
            // scheduling are caught, so callers always get a completed task.
            await Cef.UIThreadTaskFactory.StartNew(() =>
            {
                try { act(); } catch { }
            }).ConfigureAwait(false);
        }
        catch { }
    }

    private static void Observe(Task task)
    {
        // The continuation runs only for faulted tasks and reads their exception so it is not
        // reported as unobserved.
        task.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>Applies a state change under the lock, reporting whether it happened.</summary>
    private bool Mutate(Func<bool> change)
    {
        // The change runs under the lock, while the callers raise Changed after it returns,
        // outside the lock.
        lock (_gate) return change();
    }

    private void RaiseChanged()
    {
        // A listener that throws cannot break the engine callback or command that raised the
        // event.
        try { Changed?.Invoke(this); } catch { }
    }

    private void RaiseFrameReady()
    {
        try { FrameReady?.Invoke(this); } catch { }
    }
}
