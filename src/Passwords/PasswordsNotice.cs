namespace eldeDor.Passwords;

/// <summary>
/// Lists the six notices the passwords feature can show the user.
/// </summary>
internal enum PasswordsNotice { None, SignInAgain, VaultReplaced, ResetPending, Rescue, Lost }
