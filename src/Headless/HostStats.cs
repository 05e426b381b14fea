using System.Diagnostics;

namespace eldeDor.Headless;

/// <summary>This process's share of the machine: CPU since the last reading, and memory.</summary>
internal static class HostStats
{
    private static readonly object Gate = new();
    private static TimeSpan _lastCpu;
    private static DateTime _lastAt;

    /// <summary>Percent of all cores used since the previous reading; the first reading primes it and is 0.</summary>
    internal static double CpuPercent
    {
        get
        {
            lock (Gate)
            {
                using var process = Process.GetCurrentProcess();
                var cpu = process.TotalProcessorTime;
                var now = DateTime.UtcNow;
                var wall = (now - _lastAt).TotalMilliseconds;
                var percent = _lastAt == default || wall <= 0 ? 0 : (cpu - _lastCpu).TotalMilliseconds / wall / Environment.ProcessorCount * 100;
                _lastCpu = cpu;
                _lastAt = now;
                return Math.Max(0, Math.Min(100, percent));
            }
        }
    }

    internal static long MemoryBytes
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return process.WorkingSet64;
        }
    }
}
