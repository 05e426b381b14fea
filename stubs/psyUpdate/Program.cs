// Stand-in for psyUpdate, the updater eldeDor hands its updates to. It honours the contract that
// src/App/UpdateChecker.cs drives: the arguments, the INFO lines it reads, the exit codes (0 nothing
// new, 5 staged, 3 refused, anything else failed) and the staging marker.
//
// The manifest URL's host is a placeholder, so a local folder stands for it: PSYUPDATE_FEED names the
// folder that holds the manifest (the URL's last segment) and the installers it names. A manifest is
// {"version": "1.5.0", "setup": "eldeDor_Setup.exe", "exe": "eldeDor.exe", "declined": false};
// "declined" is the operator turning that release down for this machine. A manifest for another
// program's exe, or an install folder without the exe, is refused.
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class PsyUpdate
{
    private const int NothingNew = 0, Failed = 1, Refused = 3, Staged = 5;

    private static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "psyUpdate");

    private static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
        string Option(string name) => options.TryGetValue(name, out var value) ? value : throw new ArgumentException("--" + name + " is required");
        try
        {
            var exe = Option("exe");
            var installDir = Option("installDir");
            var marker = Path.Combine(Home, "staged", Path.GetFileNameWithoutExtension(exe) + ".json");
            return Option("mode") switch
            {
                "check" => Check(Option("manifestUrl"), installDir, exe, marker),
                "apply" => Apply(installDir, exe, marker, options.TryGetValue("waitForPid", out var pid) ? int.Parse(pid) : 0),
                var mode => throw new ArgumentException("unknown mode " + mode),
            };
        }
        catch (Exception e)
        {
            Log("ERROR: " + e.Message);
            Console.Error.WriteLine("ERROR: " + e.Message);
            return Failed;
        }
    }

    private static int Check(string manifestUrl, string installDir, string exe, string marker)
    {
        var feed = Environment.GetEnvironmentVariable("PSYUPDATE_FEED") ?? throw new InvalidOperationException("PSYUPDATE_FEED names no feed folder");
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(feed, new Uri(manifestUrl).Segments.Last())))!.AsObject();
        var version = (string)manifest["version"]!;
        var setup = (string)manifest["setup"]!;
        Say($"INFO: Manifest {version}, {setup}");

        var installed = Path.Combine(installDir, exe);
        if ((string?)manifest["exe"] != exe || !File.Exists(installed))
        {
            Say("INFO: Refused: this install is not one the manifest serves");
            return Refused;
        }
        if (Version.Parse(version) <= AssemblyName.GetAssemblyName(installed).Version)
        {
            Say("INFO: Up to date");
            return NothingNew;
        }

        var staged = Path.Combine(Home, "staged", Path.GetFileName(setup));
        if (!File.Exists(staged) || ReadVersion(marker) != version)
        {
            Say($"INFO: Downloading {setup}");
            Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
            File.Copy(Path.Combine(feed, setup), staged, overwrite: true);
        }
        File.WriteAllText(marker, new JsonObject
        {
            ["version"] = version,
            ["setupPath"] = staged,
            ["declined"] = (bool?)manifest["declined"] ?? false,
        }.ToJsonString());
        Say($"INFO: Staged {version}");
        return Staged;
    }

    /// <summary>Waits for the browser to exit, runs the staged installer into the install folder, and starts the browser again.</summary>
    private static int Apply(string installDir, string exe, string marker, int waitForPid)
    {
        // Looked up again until it is gone: Mono's WaitForExit returns at once for a process that is not its child.
        if (waitForPid > 0)
            try { while (true) { Process.GetProcessById(waitForPid).WaitForExit(); Thread.Sleep(200); } }
            catch (ArgumentException) { }
        var staged = JsonNode.Parse(File.ReadAllText(marker))!.AsObject();
        if ((bool?)staged["declined"] == true) return Refused;
        var setup = (string)staged["setupPath"]!;
        Log($"INFO: Installing {staged["version"]} from {setup}");
        using (var installer = Process.Start(new ProcessStartInfo(setup, $"--installDir \"{installDir}\"") { UseShellExecute = false })!)
        {
            installer.WaitForExit();
            if (installer.ExitCode != 0)
            {
                Log($"ERROR: The installer exited with {installer.ExitCode}");
                return Failed;
            }
        }
        File.Delete(marker);
        Process.Start(new ProcessStartInfo(Path.Combine(installDir, exe)) { UseShellExecute = false, WorkingDirectory = installDir })?.Dispose();
        return NothingNew;
    }

    private static string? ReadVersion(string marker)
    {
        try { return (string?)JsonNode.Parse(File.ReadAllText(marker))?["version"]; }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    private static void Say(string line)
    {
        Console.WriteLine(line);
        Log(line);
    }

    private static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(Home);
            File.AppendAllText(Path.Combine(Home, "psyUpdate.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
}
