namespace eldeDor.Headless;

/// <summary>The addresses a headless page may load, and the states as the channel names them.</summary>
internal static class HostUrls
{
    /// <summary>Throws bad-url unless the address is http, https or about:blank.</summary>
    internal static void Require(string url)
    {
        if (!IsAllowed(url)) throw new HostError("bad-url", "Only http, https and about:blank addresses can be opened.");
    }

    internal static bool IsAllowed(string url)
    {
        var address = (url ?? "").Trim();
        if (address.Equals("about:blank", StringComparison.OrdinalIgnoreCase)) return true;
        return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" && uri.Host.Length > 0;
    }

    internal static string Wire(InstanceState state) => state switch
    {
        InstanceState.Loading => "loading",
        InstanceState.Ready => "ready",
        InstanceState.Crashed => "crashed",
        _ => "closed",
    };
}
