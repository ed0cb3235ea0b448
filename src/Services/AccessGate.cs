using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// Keeps the app window behind a password (Settings → Privacy).
/// </summary>
/// <remarks>
/// Only the PBKDF2 salt and verifier are in the source, never the password itself.
/// Repeated failures lock further attempts out for a growing time.
/// </remarks>
internal static class AccessGate
{
    private const int Iterations = 600_000;
    private const int FreeAttempts = 3;

    // PBKDF2-SHA256 of the passphrase over Salt, 32 bytes.
    private static readonly byte[] Salt = Convert.FromHexString(
        "00000000000000000000000000000000");
    private static readonly byte[] Verifier = Convert.FromHexString(
        "0000000000000000000000000000000000000000000000000000000000000000");

    private static readonly TimeSpan FirstLock = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan LongestLock = TimeSpan.FromMinutes(10);

    /// <summary>True once unlocked this session, or when no password is set.</summary>
    internal static bool IsUnlocked { get; private set; }

    /// <summary>0 when a new attempt is allowed.</summary>
    internal static TimeSpan LockRemaining
    {
        get
        {
            var until = SettingsService.Current.AccessLockedUntilUtc;
            // A lock-until more than the longest lock away counts as no lock, so a moved clock or
            // edited setting cannot hold the gate shut longer than ten minutes.
            return until is { } t && t - DateTime.UtcNow is var left && left > TimeSpan.Zero && left <= LongestLock
                ? left : TimeSpan.Zero;
        }
    }

    internal static UnlockResult TryUnlock(string attempt, bool remember)
    {
        if (LockRemaining > TimeSpan.Zero) return UnlockResult.LockedOut;
        var settings = SettingsService.Current;

        if (!Verify(attempt))
        {
            settings.AccessFailures++;
            // Every third failure starts a lockout; failures in between only count.
            if (settings.AccessFailures % FreeAttempts == 0)
            {
                var step = settings.AccessFailures / FreeAttempts - 1;
                // Doubles per lockout: failures 3, 6, 9 give 30 s, 60 s, 120 s, capped at 600 s
                // from the fifth lockout on.
                var secs = Math.Min(FirstLock.TotalSeconds * Math.Pow(2, step), LongestLock.TotalSeconds);
                settings.AccessLockedUntilUtc = DateTime.UtcNow.AddSeconds(secs);
            }
            SettingsService.Save();
            Logger.Warn($"Wrong access password (failure {settings.AccessFailures})");
            // A lock set on an earlier failure has already expired here, since the first check
            // passed, so only a lock set just now reports LockedOut.
            return settings.AccessLockedUntilUtc is { } && LockRemaining > TimeSpan.Zero
                ? UnlockResult.LockedOut : UnlockResult.Wrong;
        }

        IsUnlocked = true;
        // Success clears the failure count, so the next lockout cycle starts back at 30 s.
        settings.AccessFailures = 0;
        settings.AccessLockedUntilUtc = null;
        // Without remember, any earlier token is discarded, not just left unused.
        settings.AccessToken = remember ? CreateToken() : null;
        SettingsService.Save();
        return UnlockResult.Unlocked;
    }

    /// <summary>Restore a remembered unlock; a token that no longer checks out is ignored.</summary>
    internal static void LoadRemembered()
    {
        try
        {
            var token = SettingsService.Current.AccessToken;
            if (string.IsNullOrEmpty(token)) return;
            // A token made on another machine or for another verifier does not match.
            IsUnlocked = CryptographicOperations.FixedTimeEquals(
                Dpapi.Unprotect(Convert.FromBase64String(token), Salt), TokenPayload());
        }
        catch (Exception ex)
        {
            Logger.Warn("Remembered access token rejected: " + ex.Message);
            IsUnlocked = false;
        }
    }

    internal static void Forget()
    {
        IsUnlocked = false;
        SettingsService.Current.AccessToken = null;
        SettingsService.Save();
    }

    private static bool Verify(string attempt)
    {
        // Surrounding whitespace is ignored.
        var derived = new Rfc2898DeriveBytes(
            Encoding.UTF8.GetBytes(attempt.Trim()), Salt, Iterations, HashAlgorithmName.SHA256).GetBytes(Verifier.Length);
        return CryptographicOperations.FixedTimeEquals(derived, Verifier);
    }

    private static string CreateToken() => Convert.ToBase64String(Dpapi.Protect(TokenPayload(), Salt));

    /// <summary>
    /// The machine id ties a remembered token to this PC, on top of what DPAPI already binds.
    /// </summary>
    private static byte[] TokenPayload() => SHA256.HashData(
        Encoding.UTF8.GetBytes("AldaLor.access.v2|" + Convert.ToHexString(Verifier) + "|" + MachineId()));

    private static string MachineId()
    {
        try
        {
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Falls back to the computer name when the key or value cannot be read; a token made
            // under one id fails under the other.
            return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { return Environment.MachineName; }
    }
}
