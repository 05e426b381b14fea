using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>What the Passwords page is shown or asked about for one entry: its identifier, its fields, and whether it has yet to be synced.</summary>
internal sealed record PasswordView(string Uuid, JsonObject Data, bool Unsynced);
