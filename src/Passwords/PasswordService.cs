using System.IO.Pipes;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using eldeDor.Storage;

namespace eldeDor.Passwords;

/// <summary>
/// The server's address. Held apart from the built-in internal route so a future service profile
/// can answer the same browser protocol without conflating its domain with browser-owned URLs.
/// </summary>
internal sealed record PasswordService(string Host, string ApiBase)
{
	/// <summary>ELDEDOR_PASSWORDMAP_API, when set, points every listed server at another API base, such as a local stand-in.</summary>
	internal string ApiBase { get; } = Environment.GetEnvironmentVariable("ELDEDOR_PASSWORDMAP_API") is { Length: > 0 } api ? api : ApiBase;

	/// <summary>
	/// Host must be a bare host name, because the scheme is prepended here.
	/// </summary>
	internal string RegisterUrl => "https://" + Host + "/Users/register/";
}

/// <summary>A password store thrown at trouble it cannot get past unaided - the user thinks they have saved a password, so "it did nothing" is the worst outcome there is.</summary>
internal sealed class PasswordsException : Exception
{
	/// <summary>
	/// The text is a delegate, evaluated each time Message is read.
	/// </summary>
	internal PasswordsException(Func<string> text, string? code = null)
	{
		Text = text;
		Code = code;
	}

	/// <summary>The right text for this failure, built at the moment the message is read so it follows the language chosen since.</summary>
	internal Func<string> Text { get; }

	/// <summary>Read at the moment it means something - a language chosen afterwards must reach the user.</summary>
	public override string Message => Text();

	/// <summary>A code for this failure, so the page can act on it instead of reading it back out of a message.</summary>
	internal string? Code { get; }
}

/// <summary>
/// One record of the user's password service, as cloned here.
/// </summary>
internal sealed class PasswordsRecord
{
	public string Uuid { get; set; } = "";
	/// <summary>The service's revision of this record.</summary>
	public long Revision { get; set; }
	/// <summary>What is stored for this record.</summary>
	public string? Blob { get; set; }
	/// <summary>This row must be uploaded on the next sync.</summary>
	public bool Dirty { get; set; }
	/// <summary>Deleted here; the next sync tells the service.</summary>
	public bool Deleted { get; set; }
}

/// <summary>The password service account and the records cloned from it.</summary>
internal sealed class PasswordsFile
{
	/// <summary>
	/// On by default, so a new file keeps a copy unless told otherwise.
	/// </summary>
	public bool KeepCopy { get; set; } = true;
	public string? Server { get; set; }
	public string? User { get; set; }
	/// <summary>The login credential in use now.</summary>
	public string? Token { get; set; }
	public long UserId { get; set; }
	/// <summary>The vault's KDF parameters and wrapped key.</summary>
	public int KdfIter { get; set; }
	public string? KdfSalt { get; set; }
	public string? WrappedVaultKey { get; set; }
	public long Epoch { get; set; }
	public long Cursor { get; set; }
	public List<PasswordsRecord>? Items { get; set; }
}
