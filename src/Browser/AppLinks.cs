using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

using eldeDor.App;

namespace eldeDor.Browser;

/// <summary>
/// Hands a non-browser address to the operating system, which knows the other applications.
/// <para>
/// The address is handed over as typed apart from one thing: every character outside the set an
/// address may carry verbatim is percent-encoded, so a <c>"</c> or a space in a link's own query cannot
/// end the argument. Sequences that are already percent-encoded are kept as the page wrote them.
/// The OS's <c>ShellExecute</c> starts the application its scheme is mapped to, with the address as
/// its only argument.
/// </para>
/// <para>
/// A scheme is handed over only when an application is registered behind it, so <see cref="AppFor"/>
/// consults the handler registry before anything is handed over.
/// </para>
/// </summary>
internal static class AppLinks
{
  /// <summary>An address longer than this fails inside <c>ShellExecute</c>; this reports instead of failing silently.</summary>
  const int MaxLength = 2048;
  const int AssocFIsProtocol = 0x1000, AssocStrFriendlyAppName = 4, AssocStrProgId = 0x14;

  /// <summary>Whether <paramref name="url"/> names an application rather than an HTTP resource.</summary>
  internal static bool IsForeign(string? url)
  {
    var scheme = SchemeOf(url);
    return scheme is not null && !EngineSchemes.Contains(scheme);
  }

  /// <summary>
  /// Whether hand-off is permitted for <paramref name="url"/> and the application it would run;
  /// null when it is not. Consulted, never assumed.
  /// </summary>
  internal static string? AppFor(string? url)
  {
    var scheme = SchemeOf(url);
    // Refused schemes are turned away before the registry is asked, so a registered handler cannot
    // unlock them.
    if (scheme is null || EngineSchemes.Contains(scheme) || Refused.Contains(scheme)) return null;
    var app = Query(scheme, AssocStrFriendlyAppName);
    if (app is null) return null;
    var progId = Query(scheme, AssocStrProgId);
    // A ProgId of "Undecided", or an empty name, is no application to show: the link is named instead.
    return string.Equals(progId, "Undecided", StringComparison.OrdinalIgnoreCase) || app.Length == 0
      ? Locale.T("a {scheme}: link", ("scheme", scheme))
      : app;
  }

  /// <summary>Hands <paramref name="url"/> to the operating system. False when nothing handles it.</summary>
  internal static bool Open(string? url)
  {
    var scheme = SchemeOf(url);
    if (AppFor(url) is null) return false;
    // The URL is non-null here because AppFor returned non-null, which requires a scheme.
    var address = Escape(url!);
    // Length is checked after escaping, since encoding can triple each byte.
    if (address.Length > MaxLength)
    {
      Diagnostics.Step($"applink: too long {scheme}: {address.Length}");
      return false;
    }
    try
    {
      // Argument-based, never a command line string: the address reaches ShellExecute as one argument.
      Process.Start(ShellOpen(address))?.Dispose();
      Diagnostics.Step("applink: opened " + scheme + ":");
      return true;
    }
    catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
    {
      Diagnostics.Step("applink: failed " + scheme + ": " + ex.Message);
      return false;
    }
  }

  /// <summary>The scheme of an absolute URL, lower-cased, or null when there is none.</summary>
  static string? SchemeOf(string? url)
  {
    var text = (url ?? "").Trim();
    var colon = text.IndexOf(':');
    // A scheme must be at least two characters, which also keeps drive paths like "C:\" from
    // reading as schemes.
    if (colon < 2 || !char.IsAsciiLetter(text[0])) return null;
    for (var i = 1; i < colon; i++)
      if (!char.IsAsciiLetterOrDigit(text[i]) && text[i] is not ('+' or '-' or '.')) return null;
    return text[..colon].ToLowerInvariant();
  }

