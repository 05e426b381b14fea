using System.Text.Json.Nodes;

namespace eldeDor.Passwords;

/// <summary>
/// Reading a dictionary a server or a browser extension sent, which anything may
/// have written anything into: every accessor here checks the shape before
/// trusting it, so a record of the wrong kind shows blank rather than throws.
/// </summary>
internal static class PasswordEntry
{
	/// <summary>The shortest master password accepted.</summary>
	internal const int MinMasterPassword = 10;

	/// <summary>A string field, or blank when the entry does not carry one.</summary>
	internal static string Field(JsonObject? data, string key) =>
		data?[key] is JsonValue value && value.TryGetValue(out string? text) ? text! : "";

	/// <summary>The name a row shows, or blank when the record has none.</summary>
	internal static string Name(JsonObject? data) => Field(data, "name");

	/// <summary>
	/// An edited record: the fields the form carries replace any that were there,
	/// and anything else rides along untouched - version, and every mark another
	/// program writes onto its own entries.
	/// </summary>
	internal static JsonObject Merge(JsonObject? original, string name, string url, string login, string password, string notes)
	{
		// DeepClone leaves the caller's object unchanged. A new record starts at "v": 1, and an
		// existing "v" is kept as it is.
		JsonObject data = original is not null ? (JsonObject)original.DeepClone() : new JsonObject { ["v"] = 1 };
		if (!data.ContainsKey("v"))
			data["v"] = 1;
		data["name"] = name;
		data["url"] = url;
		data["login"] = login;
		data["password"] = password;
		data["notes"] = notes;
		// Editing a duplicate settles the question it left behind - somebody
		// just decided which one is right.
		data["archived"] = false;
		data.Remove("conflict");
		return data;
	}

	/// <summary>Whose duplicate this record is, or null for every ordinary one -
	/// and an entry carrying a shape we do not understand counts as ordinary.</summary>
	internal static string? ConflictOf(JsonObject? data)
		=> data?["conflict"] is JsonObject box && box["of"] is JsonValue raw && raw.TryGetValue(out string? of) ? of : null;

	/// <summary>When two accounts' copies of one record met here, or null for
	/// every record that is not such a duplicate.</summary>
	internal static string? ConflictAt(JsonObject? data)
		=> data?["conflict"] is JsonObject box && box["at"] is JsonValue raw && raw.TryGetValue(out string? at) ? at : null;

	/// <summary>Whether the record carries a "legacy_unreadable" object.</summary>
	internal static bool IsPartlyUnreadable(JsonObject? data) => data?["legacy_unreadable"] is JsonObject;

	/// <summary>Whether an entry's name, address and login all carry every
	/// word of a search - case-insensitively, in any order - for a filter that
	/// may be several words long; the list narrows as it is typed. The password
	/// itself is not searched, because the filter must never be able to reveal
	/// what the row exists to protect.</summary>
	internal static bool Matches(JsonObject? data, string query)
	{
		// A null separator splits on any whitespace. A query that is empty or only spaces matches
		// every entry, even a null one.
		string[] words = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			return true;
		if (data is null)
			return false;
		// Each word may be found in any of the three fields, but not across two of them. The words
		// carry no whitespace, so none can span the "\n". For example, name "ab" with url "cd"
		// does not match "bc".
		string hay = Name(data) + "\n" + Field(data, "url") + "\n" + Field(data, "login");
		return words.All(w => hay.Contains(w, StringComparison.CurrentCultureIgnoreCase));
	}

	/// <summary>An entry's address as an openable link, or null when it is
	/// blank or names something that is not a web page - shown as text only,
	/// because handing the browser whatever a record was told to be would let
	/// a stored entry open `file:` urls, intents and such.</summary>
	internal static string? LinkFor(string url)
	{
		if (string.IsNullOrWhiteSpace(url))
			return null;
		if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri)
			|| ((uri.Scheme != Uri.UriSchemeHttp) && (uri.Scheme != Uri.UriSchemeHttps)))
			return null;
		return uri.AbsoluteUri;
	}
}
