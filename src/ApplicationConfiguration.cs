/*
 * Sets process-wide WinForms visual styles, text rendering and per-monitor DPI mode, which must
 * happen before any window is created.
 */
namespace eldeDor
{
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        }
    }
}
