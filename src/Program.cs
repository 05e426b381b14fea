using eldeDor.App;
using eldeDor.Browser;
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

        if (!CefBootstrap.Initialize()) return;
        UpdateChecker.EvaluateLastApplyAttempt();
        UpdateChecker.TryStartOncePerProcess();
        Application.Run(new BrowserAppContext(args.Select(UrlHelper.HandOver).OfType<string>().ToList()));
        CefBootstrap.Shutdown();
    }
}
