namespace eldeDor.Headless;

/// <summary>What an instance is opened with, checked: the address, the page size, the frame rate and a label.</summary>
internal sealed class OpenRequest
{
    internal const int MaxLabel = 100;

    private OpenRequest(string url, string? label, int width, int height, int fps)
    {
        Url = url;
        Label = label;
        Width = width;
        Height = height;
        Fps = fps;
    }

    internal string Url { get; }
    internal string? Label { get; }
    internal int Width { get; }
    internal int Height { get; }
    internal int Fps { get; }

    /// <summary>Defaults to about:blank at 1280×720 and 30 frames a second.</summary>
    internal static OpenRequest Validated(string? url, int? width, int? height, int? fps, string? label)
    {
        var address = string.IsNullOrWhiteSpace(url) ? "about:blank" : url!.Trim();
        HostUrls.Require(address);
        if (label is { Length: > MaxLabel }) throw new HostError("bad-request", $"label must be at most {MaxLabel} characters.");
        if (width is < 16 or > 4096 || height is < 16 or > 4096) throw new HostError("bad-request", "width and height must be 16 to 4096.");
        if (fps is < 1 or > 60) throw new HostError("bad-request", "fps must be 1 to 60.");
        return new OpenRequest(address, label, width ?? 1280, height ?? 720, fps ?? 30);
    }
}
