using eldeDor.App;
using eldeDor.Browser;
using eldeDor.Headless;
using eldeDor.Storage;

namespace eldeDor;

internal static class Program
{
    /// <summary>
    /// The browser, or with <c>headless</c> as the first argument the headless host. The browser's
    /// other arguments are addresses the system hands it; what UrlHelper.HandOver refuses is dropped.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Locale.Use(Vault.Current.Settings.Language);

        if (args.Length > 0 && args[0] == "headless")
        {
            RunHeadless();
            return;
        }

        if (!CefBootstrap.Initialize()) return;
        UpdateChecker.EvaluateLastApplyAttempt();
        UpdateChecker.TryStartOncePerProcess();
        Application.Run(new BrowserAppContext(args.Select(UrlHelper.HandOver).OfType<string>().ToList()));
        CefBootstrap.Shutdown();
    }

    /// <summary>
    /// The headless host: the console window, the fleet of off-screen browsers, and the control
    /// pipe that other programs drive it through. The shutdown op ends it.
    /// </summary>
    internal static void RunHeadless()
    {
        if (!CefBootstrap.Initialize()) return;
        var fleet = new Fleet();
        var window = new ConsoleWindow(fleet);
        var channel = new ControlChannel(fleet, () => window.BeginInvoke(() =>
        {
            window.AllowClose();
            window.Close();
        }));
        channel.Start();
        window.Reveal();
        Application.Run(window);

        channel.Dispose();
        fleet.CloseAllAsync().Wait(TimeSpan.FromSeconds(10));
        CefBootstrap.Shutdown();
    }
}
