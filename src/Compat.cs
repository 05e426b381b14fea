// Compat: members newer than .NET Framework 4.8 that neither it nor the Polyfill package has,
// as C# 14 extension members, so the files that call them stay as written.
namespace eldeDor;

/// <summary>The high-DPI modes of newer WinForms; net48 takes its DPI awareness from the manifest.</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Compat
{
    extension(Application)
    {
        /// <summary>net48 reads DPI awareness from app.config and the manifest, so nothing is set at run time.</summary>
        internal static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
