/*
 * Starts the program's own eldeDor.exe under mono in headless mode and talks to it over a named
 * pipe. The host writes the pipe's address to AppInfo.HeadlessChannelPath. Each request is one
 * JSON line with an id and an op. Each answer is one JSON line echoing the id, with ok and either
 * result or error.code. Raw, Call, Ok and Refused add those layers one at a time. xUnit builds a
 * new instance for each test, so each test gets its own host, and Dispose ends it.
 * ConsoleWindowTests instead drives the ConsoleWindow against an in-process Fleet.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using eldeDor.App;
using eldeDor.Headless;

namespace eldeDor.Tests;

/// <summary>A headless host started as the program starts it, driven through its control pipe.</summary>
public sealed class HeadlessTests : IDisposable
{
    private readonly Process _host;
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;
    /// <summary>
    /// Incremented for each request so every answer can be matched to the request that caused it.
    /// </summary>
    private int _id;

    public HeadlessTests()
    {
        _host = StartHost();
        _pipe = Connect();
        _reader = new StreamReader(_pipe, new UTF8Encoding(false));
    }

    public void Dispose()
    {
        _pipe.Dispose();
        // Kill runs only if the host is still up; tests that shut it down end it themselves. The
        // record file is deleted either way.
        if (!_host.HasExited) { _host.Kill(); _host.WaitForExit(); }
        File.Delete(AppInfo.HeadlessChannelPath);
    }

    internal static Process StartHost()
    {
        // Deleted first so the wait below sees the file written by this host, not one left behind.
        File.Delete(AppInfo.HeadlessChannelPath);
        // The program's own build, beside its own dependencies.
        var exe = Path.Combine(PasswordMapServer.RepoRoot, "src", "bin", "Debug", "net48", "eldeDor.exe");
        // The net48 build runs under mono with the "headless" argument, as the program itself
        // starts it.
        var host = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" headless") { UseShellExecute = false })!;
        TestProfile.WaitFor(() => File.Exists(AppInfo.HeadlessChannelPath));
        return host;
    }

    private static NamedPipeClientStream Connect()
    {
        var address = File.ReadAllText(AppInfo.HeadlessChannelPath).Trim();
        // The record holds a Windows-style pipe path; NamedPipeClientStream takes only the name
        // after the \\.\pipe\ prefix.
        Assert.StartsWith(@"\\.\pipe\eldeDor.headless.", address);
        var pipe = new NamedPipeClientStream(".", address.Substring(@"\\.\pipe\".Length), PipeDirection.InOut);
        pipe.Connect(5000);
        return pipe;
    }

    private JsonObject Raw(string line)
    {
        // A newline ends each request; the bytes are written and flushed at once so the host sees
        // the whole line.
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        _pipe.Write(bytes, 0, bytes.Length);
        _pipe.Flush();
        // Bounded, so a host that never answers fails the test instead of holding it.
        var answer = Task.Run(_reader.ReadLine);
        Assert.True(answer.Wait(60000), "no answer to " + line);
        return (JsonObject)JsonNode.Parse(answer.Result!)!;
    }

    private JsonObject Call(string op, JsonObject? fields = null)
    {
        var request = fields ?? new JsonObject();
        // Writes id and op into the caller's fields object, so each object must be used for one
        // call only.
        request["id"] = ++_id;
        request["op"] = op;
        var answer = Raw(request.ToJsonString());
        // Only one request is outstanding at a time, so the next line read must carry the id just
        // sent.
        Assert.Equal(_id, (int)answer["id"]!);
        return answer;
    }

    private JsonObject Ok(string op, JsonObject? fields = null)
    {
        var answer = Call(op, fields);
        // The whole answer becomes the failure message, so an unexpected refusal shows its error
        // code.
        Assert.True((bool)answer["ok"]!, answer.ToJsonString());
        return (JsonObject)answer["result"]!;
    }

    private string Refused(string op, JsonObject? fields = null)
    {
        var answer = Call(op, fields);
        Assert.False((bool)answer["ok"]!, answer.ToJsonString());
        return (string)answer["error"]!["code"]!;
    }

    /// <summary>
    /// Single fails if the instance is missing or listed twice.
    /// </summary>
    private JsonObject Listed(string instance) =>
        ((JsonArray)Ok("list")["instances"]!).Cast<JsonObject>().Single(i => (string)i["instance"]! == instance);

    [Fact]
    public void OpenListNavigateAndClose()
    {
        var plain = (string)Ok("open")["instance"]!;
        var sized = (string)Ok("open", new() { ["url"] = "about:blank", ["width"] = 320, ["height"] = 200, ["fps"] = 5, ["label"] = "small" })["instance"]!;
        var listed = Listed(sized);
        Assert.Equal(("small", 320, 200, 5), ((string)listed["label"]!, (int)listed["width"]!, (int)listed["height"]!, (int)listed["fps"]!));
        // An open without a size is expected to default to a width of 1280.
        Assert.Equal(1280, (int)Listed(plain)["width"]!);
        var host = (JsonObject)Ok("list")["host"]!;
        // The host reports a cap of eight instances, which RefusalsCarryTheirCodes runs into.
        Assert.Equal((AppInfo.Version, 8), ((string)host["version"]!, (int)host["max"]!));
        Assert.True((long)host["memoryBytes"]! > 0);

        using var page = WindowTests.Serve("<title>Served title</title>hello");
        Ok("navigate", new() { ["instance"] = plain, ["url"] = page.Url });
        // navigate answers before the page loads, so the list is polled until both the title and
        // the ready state show.
        TestProfile.WaitFor(() => (string)Listed(plain)["title"]! == "Served title" && (string)Listed(plain)["state"]! == "ready");

        Ok("close", new() { ["instance"] = plain });
        Assert.Equal("no-instance", Refused("eval", new() { ["instance"] = plain, ["script"] = "1" }));
        // Only the sized instance is left, so close-all reports one closed.
        Assert.Equal(1, (int)Ok("close-all")["closed"]!);
        Assert.Empty((JsonArray)Ok("list")["instances"]!);
    }

    [Fact]
    public void EvalConsoleAndScreenshot()
    {
        var id = (string)Ok("open", new() { ["width"] = 300, ["height"] = 150 })["instance"]!;
        // Goes through Call, not Ok, so error answers can be inspected; timeoutMs is sent only
        // when given.
        JsonObject Eval(string script, int? timeoutMs = null) =>
            Call("eval", timeoutMs is null ? new() { ["instance"] = id, ["script"] = script } : new() { ["instance"] = id, ["script"] = script, ["timeoutMs"] = timeoutMs });

        Assert.Equal("{\"a\":[1,\"two\"]}", Eval("({a: [1, 'two']})")["result"]!["value"]!.ToJsonString());
        Assert.Null(((JsonObject)Eval("undefined")["result"]!)["value"]);

        // A second evaluation is made while the first copies its value, and copies its own after the first has released its handles.
        string Request(string script) => new JsonObject { ["id"] = ++_id, ["op"] = "eval", ["instance"] = id, ["script"] = script }.ToJsonString();
        // Written without reading its answer: toJSON busy-waits 400 ms, and the 150 ms sleep lets
        // that copy start before the second request goes out.
        var copying = Encoding.UTF8.GetBytes(Request("({toJSON: function () { var t = Date.now(); while (Date.now() - t < 400); return 'first'; }})") + "\n");
        _pipe.Write(copying, 0, copying.Length);
        Thread.Sleep(150);
        // Raw reads one answer and the reader takes the other. Their order is not fixed, so they
        // are sorted by id before comparing.
        var answers = new[] { Raw(Request("(function () { var t = Date.now(); while (Date.now() - t < 400); return {second: 2}; })()")), (JsonObject)JsonNode.Parse(_reader.ReadLine()!)! };
        Assert.Equal(["\"first\"", "{\"second\":2}"], answers.OrderBy(a => (int)a["id"]!).Select(a => a["result"]?["value"]?.ToJsonString()));

        var thrown = Eval("function f() { throw new Error('boom'); } f()")["error"]!;
        Assert.Equal(("exception", "Error: boom"), ((string)thrown["code"]!, (string)thrown["message"]!));
        Assert.Contains("at f", (string)thrown["stack"]!);
        // An endless loop with a 300 ms limit is expected to end in a timeout code rather than
        // hang the host.
        Assert.Equal("timeout", (string)Eval("while (true) {}", 300)["error"]!["code"]!);

        Eval("console.log('first'); console.error('second')");
        var all = Ok("console", new() { ["instance"] = id });
        var messages = ((JsonArray)all["messages"]!).Cast<JsonObject>().ToList();
        Assert.Equal(["first", "second"], messages.Select(m => (string)m["text"]!));
        Assert.Equal(["info", "error"], messages.Select(m => (string)m["level"]!));
        // since is inclusive: starting at the last message's seq returns that message alone, and
        // next stays the same.
        var since = Ok("console", new() { ["instance"] = id, ["since"] = (long)messages[^1]["seq"]! });
        Assert.Equal("second", (string)((JsonArray)since["messages"]!).Single()!["text"]!);
        Assert.Equal((long)all["next"]!, (long)since["next"]!);

        var shot = Ok("screenshot", new() { ["instance"] = id });
        // The screenshot is expected at the opened size, and its base64 PNG decodes to an image of
        // that size.
        Assert.Equal((300, 150), ((int)shot["width"]!, (int)shot["height"]!));
        using var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)shot["png"]!)));
        Assert.Equal(new Size(300, 150), image.Size);
    }

    [Fact]
    public void RefusalsCarryTheirCodes()
    {
        // Sent through Raw because text that isn't JSON has no id to check.
        Assert.Equal("bad-request", (string)Raw("this is no JSON")["error"]!["code"]!);
        Assert.Equal("unknown-op", Refused("fly"));
        Assert.Equal("bad-url", Refused("open", new() { ["url"] = "file:///etc/passwd" }));
        Assert.Equal("no-instance", Refused("screenshot", new() { ["instance"] = "nobody" }));
        // A 101-character label is refused as a bad request.
        Assert.Equal("bad-request", Refused("open", new() { ["label"] = new string('x', 101) }));
        // Eight opens fill the cap, so the ninth is refused with "cap".
        for (var i = 0; i < 8; i++) Ok("open");
        Assert.Equal("cap", Refused("open"));
    }

    [Fact]
    public void ShutdownEndsTheHostAndRemovesTheRecord()
    {
        Ok("open");
        Ok("shutdown");
        // shutdown must end the process within 20 seconds and remove the pipe's record file.
        Assert.True(_host.WaitForExit(20000));
        Assert.False(File.Exists(AppInfo.HeadlessChannelPath));
    }

    [Fact]
    public void HostStopperStopsARunningHost()
    {
        // HostStopper finds the running host and reports Gone; a second call, with no host left,
        // reports Gone too.
        Assert.Equal(HostStopOutcome.Gone, HostStopper.StopRunningHost(TimeSpan.FromSeconds(15)));
        Assert.True(_host.WaitForExit(20000));
        Assert.Equal(HostStopOutcome.Gone, HostStopper.StopRunningHost(TimeSpan.FromSeconds(1)));
    }
}

/// <summary>The console window's own buttons, through the fleet it shows.</summary>
public class ConsoleWindowTests
{
    [Fact]
    public void OpenCloseAndCloseAllGoThroughTheFleet()
    {
        // The window's awaits come back through its own message loop, which WaitFor drives here,
        // not through the test runner's threads.
        var runner = SynchronizationContext.Current;
        using var loop = new ThisThreadContext();
        try { OpenCloseAndCloseAll(loop); }
        finally { SynchronizationContext.SetSynchronizationContext(runner); }
    }

    /// <summary>
    /// Posts to this thread's message queue. Mono's WindowsFormsSynchronizationContext posts to the
    /// thread that first made one, which under the runner can be an earlier test's thread; Mono
    /// installs it when a thread makes its first window, so this one is set after that.
    /// </summary>
    private sealed class ThisThreadContext : SynchronizationContext, IDisposable
    {
        private readonly Control _marshal = new();
        internal ThisThreadContext() => _marshal.CreateControl();
        /// <summary>
        /// BeginInvoke queues each callback on the thread that created the control, through its
        /// message loop.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => _marshal.BeginInvoke(d, state);
        public void Dispose() => _marshal.Dispose();
    }

    private static void OpenCloseAndCloseAll(SynchronizationContext loop)
    {
        var fleet = new Fleet();
        using var window = new ConsoleWindow(fleet);
        window.Reveal();
        SynchronizationContext.SetSynchronizationContext(loop);
        var address = TestProfile.Find<TextBox>(window, b => b.AccessibleName == "Address");
        var open = TestProfile.Find<Button>(window, b => b.Text == "Open");

        address.Text = "about:blank";
        open.PerformClick();
        open.PerformClick();
        // The fleet counts both instances right after the clicks, even before the list has shown
        // them.
        Assert.Equal(2, fleet.Count);
        // The row is chosen as a click on it would, once the list shows it.
        var list = TestProfile.Find<InstanceList>(window, _ => true);
        TestProfile.WaitFor(() => list.Count == 2);
        // Snapshot()[0] is the first instance opened, and it is the one the Close button should
        // remove.
        list.Select(fleet.Snapshot()[0].Id);
        TestProfile.Find<Button>(window, b => b.Text == "Close").PerformClick();
        // A close waits for the browser to go, up to the instance's own limits.
        TestProfile.WaitFor(() => fleet.Count == 1, 30);
        TestProfile.Find<Button>(window, b => b.Text == "Close all").PerformClick();
        TestProfile.WaitFor(() => fleet.Count == 0, 30);
    }
}
