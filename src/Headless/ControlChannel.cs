using System.Buffers;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace eldeDor.Headless;

/// <summary>
/// The headless host's command channel: a pipe that only this account's processes can
/// reach, carrying one JSON line in each direction.
///
/// A request is {id, op, ...}. An answer either copies the id and carries ok:true with a
/// result, or ok:false with an error code: bad-request, bad-url, unknown-op, no-instance,
/// cap, not-ready, timeout, exception, not-serializable, failed, shutting-down. Lines are
/// capped at 32 MiB; answer lines at 64 MiB.
///
/// Identity comes from the pipe (named at random, created owner-only), and every command
/// is validated the same way whether it came from "eldeDor headless" or from anything
/// else that reads the channel record.
/// </summary>
internal sealed class ControlChannel : IDisposable
{
    private const int MaxLine = 32 * 1024 * 1024;

    private const int MaxAnswer = 64 * 1024 * 1024;

    private const int ShutdownAnswerWaitMs = 2000;

    private const int FirstBuffer = 64 * 1024;

    private const int PipeBuffer = 64 * 1024;

    private static readonly UTF8Encoding Utf8 = new(false);

    private const string Failed = "failed";

    private const int EvalGraceMs = 5000;

    private readonly Fleet _fleet;

    private readonly Action _shutdown;

    private readonly string _pipeName;

    private readonly string _address;

    private readonly CancellationTokenSource _stop = new();

    private readonly object _gate = new();

    private readonly HashSet<Connection> _connections = [];

    private NamedPipeServerStream? _listening;

    private bool _started;

    private bool _disposed;

    internal ControlChannel(Fleet fleet, Action shutdown)
    {
        _fleet = fleet;
        _shutdown = shutdown;
        _pipeName = "eldeDor.headless." + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _address = @"\\.\pipe\" + _pipeName;
    }

