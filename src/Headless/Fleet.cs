using System.Globalization;

namespace eldeDor.Headless;

/// <summary>
/// The host's roster of instances, shared by the control channel and the console window: a cap,
/// the ids, and Changed raised (on any thread) when an instance opens, changes or closes.
/// </summary>
internal sealed class Fleet
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Instance> _instances = new(StringComparer.Ordinal);
    private long _lastId;

    internal Fleet(int max = 8) => Max = max;

    internal int Max { get; }
    internal DateTime StartedUtc { get; } = DateTime.UtcNow;
    internal bool ShuttingDown { get; private set; }

    internal int Count { get { lock (_gate) return _instances.Count; } }

    internal event Action? Changed;

    /// <summary>Starts an instance for a validated request; refused when full or stopping.</summary>
    internal Instance Open(OpenRequest request)
    {
        string id;
        lock (_gate)
        {
            if (ShuttingDown) throw new HostError("shutting-down", "The host is stopping.");
            if (_instances.Count >= Max) throw new HostError("cap", $"{Max} instances are open, the most this host allows.");
            id = "i" + (++_lastId).ToString(CultureInfo.InvariantCulture);
            // Held while the instance starts, so a racing Open cannot pass the cap.
            _instances[id] = null!;
        }
        Instance instance;
        try { instance = Instance.Create(id, request); }
        catch
        {
            lock (_gate) _instances.Remove(id);
            throw;
        }
        instance.Changed += _ => Raise();
        lock (_gate) _instances[id] = instance;
        Raise();
        return instance;
    }

    internal Instance Get(string id)
    {
        lock (_gate)
            return _instances.TryGetValue(id, out var instance) && instance is not null
                ? instance
                : throw new HostError("no-instance", "No instance '" + id + "'.");
    }

    internal async Task CloseAsync(string id)
    {
        var instance = Get(id);
        await instance.CloseAsync().ConfigureAwait(false);
        lock (_gate) _instances.Remove(id);
        Raise();
    }

    internal async Task<int> CloseAllAsync()
    {
        var all = Snapshot();
        await Task.WhenAll(all.Select(i => i.CloseAsync())).ConfigureAwait(false);
        lock (_gate)
            foreach (var instance in all) _instances.Remove(instance.Id);
        Raise();
        return all.Count;
    }

    /// <summary>Refuses new work from now on and starts closing every instance.</summary>
    internal void BeginShutdown()
    {
        lock (_gate) ShuttingDown = true;
        _ = CloseAllAsync();
    }

    internal IReadOnlyList<Instance> Snapshot()
    {
        lock (_gate) return _instances.Values.Where(i => i is not null).OrderBy(i => i.OpenedUtc).ToList();
    }

    private void Raise()
    {
        try { Changed?.Invoke(); } catch { }
    }
}
