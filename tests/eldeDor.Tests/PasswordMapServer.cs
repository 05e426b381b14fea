using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace eldeDor.Tests;

/// <summary>Runs stubs/passwordmap/server.py on this machine, with one fresh account per test.</summary>
internal static class PasswordMapServer
{
    internal static readonly int Port = FreePort();
    internal static string Api => $"http://127.0.0.1:{Port}/api/v1";
    internal static readonly string[] Accounts = ["newbie", "offline", "conflict", "changer", "leaver", "devices", "hasty", "narrow"];
    internal const string ResetPassword = "set-by-the-website";
    private static Process? _server;

    internal static void EnsureRunning()
    {
        if (_server is { HasExited: false }) return;
        var args = string.Join(" ", Accounts.Select(a => $"--account {a}:{ResetPassword}"));
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(RepoRoot, "stubs", "passwordmap", "server.py")}\" {Port} {args} --signin-limit 3")
        {
            UseShellExecute = false, RedirectStandardOutput = true,
        })!;
        _server.StandardOutput.ReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    }

    internal static void Stop()
    {
        if (_server is { HasExited: false }) { _server.Kill(); _server.WaitForExit(); }
    }

    internal static string RepoRoot
    {
        get
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "eldeDor.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
            return dir;
        }
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
