using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace eldeDor.Headless;

/// <summary>
/// Asks a running headless host to shut down through its control pipe, as the updater's hand-over
/// needs. The channel record names the pipe; the host is gone once its record vanishes or its pipe
/// refuses a connection.
/// </summary>
internal static class HostStopper
{
    private const string PipePrefix = @"\\.\pipe\";

    internal static HostStopOutcome StopRunningHost(TimeSpan timeout)
    {
        var name = RecordedPipe();
        if (name is null) return HostStopOutcome.Gone;

        try
        {
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            pipe.Connect(2000);
            var request = Encoding.UTF8.GetBytes("{\"id\":\"stop\",\"op\":\"shutdown\"}\n");
            pipe.Write(request, 0, request.Length);
            pipe.Flush();
            var answer = new StreamReader(pipe, new UTF8Encoding(false)).ReadLine();
            using var reply = JsonDocument.Parse(answer ?? "{}");
            if (!reply.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return HostStopOutcome.NotAsked;
        }
        catch (JsonException) { return HostStopOutcome.NotAsked; }
        catch (Exception e) when (Refused(e))
        {
            // A record whose pipe refuses is left over from a host that has already gone.
            return HostStopOutcome.Gone;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return HostStopOutcome.NotAsked; }

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (RecordedPipe() != name || !Listening(name)) return HostStopOutcome.Gone;
            Thread.Sleep(200);
        }
        return HostStopOutcome.StillStopping;
    }

    private static string? RecordedPipe()
    {
        try
        {
            var address = File.ReadAllText(App.AppInfo.HeadlessChannelPath).Trim();
            return address.StartsWith(PipePrefix, StringComparison.Ordinal) ? address.Substring(PipePrefix.Length) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool Listening(string name)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            pipe.Connect(500);
            return true;
        }
        catch (Exception e) { return !Refused(e); }
    }

    /// <summary>
    /// A pipe that is not there: connecting times out while waiting for it to appear. A live host
    /// always has an instance waiting, so the timeout means no host.
    /// </summary>
    private static bool Refused(Exception e) =>
        e is FileNotFoundException or TimeoutException or System.Net.Sockets.SocketException;
}
