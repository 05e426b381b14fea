using System.Security.Cryptography;

namespace eldeDor.Passwords;

/// <summary>
/// Making up a password: every character drawn from the operating system's own
/// store of randomness rather than from something timed or seeded, and only
/// from the sets the caller said to draw from.
/// </summary>
internal static class PasswordGenerator
{
	internal const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
	internal const string Lower = "abcdefghijklmnopqrstuvwxyz";
	internal const string Digits = "0123456789";

	/// <summary>The symbols drawn from. Not `` ` `` or a quote of either kind -
	/// those travel badly in addresses, shells, SQL and logs.</summary>
	internal const string Symbols = "!#$%&()*+,-./:;<=>?@[]^_{|}~";

	/// <summary>
	/// One password. The sets chosen are exactly the ones drawn from, and every
	/// chosen set is guaranteed at least one character - a 20-character
	/// password with no digit in it answers "at least one number" by never
	/// being asked for one, which is no answer at all.
	/// </summary>
	internal static string Generate(int length, bool upper = true, bool lower = true, bool digits = true, bool symbols = true)
	{
		var sets = new List<string>();
		if (upper)
			sets.Add(Upper);
		if (lower)
			sets.Add(Lower);
		if (digits)
			sets.Add(Digits);
		if (symbols)
			sets.Add(Symbols);
		if (sets.Count == 0)
			throw new ArgumentException("choose at least one set");
		// There must be at least one character per chosen set and never fewer than 4, with at most
		// 128. With all four sets, 4..128 is accepted.
		if (length < Math.Max(4, sets.Count) || length > 128)
			throw new ArgumentOutOfRangeException(nameof(length));

		// Every character is equally likely from the pooled sets, so each set weighs by its size.
		// With all four sets, digits are 10 of 90 characters.
		string pool = string.Concat(sets);
		var chars = new char[length];
		// The whole password is drawn again until every chosen set appears. No positions are
		// forced, so every acceptable password stays equally likely.
		do
		{
			for (int i = 0; i < length; i++)
				chars[i] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
		} while (!sets.All(set => chars.Any(set.Contains)));
		return new string(chars);
	}
}
