namespace eldeDor.Headless;

/// <summary>A refusal or failure the control channel answers with its code; a script's stack rides along.</summary>
internal sealed class HostError : Exception
{
    internal HostError(string code, string message, string? detail = null) : base(message)
    {
        Code = code;
        ScriptStack = detail;
    }

    internal string Code { get; }

    /// <summary>The thrown error's full description, written as error.stack.</summary>
    internal string? ScriptStack { get; }
}
