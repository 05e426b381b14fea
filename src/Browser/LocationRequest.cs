namespace eldeDor.Browser;

/// <summary>One pending page request for the user's location.</summary>
internal sealed class LocationRequest
{
    private Action<LocationChoice>? _answer;

    internal ulong PromptId { get; }
    internal string Origin { get; }

    internal LocationRequest(ulong promptId, string origin, Action<LocationChoice> answer)
    {
        PromptId = promptId;
        Origin = origin;
        _answer = answer;
    }

    /// <summary>Answers exactly once. The page can stop asking at any moment.</summary>
    internal void Answer(LocationChoice choice)
    {
        // Exchange clears the delegate atomically, so when two callers race only one of them
        // invokes the answer and later calls do nothing.
        Interlocked.Exchange(ref _answer, null)?.Invoke(choice);
    }
}
