namespace eldeDor.Passwords;

/// <summary>
/// Lists the three states the passwords feature can be in.
/// </summary>
internal enum PasswordsState { SignedOut, Locked, Unlocked }
