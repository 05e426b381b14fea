// Compat: members newer than .NET Framework 4.8 that neither it nor the Polyfill package has,
// as C# 14 extension members, so the files that call them stay as written.
namespace eldeDor;

/// <summary>The high-DPI modes of newer WinForms; net48 takes its DPI awareness from the manifest.</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Compat
{
    extension(TextBox box)
    {
        /// <summary>A hint shown in the box while it is empty: a grey label laid over it that passes clicks on.</summary>
        internal string PlaceholderText
        {
            get => Hints.TryGetValue(box, out var hint) ? hint.Text : "";
            set => Hints.GetValue(box, NewHint).Text = value;
        }
    }

    extension(Icon)
    {
        /// <summary>The file's icon at a size, or null when it has none.</summary>
        internal static Icon? ExtractIcon(string filePath, int id, int size)
        {
            using var icon = Icon.ExtractAssociatedIcon(filePath);
            return icon is null ? null : new Icon(icon, size, size);
        }
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TextBox, Label> Hints = new();

    private static Label NewHint(TextBox box)
    {
        var hint = new Label { Dock = DockStyle.Fill, AutoSize = false, Cursor = Cursors.IBeam, UseMnemonic = false };
        void Sync()
        {
            hint.Visible = box.TextLength == 0;
            hint.Font = box.Font;
            hint.BackColor = box.BackColor;
            hint.ForeColor = Color.FromArgb((box.ForeColor.R + box.BackColor.R) / 2, (box.ForeColor.G + box.BackColor.G) / 2, (box.ForeColor.B + box.BackColor.B) / 2);
        }
        hint.Click += (_, _) => box.Focus();
        box.TextChanged += (_, _) => Sync();
        box.BackColorChanged += (_, _) => Sync();
        box.ForeColorChanged += (_, _) => Sync();
        box.FontChanged += (_, _) => Sync();
        box.Controls.Add(hint);
        Sync();
        return hint;
    }

    extension(Environment)
    {
        /// <summary>Milliseconds on a monotonic clock, which does not wrap as TickCount does.</summary>
        internal static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(Path)
    {
        /// <summary>A path that names one place whatever the current directory and drive: C:\x or \\server\x on Windows, /x elsewhere.</summary>
        internal static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/'
                ? path.StartsWith("/", StringComparison.Ordinal)
                : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
    }

    extension<TKey, TValue>(System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue> table) where TKey : class where TValue : class
    {
        internal bool TryAdd(TKey key, TValue value)
        {
            lock (table)
            {
                if (table.TryGetValue(key, out _)) return false;
                table.Add(key, value);
                return true;
            }
        }

        /// <summary>net48 and Mono both have Clear, but net48's reference assemblies do not show it.</summary>
        internal void Clear() =>
            typeof(System.Runtime.CompilerServices.ConditionalWeakTable<TKey, TValue>)
                .GetMethod("Clear", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(table, null);
    }

    extension(Application)
    {
        /// <summary>net48 reads DPI awareness from app.config and the manifest, so nothing is set at run time.</summary>
        internal static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