  /// <summary>
  /// The address as <c>ShellExecuteW</c> is handed it: characters outside the verbatim set are
  /// percent-encoded, everything else travels as written.
  /// </summary>
  static string Escape(string url)
  {
    // Escaping works on UTF-8 bytes, so each byte of a non-ASCII character becomes its own %XX.
    var bytes = Encoding.UTF8.GetBytes(url.Trim());
    var result = new StringBuilder(bytes.Length);
    for (var i = 0; i < bytes.Length; i++)
    {
      var b = bytes[i];
      var ch = (char)b;
      if (b < 0x80 && (char.IsAsciiLetterOrDigit(ch) || ";/?:@&=+$,!'()*-._~#[]".Contains(ch)))
      {
        result.Append(ch);
        continue;
      }
      // Already-encoded input is kept as its author wrote it.
      if (ch == '%' && i + 2 < bytes.Length && char.IsAsciiHexDigit((char)bytes[i + 1]) && char.IsAsciiHexDigit((char)bytes[i + 2]))
      {
        result.Append(ch);
        continue;
      }
      result.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
    }
    return result.ToString();
  }

  /// <summary>
  /// <c>AssocQueryStringW</c> into a caller-owned buffer, its size given in <c>pszOut</c>'s own units.
  /// </summary>
  [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  static extern int AssocQueryStringW(int flags, int str, string pszAssoc, string? pszExtra,
    [Out] char[] pszOut, ref uint pcchOut);

  static string? Query(string scheme, int what)
  {
    // Returns null on any failure, including a value longer than the 1024-character buffer.
    var buffer = new char[1024];
    var length = (uint)buffer.Length;
    try { if (AssocQueryStringW(AssocFIsProtocol, what, scheme, null, buffer, ref length) != 0) return null; }
    catch (DllNotFoundException) { return XdgHandler(scheme); }
    // The text ends at its NUL; without one the whole buffer is taken.
    var end = Array.IndexOf(buffer, '\0');
    return new string(buffer, 0, end < 0 ? buffer.Length : end).Trim();
  }

  /// <summary>
  /// Shell execution of a file, folder or address. Mono's opens nothing on Linux, so there the
  /// desktop's xdg-open is handed the target as one argument.
  /// </summary>
  internal static ProcessStartInfo ShellOpen(string target)
  {
    if (Environment.OSVersion.Platform == PlatformID.Win32NT) return new ProcessStartInfo(target) { UseShellExecute = true };
    var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
    psi.ArgumentList.Add(target);
    return psi;
  }

  /// <summary>
  /// Without shlwapi (Linux) the desktop's handler registry answers: xdg-mime names the application's
  /// desktop entry, or nothing when no application takes the scheme.
  /// </summary>
  static string? XdgHandler(string scheme)
  {
    try
    {
      var psi = new ProcessStartInfo("xdg-mime") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
      foreach (var arg in new[] { "query", "default", "x-scheme-handler/" + scheme }) psi.ArgumentList.Add(arg);
      using var process = Process.Start(psi)!;
      var entry = process.StandardOutput.ReadToEnd().Trim();
      process.WaitForExit();
      return entry.Length == 0 ? null : entry.EndsWith(".desktop", StringComparison.OrdinalIgnoreCase) ? entry[..^8] : entry;
    }
    catch (Win32Exception) { return null; }
  }

  /// <summary>Schemes the engine serves itself, never passed to the operating system.</summary>
  static readonly HashSet<string> EngineSchemes = new(StringComparer.OrdinalIgnoreCase)
  {
    "http", "https", "about", "blob", "data", "file", "filesystem", "javascript", "view-source",
    "eldedor", "chrome", "chrome-error", "chrome-untrusted", "chrome-extension", "devtools", "ws", "wss"
  };

  /// <summary>
  /// Schemes never handed to the operating system, whatever application is registered behind them.
  /// </summary>
  static readonly HashSet<string> Refused = new(StringComparer.OrdinalIgnoreCase)
  {
    "afp", "disk", "disks", "hcp", "ie.http", "ms-help", "nntp", "res", "shell", "vbscript",
    "vnd.ms.radio", "ms-msdt", "search-ms", "search", "ms-officecmd"
  };
}
