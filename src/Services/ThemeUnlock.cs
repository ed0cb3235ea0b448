namespace AldaLor.Services;

/// <summary>How a theme is opened: free for all, by a key, by level, by every medal, a secret key, or an event.</summary>
internal enum ThemeUnlock { Free, Key, Level, Medals, Secret, Event }

/// <summary>What a key typed into the store's box did.</summary>
internal enum RedeemStatus { Invalid, LockedOut, WrongPc, Theme, UnlockedTheme, Already, AllThemes, AllMedals, Everything }