    internal void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed)
                return;

            _started = true;
        }

        // Prime the CPU baseline, so the first reading has something to compare against.
        _ = HostStats.CpuPercent;

        NamedPipeServerStream listening;
        try
        {
            // Only the very first instance demands to be the first of its name, so a pipe already
            // claimed under this random name is refused instead of joined.
            listening = HostPipe.Create(_pipeName, firstInstance: true);
        }
        catch (Exception exception)
        {
            App.Diagnostics.Step("headless: channel failed - " + exception.Message);
            return;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                listening.Dispose();
                return;
            }

            _listening = listening;
        }

        // The accept loop runs before the address is published, so a client that reads the record
        // finds a listening instance.
        _ = AcceptLoopAsync(listening);

        try
        {
            PublishAddress();
            App.Diagnostics.Step("headless: channel up");
        }
        catch (Exception exception)
        {
            // The window is up and the instances work; the record simply is not there.
            App.Diagnostics.Step("headless: channel file not written - " + exception.Message);
        }
    }

    public void Dispose()
    {
        Connection[] connections;
        NamedPipeServerStream? listening;
        lock (_gate)
        {
            if (_disposed)
                return;

            _disposed = true;
            connections = [.. _connections];
            _connections.Clear();
            listening = _listening;
            _listening = null;
        }

        // The record is retracted before the pipe closes, so new clients stop finding this address
        // first.
        RetractAddress();

        // Cancelling the token ends pending waits, reads and writes; each step here is guarded so
        // one failure does not skip the rest.
        try { _stop.Cancel(); } catch { }
        try { listening?.Dispose(); } catch { }
        foreach (Connection connection in connections)
            connection.Close();
    }

    private bool Stopping
    {
        get
        {
            lock (_gate)
            {
                return _disposed;
            }
        }
    }

    /// <summary>
    /// Publishes the address through a file and a rename on the same volume, so the
    /// record never holds a half-written address.
    /// </summary>
    private void PublishAddress()
    {
        Directory.CreateDirectory(App.AppInfo.HeadlessDir);
        var temporary = App.AppInfo.HeadlessChannelPath
            + "." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp";
        // The temporary name carries the process id so two hosts publishing at once do not write
        // into the same file.
        File.WriteAllText(temporary, _address + "\n", Utf8);
        // Overwriting is deliberate: the newest host's address replaces any earlier record.
        File.Move(temporary, App.AppInfo.HeadlessChannelPath, true);
    }

    /// <summary>
    /// Removes the record, but only while it still names this host: a second host for
    /// the same account writes its own and must not have it taken away by the first to
    /// close.
    /// </summary>
    private void RetractAddress()
    {
        try
        {
            var path = App.AppInfo.HeadlessChannelPath;
            // The record is deleted only when it still holds this host's address, compared after
            // trimming the newline written on publish.
            if (File.Exists(path) && File.ReadAllText(path, Utf8).Trim() == _address)
                File.Delete(path);
        }
        catch { }
    }

    private async Task AcceptLoopAsync(NamedPipeServerStream listening)
    {
        try
        {
            while (true)
            {
                try
                {
                    await listening.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception) when (!Stopping)
                {
                    // One failed connect is not the channel's death: replace the
                    // instance and keep listening, so a client that aborts early cannot
                    // silence the host.
                    DisposeQuietly(listening);
                    // The failed instance is disposed first; a null replacement means the channel
                    // is stopping, and the loop ends.
                    var next = await NextListenerAsync().ConfigureAwait(false);
                    if (next is null)
                        return;

                    listening = next;
                    continue;
                }

                var connected = listening;
                // The replacement is created before the connected instance is handed over, so the
                // pipe name never goes missing between clients.
                var replacement = await NextListenerAsync().ConfigureAwait(false);
                Accept(connected);
                if (replacement is null)
                    return;

                listening = replacement;
            }
        }
        catch (Exception)
        {
            // An unexpected failure ends the loop; the instance it was waiting on is released so
            // it does not hold the name.
            DisposeQuietly(listening);
        }
    }

    /// <summary>
    /// The next instance of the channel the clients connect to. It is created before the
    /// connected instance is served, so there is no gap in which a client could find
    /// nothing to connect to.
    /// </summary>
    private async Task<NamedPipeServerStream?> NextListenerAsync()
    {
        while (!Stopping)
        {
            try
            {
                var next = HostPipe.Create(_pipeName, firstInstance: false);
                lock (_gate)
                {
                    // The check and the store happen under the lock so Dispose either sees this
                    // instance and closes it, or this code sees the disposal and closes it itself.
                    if (!_disposed)
                    {
                        _listening = next;
                        return next;
                    }
                }

                // Lost a race with shutdown: the handle is ours and nobody else knows.
                next.Dispose();
                return null;
            }
            catch (Exception exception)
            {
                App.Diagnostics.Step("headless: pipe instance failed - " + exception.Message);
            }

            try
            {
                // A one-second pause between failed attempts keeps a persistent creation error
                // from spinning the CPU; cancellation ends the wait at once.
                await Task.Delay(1000, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        return null;
    }

    private void Accept(NamedPipeServerStream pipe)
    {
        var connection = new Connection(pipe);
        lock (_gate)
        {
            // A connection accepted after disposal is closed right away, since Dispose has already
            // taken its snapshot of the set and would never close it.
            if (!_disposed)
            {
                _connections.Add(connection);
                _ = ServeAsync(connection);
                return;
            }
        }

        connection.Close();
    }

    /// <summary>
    /// Reads lines off the connection and runs each one to its answer. Lines of one
    /// client run independently and may complete out of order: a client that pipelines
    /// correlates by id.
    /// </summary>
    private async Task ServeAsync(Connection connection)
    {
        try
        {
            var buffer = new byte[FirstBuffer];
            var start = 0;
            var filled = 0;
            // The prefix of the buffer already known to hold no newline: searched again only
            // for what a read added, because a line may arrive across many reads.
            var scanned = 0;

            while (true)
            {
                // Only the bytes added since the last search are scanned, so a 32 MiB line
                // arriving in 64 KiB reads costs one pass over its bytes, not one pass per read.
                var newline = Array.IndexOf(buffer, (byte)'\n', scanned, filled - scanned);
                if (newline >= 0)
                {
                    // The length excludes the newline; a trailing carriage return is still counted
                    // here and stripped later by the handler.
                    var length = newline - start;
                    if (length > MaxLine)
                    {
                        await RefuseOversizeAsync(connection).ConfigureAwait(false);
                        return;
                    }

                    // The line is copied out because the buffer is reused and may be shifted or
                    // replaced while the dispatched handler still runs.
                    var line = buffer.AsSpan(start, length).ToArray();
                    // The next search starts after this newline; start and scanned move together
                    // because everything before start is already consumed.
                    scanned = start = newline + 1;
                    Dispatch(connection, line);
                    continue;
                }

                scanned = filled;
                // Without this check a client that never sends a newline would make the buffer
                // grow forever; the unterminated tail alone is measured, not bytes of lines
                // already dispatched.
                if (filled - start > MaxLine)
                {
                    await RefuseOversizeAsync(connection).ConfigureAwait(false);
                    return;
                }

                if (filled == buffer.Length)
                {
                    if (start > 0)
                    {
                        // Reclaim the space of lines already answered before growing.
                        Buffer.BlockCopy(buffer, start, buffer, 0, filled - start);
                        filled -= start;
                        scanned -= start;
                        start = 0;
                    }
                    else
                    {
                        // Doubling stops at MaxLine + 1 bytes, enough to hold a full-size line
                        // plus its newline; a line that still finds no room is caught by the size
                        // check above, so the buffer never grows past this cap.
                        var grown = new byte[(int)Math.Min(buffer.Length * 2L, (long)MaxLine + 1)];
                        Buffer.BlockCopy(buffer, 0, grown, 0, filled);
                        buffer = grown;
                    }
                }

                var read = await connection.Pipe.ReadAsync(
                    buffer.AsMemory(filled), _stop.Token).ConfigureAwait(false);
                if (read == 0)
                    return;

                filled += read;
            }
        }
        catch (Exception)
        {
            // The client vanished or the channel is closing: nothing to answer.
        }
        finally
        {
            // Removal happens under the lock so Dispose never closes a connection twice via the
            // set; Close itself also guards against repeats.
            lock (_gate)
            {
                _connections.Remove(connection);
            }
            connection.Close();
        }
    }

    private async Task RefuseOversizeAsync(Connection connection)
    {
        // The id is null because the oversize line was never parsed; the connection is then
        // closed, as the rest of the stream cannot be framed.
        var line = Failure("null", "bad-request",
            $"A line may be at most {MaxLine / (1024 * 1024)} MiB.", null);
        await WriteAsync(connection, line).ConfigureAwait(false);
    }

    private void Dispatch(Connection connection, byte[] line)
    {
        // A command that waits on a page does not hold up the lines read after it.
        _ = Task.Run(() => HandleAsync(connection, line));
    }

    private async Task HandleAsync(Connection connection, byte[] line)
    {
        var id = "null";
        var shutdownAfter = false;
        byte[] answer;

        try
        {
            // A client that ends lines with CRLF gets the carriage return removed before parsing.
            if (line.Length > 0 && line[^1] == (byte)'\r')
                line = line.AsSpan(0, line.Length - 1).ToArray();

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(line);
            }
            catch (Exception)
            {
                throw new HostError("bad-request", "Each line must be one JSON object.");
            }

            using (document)
            {
                var request = document.RootElement;
                if (request.ValueKind != JsonValueKind.Object)
                    throw new HostError("bad-request", "Each line must be one JSON object.");

                // The id is read before anything else can fail, so later errors still carry it.
                id = IdOf(request);

                var op = Fields.String(request, "op")
                    ?? throw new HostError("bad-request", "op is required.");

                // While stopping, only list is still served, so a client can watch instances
                // close.
                if (_fleet.ShuttingDown && op != "list")
                    throw new HostError("shutting-down", "The host is stopping.");

                (Action<Utf8JsonWriter> result, shutdownAfter) = await RunAsync(op, request).ConfigureAwait(false);
                answer = Success(id, result);
            }
        }
        catch (HostError error)
        {
            answer = Failure(id, error.Code, error.Message, error.ScriptStack);
        }
        catch (Exception exception)
        {
            answer = Failure(id, Failed, exception.Message, null);
        }

        // An oversize answer is replaced by a short failure that keeps the id, so the client is
        // not left waiting.
        if (answer.Length > MaxAnswer)
            answer = Failure(id, Failed, "The answer would be larger than 64 MiB.", null);

        if (!shutdownAfter)
        {
            await WriteAsync(connection, answer).ConfigureAwait(false);
            return;
        }

        // The acknowledgement is delivered before the window closes, but a client that
        // stopped reading must not hold the shutdown hostage: the host is going either
        // way.
        await Task.WhenAny(WriteAsync(connection, answer), Task.Delay(ShutdownAnswerWaitMs)).ConfigureAwait(false);
        try
        {
            _shutdown();
        }
        catch (Exception exception)
        {
            App.Diagnostics.Step("headless: shutdown callback failed - " + exception.Message);
        }
    }

    /// <summary>
    /// The answer repeats the id the client sent, as a string or a number in the form it
    /// had. One that carries no usable id is answered with id null.
    /// </summary>
    private static string IdOf(JsonElement request)
        => request.TryGetProperty("id", out var value)
            && value.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? value.GetRawText()
            : "null";

    private async Task<(Action<Utf8JsonWriter> Result, bool ShutdownAfter)> RunAsync(string op, JsonElement request)
    {
        switch (op)
        {
            case "open":
            {
                var open = OpenRequest.Validated(Fields.String(request, "url"),
                    Fields.Int(request, "width"), Fields.Int(request, "height"),
                    Fields.Int(request, "fps"), Fields.String(request, "label"));
                var instance = _fleet.Open(open);
                return (w => w.WriteString("instance", instance.Id), false);
            }

            case "list":
                return (WriteList, false);

            case "navigate":
            {
                var instance = _fleet.Get(Fields.RequiredString(request, "instance"));
                var url = Fields.RequiredString(request, "url");
                HostUrls.Require(url);
                // The URL is validated as sent but navigated trimmed.
                await instance.NavigateAsync(url.Trim()).ConfigureAwait(false);
                return (_ => { }, false);
            }

            case "eval":
            {
                var instanceId = Fields.RequiredString(request, "instance");
                var script = Fields.RequiredString(request, "script");
                var timeoutMs = Fields.Int(request, "timeoutMs") ?? 10000;
                // Timeouts run from 1 ms to two minutes; an absent value defaults to 10 s.
                if (timeoutMs is < 1 or > 120000)
                    throw new HostError("bad-request", "timeoutMs must be 1 to 120000.");

                var instance = _fleet.Get(instanceId);
                var evaluation = instance.EvalAsync(script, timeoutMs);
                // The instance answers or times out on its own; this bounds a wait on a
                // channel that has somehow stopped delivering its answer.
                if (await Task.WhenAny(evaluation, Task.Delay(timeoutMs + EvalGraceMs)).ConfigureAwait(false) != evaluation)
                {
                    // Observing the late task's exception keeps it from surfacing as unobserved
                    // after the caller has been answered.
                    _ = evaluation.ContinueWith(t => t.Exception, TaskScheduler.Default);
                    throw new HostError("timeout", $"No value within {timeoutMs} ms.");
                }

                var outcome = await evaluation.ConfigureAwait(false);
                return (w =>
                {
                    if (outcome.ValueJson is not null)
                    {
                        w.WritePropertyName("value");
                        w.WriteRawValue(outcome.ValueJson);
                    }
                }, false);
            }

            case "console":
            {
                var instance = _fleet.Get(Fields.RequiredString(request, "instance"));
                var (messages, next) = instance.ConsoleSince(Fields.Long(request, "since"));
                return (w =>
                {
                    w.WriteStartArray("messages");
                    foreach (var message in messages)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("seq", message.Seq);
                        w.WriteString("level", message.Level);
                        w.WriteString("text", message.Text);
                        w.WriteString("source", message.Source);
                        w.WriteNumber("line", message.Line);
                        w.WriteString("at", Stamp(message.AtUtc));
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteNumber("next", next);
                }, false);
            }

            case "screenshot":
            {
                var instance = _fleet.Get(Fields.RequiredString(request, "instance"));
                var png = await instance.ScreenshotAsync().ConfigureAwait(false);
                // The bytes carry their own size; the instance's bounds are the fallback
                // only for bytes that are not a PNG.
                var (width, height) = PngSize(png) ?? (instance.Width, instance.Height);
                return (w =>
                {
                    w.WriteBase64String("png", png);
                    w.WriteNumber("width", width);
                    w.WriteNumber("height", height);
                }, false);
            }

            case "close":
                await _fleet.CloseAsync(Fields.RequiredString(request, "instance")).ConfigureAwait(false);
                return (_ => { }, false);

            case "close-all":
            {
                var closed = await _fleet.CloseAllAsync().ConfigureAwait(false);
                return (w => w.WriteNumber("closed", closed), false);
            }

            case "shutdown":
                // Shutdown starts before the answer is written, and the shutdown callback runs
                // only after the answer is written or 2000 ms pass.
                _fleet.BeginShutdown();
                return (_ => { }, true);

            default:
                throw new HostError("unknown-op", "No operation '" + op + "'.");
        }
    }

    private void WriteList(Utf8JsonWriter w)
    {
        var now = DateTime.UtcNow;
        w.WriteStartArray("instances");
        foreach (var instance in _fleet.Snapshot())
        {
            w.WriteStartObject();
            w.WriteString("instance", instance.Id);
            w.WriteString("label", instance.Label);
            w.WriteString("url", instance.Url);
            w.WriteString("title", instance.Title);
            w.WriteString("state", HostUrls.Wire(instance.State));
            w.WriteNumber("uptimeMs", Milliseconds(now - instance.OpenedUtc));
            w.WriteNumber("width", instance.Width);
            w.WriteNumber("height", instance.Height);
            w.WriteNumber("fps", instance.Fps);
            if (instance.LastError is { } last)
            {
                w.WriteStartObject("lastError");
                w.WriteString("text", last.Text);
                w.WriteString("source", last.Source);
                w.WriteNumber("line", last.Line);
                w.WriteString("at", Stamp(last.AtUtc));
                w.WriteEndObject();
            }
            else
            {
                w.WriteNull("lastError");
            }

            if (instance.JsHeapBytes is { } heap)
                w.WriteNumber("jsHeapBytes", heap);
            else
                w.WriteNull("jsHeapBytes");
            w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WriteStartObject("host");
        w.WriteString("version", App.AppInfo.Version);
        w.WriteNumber("max", _fleet.Max);
        w.WriteNumber("uptimeMs", Milliseconds(now - _fleet.StartedUtc));
        w.WriteNumber("cpuPercent", Math.Round(HostStats.CpuPercent, 1));
        w.WriteNumber("memoryBytes", HostStats.MemoryBytes);
        w.WriteEndObject();
    }

    /// <summary>
    /// A clock step backwards would make the span negative; uptime is floored at zero.
    /// </summary>
    private static long Milliseconds(TimeSpan span) => Math.Max(0, (long)span.TotalMilliseconds);

    /// <summary>
    /// Local times are converted so the trailing Z is true; unspecified kinds are written as they
    /// stand.
    /// </summary>
    private static string Stamp(DateTime at)
        => (at.Kind == DateTimeKind.Local ? at.ToUniversalTime() : at)
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// The pixel size a PNG carries: its IHDR pixel dimensions, which describe the bytes
    /// themselves. Null for bytes that are not a PNG at all or carry no positive size.
    /// </summary>
    private static (int Width, int Height)? PngSize(byte[] png)
    {
        // A PNG's first chunk begins at byte 8 with a 4-byte length, so its type name sits at
        // bytes 12 to 15 and the IHDR width and height follow at 16 and 20; fewer than 24 bytes
        // cannot hold both.
        if (png.Length < 24 || png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R')
            return null;

        // IHDR dimensions are big-endian; a value with the top bit set reads as negative here and
        // is rejected below rather than reported.
        var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        if (width <= 0 || height <= 0)
            return null;

        return (width, height);
    }

    private static byte[] Success(string id, Action<Utf8JsonWriter> result)
        => Line(w =>
        {
            w.WritePropertyName("id");
            // The id is written raw because IdOf returns the client's own JSON text, or the
            // literal null.
            w.WriteRawValue(id);
            w.WriteBoolean("ok", true);
            w.WriteStartObject("result");
            result(w);
            w.WriteEndObject();
        });

    private static byte[] Failure(string id, string code, string message, string? stack)
    {
        try
        {
            return Line(w =>
            {
                w.WritePropertyName("id");
                w.WriteRawValue(id);
                w.WriteBoolean("ok", false);
                w.WriteStartObject("error");
                w.WriteString("code", code);
                w.WriteString("message", message);
                if (stack is not null)
                    w.WriteString("stack", stack);
                w.WriteEndObject();
            });
        }
        catch (Exception)
        {
            // The last-resort line is built by hand and its message is empty, so no message text
            // can break the JSON.
            return Utf8.GetBytes(
                "{\"id\":" + id + ",\"ok\":false,\"error\":{\"code\":\"" + code + "\",\"message\":\"\"}}\n");
        }
    }

    private static byte[] Line(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>();
        // The relaxed encoder leaves non-ASCII and HTML characters unescaped, keeping the answer
        // bytes smaller.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }

        var line = new byte[buffer.WrittenCount + 1];
        buffer.WrittenSpan.CopyTo(line);
        line[^1] = (byte)'\n';
        return line;
    }

    private async Task WriteAsync(Connection connection, byte[] line)
    {
        try
        {
            // One writer at a time per connection: handlers finish in any order, and interleaved
            // writes would split lines.
            await connection.WriteLock.WaitAsync(_stop.Token).ConfigureAwait(false);
            try
            {
                await connection.Pipe.WriteAsync(line, _stop.Token).ConfigureAwait(false);
                await connection.Pipe.FlushAsync(_stop.Token).ConfigureAwait(false);
            }
            finally
            {
                connection.WriteLock.Release();
            }
        }
        catch (Exception)
        {
            // The client is gone: its problem, not the host's.
        }
    }

    private static void DisposeQuietly(IDisposable disposable)
    {
        try { disposable.Dispose(); } catch { }
    }

    /// <summary>One client connection, collecting its lines until the end.</summary>
    private sealed class Connection
    {
        private int _closed;

        internal Connection(NamedPipeServerStream pipe)
        {
            Pipe = pipe;
        }

        internal NamedPipeServerStream Pipe { get; }

        internal SemaphoreSlim WriteLock { get; } = new(1, 1);

        internal void Close()
        {
            // Close may be called from Dispose and from the serve loop at once; the exchange lets
            // only the first call dispose the pipe.
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;

            DisposeQuietly(Pipe);
        }
    }

    /// <summary>
    /// Field readers for a request object. Absence is not an error; a present field of
    /// the wrong type is, because the client said it and ignoring it would answer a
    /// question it never asked.
    /// </summary>
    private static class Fields
    {
        internal static string? String(JsonElement request, string name)
        {
            if (!request.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                return null;

            if (value.ValueKind != JsonValueKind.String)
                throw new HostError("bad-request", name + " must be a string.");

            try
            {
                // GetString throws on text that cannot become a valid .NET string; that becomes a
                // request error, not a failure.
                return value.GetString();
            }
            catch (InvalidOperationException)
            {
                // Lone surrogates and the like: text the pipeline cannot carry.
                throw new HostError("bad-request", name + " is not valid text.");
            }
        }

        internal static string RequiredString(JsonElement request, string name)
            => String(request, name) ?? throw new HostError("bad-request", name + " is required.");

        internal static int? Int(JsonElement request, string name)
        {
            if (!request.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                return null;

            // Fractions and values outside int range are refused, not rounded or clipped.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number))
                throw new HostError("bad-request", name + " must be a whole number.");

            return number;
        }

        internal static long? Long(JsonElement request, string name)
        {
            if (!request.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
                return null;

            if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
                throw new HostError("bad-request", name + " must be a whole number.");

            return number;
        }
    }

    /// <summary>
    /// Server ends of a named pipe for this account and nobody else: owner-only, no
    /// remote clients, up to the system instance limit, byte-framed, and refusing a
    /// second server holding the same name.
    /// </summary>
    /// <remarks>
    /// Created natively so that the owner-only descriptor, the first-instance flag and
    /// the refusal of remote clients all apply to the handle from the start.
    /// </remarks>
    private static class HostPipe
    {
        private const uint PipeAccessDuplex = 0x00000003;

        private const uint FileFlagOverlapped = 0x40000000;

        private const uint FileFlagFirstPipeInstance = 0x00080000;

        private const uint PipeRejectRemoteClients = 0x00000008;

        /// <summary>
        /// 255 is the system's value for no instance limit.
        /// </summary>
        private const uint UnlimitedInstances = 255;

        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes
        {
            public int Length;
            public nint SecurityDescriptor;
            public int InheritHandle;
        }

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Microsoft.Win32.SafeHandles.SafePipeHandle CreateNamedPipeW(
            string name,
            uint openMode,
            uint pipeMode,
            uint maxInstances,
            uint outBufferSize,
            uint inBufferSize,
            uint defaultTimeout,
            ref SecurityAttributes attributes);

        internal static NamedPipeServerStream Create(string name, bool firstInstance)
        {
            // Without kernel32 (Mono on Linux) a plain pipe of the same name serves; it is a socket
            // in the user's own temporary folder.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, PipeBuffer, PipeBuffer);

            byte[] descriptor;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                var user = identity.User ?? throw new InvalidOperationException("No user for this process.");
                var security = new PipeSecurity();
                // Protecting the rules drops any inherited entries, so the current user's
                // full-control rule is the only one.
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
                security.SetOwner(user);
                descriptor = security.GetSecurityDescriptorBinaryForm();
            }

            // The descriptor stays pinned until the native call returns, because the system reads
            // it through the raw pointer.
            var pinned = GCHandle.Alloc(descriptor, GCHandleType.Pinned);
            try
            {
                var attributes = new SecurityAttributes
                {
                    Length = Marshal.SizeOf<SecurityAttributes>(),
                    SecurityDescriptor = pinned.AddrOfPinnedObject(),
                    InheritHandle = 0
                };

                var handle = CreateNamedPipeW(
                    @"\\.\pipe\" + name,
                    PipeAccessDuplex | FileFlagOverlapped | (firstInstance ? FileFlagFirstPipeInstance : 0u),
                    PipeRejectRemoteClients,
                    UnlimitedInstances,
                    PipeBuffer,
                    PipeBuffer,
                    0,
                    ref attributes);

                if (handle.IsInvalid)
                {
                    // The error code is read before anything else runs, since later calls may
                    // overwrite it.
                    var error = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    throw new Win32Exception(error);
                }

                try
                {
                    return new NamedPipeServerStream(PipeDirection.InOut, isAsync: true, isConnected: false, handle);
                }
                catch
                {
                    handle.Dispose();
                    throw;
                }
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}
