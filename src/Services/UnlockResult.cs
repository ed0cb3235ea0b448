namespace AldaLor.Services;

/// <summary>What came of typing the access password.</summary>
internal enum UnlockResult { Unlocked, Wrong, LockedOut }
