using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// Which themes the user owns, and which one is showing. The built-in themes belong to everyone. The
/// rest open either with a key (a master key for them all, or a key per theme) or, for the medal
/// themes, by finishing every single medal. The level themes can also be won. The keys are never
/// kept; only what they unlock is, and it is tied to this machine and Windows login so it cannot
/// simply be copied from one computer to another. A few wrong keys in a row lock the unlock box for a
/// while, so a key cannot be guessed out by trying them one by one.
/// </summary>
internal static class ThemeStore
{
    private static readonly byte[] Salt = Convert.FromHexString("00000000000000000000000000000000");
    private static readonly object Gate = new();

    /// <summary>Opens every keyed theme and every skin, but not the secret ones.</summary>
    internal const string AllThemesTarget = "*all";

    /// <summary>Completes every medal, which is what the medal themes need.</summary>
    internal const string MedalsTarget = "*medals";

    /// <summary>Every keyed theme and skin, every medal, and the level cap too.</summary>
    internal const string EverythingTarget = "*everything";

    /// <summary>
    /// Covers every skin (the one key you already hold opens them all), and is kept under its own
    /// name inside the store, apart from the proofs kept per theme.
    /// </summary>
    private const string SkinsProofId = "skins";

    private const string EverythingKeyHash = "FCFEDE7B3338909EF4A85C0AA49124A7B1812B27EBE759B659DFF29A276754D3";
    private const string SkinsKeyHash = "B624DD72E4D9D7B9940E27B93673E6A11ADE47E31A3A47D652B87F9BB299ABAA";
    private const string MedalsKeyHash = "7245229D61D1C1E94C139DB4C73F5049EAD1A84C6B48AFF1780DFAF93764C111";

    /// <summary>How many wrong keys in a row it takes to lock the unlock box out.</summary>
    private const int FreeTries = 5;

    /// <summary>Kept high so trying keys by machine one at a time is not practical.</summary>
    private const int Iterations = 200_000;

    /// <summary>The pack drawn right now.</summary>
    internal static ThemePack Active { get; private set; } = ThemeCatalog.Default;

    /// <summary>
    /// Proofs already checked this session, keyed by id. Each one costs a decrypt plus a hash, and
    /// they do not change once the key is accepted, so they are worked out once. Loading the store
    /// again forgets them all, and granting an id forgets that one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Proofs = new();

    /// <summary>Raised whenever what the screen is painted with changes.</summary>
    internal static event EventHandler? Changed;

    internal static void Load()
    {
        // Cached proofs are forgotten because the freshly loaded settings may hold different
        // stored proofs.
        Proofs.Clear();
        var chosen = ThemeCatalog.ById(SettingsService.Current.ThemeId);
        // A theme with nothing to draw, or one that has since been locked again, is not put back on,
        // so a stale setting can no longer point at a theme we cannot draw or may not show.
        Active = chosen.HasArt && IsUnlocked(chosen) ? chosen : ThemeCatalog.Default;
    }

    /// <summary>Whether this copy may show the theme.</summary>
    internal static bool IsUnlocked(ThemePack pack)
    {
        // An activated licence opens every theme, including secret and medal ones, without any
        // stored proof.
        if (LicenseService.IsActivated) return true;

        return pack.Unlock switch
        {
            ThemeUnlock.Free => true,
            ThemeUnlock.Medals => AchievementService.AllUnlocked,
            ThemeUnlock.Level => LevelService.Level >= pack.Level || HasKeyFor(pack),
            _ => HasKeyFor(pack),
        };
    }

    /// <summary>The themes listed: those with something to draw, with the secret ones only once owned.</summary>
    internal static IEnumerable<ThemePack> Shown
        => ThemeCatalog.All.Where(pack => pack.HasArt && (pack.Unlock != ThemeUnlock.Secret || IsUnlocked(pack)));

    /// <summary>
    /// Only listed themes are counted, so secret themes that are not owned and themes without art
    /// are left out.
    /// </summary>
    internal static int UnlockedCount => Shown.Count(IsUnlocked);

    /// <summary>Whether every theme and every skin is already open.</summary>
    internal static bool NothingLeftToUnlock
        => ThemeCatalog.All.All(IsUnlocked)
        && ThemeCatalog.AllSkins.All(pair => IsSkinUnlocked(pair.Pack, pair.Skin));

    /// <param name="pack">The theme to show.</param>
    /// <returns>False when the theme is still locked, in which case the choice is left alone.</returns>
    internal static bool Apply(ThemePack pack)
    {
        // With nothing to draw, or locked: the request is refused rather than silently ignored, so a
        // stale setting or a crafted request can never put an unwanted theme on show.
        if (!pack.HasArt || !IsUnlocked(pack)) return false;
        // Reapplying the showing theme skips the save and the Changed event.
        if (Active == pack) return true;

        Active = pack;
        SettingsService.Current.ThemeId = pack.Id;
        // The skin (or the theme's own look) sets the accent alongside its colours, so one click both
        // applies the palette and remembers it from the next launch.
        SettingsService.Current.AccentColor = ColorTranslator.ToHtml(ColorsOf(pack).Accent);
        SettingsService.Save();
        Logger.Info($"Theme applied: {pack.Id}");
        Changed?.Invoke(null, EventArgs.Empty);
        return true;
    }

    /// <summary>Broadcasts again, for when something colours the screen but the active theme is unchanged.</summary>
    internal static void Refresh() => Changed?.Invoke(null, EventArgs.Empty);

    /// <summary>What to draw, with the worn skin applied on top of the theme's own look.</summary>
    internal static MascotLook ActiveLook => LookOf(Active);

    /// <summary>What to paint with, with the worn skin applied on top of the theme's own palette.</summary>
    internal static Palette ActiveColors => ColorsOf(Active);

    /// <summary>Which kind of ambient drawing to use, which a skin can change as well as the theme's own colours.</summary>
    internal static AmbientStyle ActiveAmbient => SkinOf(Active)?.Ambient ?? Active.Ambient;

    internal static MascotLook LookOf(ThemePack pack) => SkinOf(pack)?.Look ?? pack.Look;

    internal static Palette ColorsOf(ThemePack pack) => SkinOf(pack)?.Colors ?? pack.Colors;

    /// <summary>
    /// The skin worn on this theme, or null for the theme's own look. A skin you no longer own is
    /// treated as not worn rather than quietly showing something you may not use any more.
    /// </summary>
    internal static ThemeSkin? SkinOf(ThemePack pack)
    {
        // A stored null skin id is read the same as no entry, which means the theme's own look.
        if (!SettingsService.Current.ThemeSkins.TryGetValue(pack.Id, out var id) || id is null) return null;

        var skin = pack.SkinsWithArt.FirstOrDefault(s => s.Id == id);
        return skin != null && IsSkinUnlocked(pack, skin) ? skin : null;
    }

    /// <summary>
    /// Whether this particular colour scheme can be put on: the theme holding it has to be open, and
    /// then the theme's own level or the key for all skins opens it.
    /// </summary>
    internal static bool IsSkinUnlocked(ThemePack pack, ThemeSkin skin)
        => IsUnlocked(pack) && (LicenseService.IsActivated
            || LevelService.ThemeLevel(pack) >= skin.Level
            || HasProof(SkinsProofId, SkinsKeyHash));

    /// <summary>Puts a colour scheme on, instantly, everywhere every time. Null puts the theme's own look back on.</summary>
    internal static bool ApplySkin(ThemePack pack, ThemeSkin? skin)
    {
        if (!pack.HasArt || !IsUnlocked(pack)) return false;
        if (skin != null && (!pack.SkinsWithArt.Any(s => s.Id == skin.Id) || !IsSkinUnlocked(pack, skin)))
            return false;

        // Removing the entry is what puts the theme's own look back; SkinOf then returns null.
        if (skin == null) SettingsService.Current.ThemeSkins.Remove(pack.Id);
        else SettingsService.Current.ThemeSkins[pack.Id] = skin.Id;

        Logger.Info($"Skin for {pack.Id}: {skin?.Id ?? "own look"}");

        // A theme that is not showing is put on along with its skin, since what you put on should be
        // what you see rather than something that applies "next time".
        if (Active != pack) return Apply(pack);

        // The accent follows the new skin even though the theme stays the same.
        SettingsService.Current.AccentColor = ColorTranslator.ToHtml(ColorsOf(pack).Accent);
        SettingsService.Save();
        Changed?.Invoke(null, EventArgs.Empty);
        return true;
    }

    // How long the unlock box stays locked after too many wrong keys. A lock further off than the
    // longest one ever set is not trusted and counts as none.
    internal static TimeSpan LockRemaining
    {
        get
        {
            var left = (SettingsService.Current.StoreLockedUntilUtc ?? DateTime.MinValue) - DateTime.UtcNow;
            // Ten minutes matches the 600 second cap set in Miss, so a real lock always passes and
            // a later date counts as none. With no lock stored, MinValue gives a negative span,
            // which reads as zero.
            return left > TimeSpan.Zero && left <= TimeSpan.FromMinutes(10) ? left : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Tries a key. Signed keys are checked by <see cref="LicenseService"/>; anything else is compared
    /// against the known key hashes.
    /// </summary>
    internal static RedeemResult Redeem(string typed)
    {
        // While locked, tries are refused before any hashing and add no miss, so the lock cannot
        // be stretched by typing.
        if (LockRemaining > TimeSpan.Zero) return new(RedeemStatus.LockedOut);

        // A signed key, bought for this machine, decides it. What it asks for is then carried out
        // exactly like the bare keys.
        switch (LicenseService.CheckThemeKey(typed, out var signedFor))
        {
            case ThemeKeyCheck.Ok:     return RedeemSigned(signedFor!);
            case ThemeKeyCheck.WrongPc: return new(RedeemStatus.WrongPc);
            // Only a signed key that fails its check counts as a miss. A key for another machine
            // does not, and any other result falls through to the bare key hashes.
            case ThemeKeyCheck.Invalid: Miss(); return new(RedeemStatus.Invalid);
        }

        var text = Normalize(typed);
        // Input with no letters or digits is turned away without counting as a miss, so stray
        // keystrokes cannot lock the box.
        if (text.Length == 0) return new(RedeemStatus.Invalid);

        var hash = Hash(text);
        if (Same(hash, EverythingKeyHash))  return RedeemEverything();
        if (Same(hash, SkinsKeyHash))       return RedeemAllThemes();
        if (Same(hash, MedalsKeyHash))      return RedeemMedals();

        // Per-theme key hashes are checked only after the three shared keys, so a shared key never
        // unlocks just one theme.
        var match = ThemeCatalog.All.FirstOrDefault(pack => pack.KeyHash is { } w && Same(w, hash));
        if (match == null) { Miss(); return new(RedeemStatus.Invalid); }

        return RedeemTheme(match);
    }

    /// <summary>
    /// Carries out what a signed key asks for: the same things the bare keys do, or the one theme it
    /// names. A free theme, or one this copy does not know, is refused.
    /// </summary>
    private static RedeemResult RedeemSigned(string target)
    {
        Logger.Info($"Signed theme key for {target}");

        switch (target)
        {
            case EverythingTarget: return RedeemEverything();
            case AllThemesTarget:  return RedeemAllThemes();
            case MedalsTarget:     return RedeemMedals();
        }

        var match = ThemeCatalog.All.FirstOrDefault(p => p.Id == target);
        // A null match (an unknown id) is refused. A medal theme is opened by completing the
        // medals, since it has no key proof of its own.
        return match?.Unlock switch
        {
            null or ThemeUnlock.Free => new(RedeemStatus.Invalid),
            ThemeUnlock.Medals => RedeemMedals(),
            _ => RedeemTheme(match!),
        };
    }

    private static RedeemResult RedeemEverything()
    {
        var (themes, skins) = OpenAllThemes();
        var medals = AchievementService.UnlockAll();
        var levels = LevelService.MaxOut();
        Logger.Info($"Everything key redeemed: {themes} theme(s), {skins} skin(s), {medals} medal(s), levels maxed: {levels}");
        return new(RedeemStatus.Everything, Count: themes, Skins: skins, Medals: medals, Levels: levels);
    }

    /// <summary>Every theme and every skin except the secret ones, and no medals or levels of any kind.</summary>
    private static RedeemResult RedeemAllThemes()
    {
        var (themes, skins) = OpenAllThemes();
        Logger.Info($"Master key redeemed: {themes} theme(s) and {skins} skin(s) opened");
        return new(RedeemStatus.AllThemes, Count: themes, Skins: skins);
    }

    private static RedeemResult RedeemMedals()
    {
        lock (Gate)
        {
            // A correct medals key resets the wrong-key run in the same way as the other keys.
            ClearMisses();
            SettingsService.Save();
        }

        var reached = AchievementService.UnlockAll();
        Logger.Info($"Medals key redeemed: {reached} medal(s) completed");
        return new(RedeemStatus.AllMedals, Pack: ThemeCatalog.Shiny, Count: reached);
    }

    private static RedeemResult RedeemTheme(ThemePack match)
    {
        lock (Gate)
        {
            ClearMisses();

            // Asking again for one you already hold is said to be so, rather than quietly doing nothing.
            if (HasKeyFor(match))
            {
                SettingsService.Save();
                // Misses are cleared even when nothing new is granted, and that is why it saves. A
                // theme with no art reports UnlockedTheme instead of Already.
                return new(match.HasArt ? RedeemStatus.Already : RedeemStatus.UnlockedTheme, match);
            }

            Grant(match);
            SettingsService.Save();
        }

        Logger.Info($"Theme unlocked with a key: {match.Id}");
        return new(match.HasArt ? RedeemStatus.Theme : RedeemStatus.UnlockedTheme, match);
    }

    /// <summary>
    /// Case is ignored so that stored hashes in either hex case compare equal to the uppercase
    /// output of Hash.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlocks every keyed theme still locked, and every colour scheme too, but not the secret themes.
    /// </summary>
    private static (int Themes, int Skins) OpenAllThemes()
    {
        int themes = 0;
        int skins = 0;

        lock (Gate)
        {
            ClearMisses();

            // The "is" pattern binds before "&&", so this means (Key or Level or Event) and still
            // locked. Secret, Medals and Free themes are never granted here.
            foreach (var pack in ThemeCatalog.All.Where(p =>
                         p.Unlock is ThemeUnlock.Key or ThemeUnlock.Level or ThemeUnlock.Event
                         && !IsUnlocked(p)))
            {
                Grant(pack);
                if (pack.HasArt) themes++;
            }

            // One proof under its own id covers every skin, on top of the themes themselves.
            if (!HasProof(SkinsProofId, SkinsKeyHash))
            {
                // Counted before the skins proof is granted, because once it is granted every skin
                // of an open theme passes and the count would always be zero.
                skins = ThemeCatalog.AllSkins.Count(pair => !IsSkinUnlocked(pair.Pack, pair.Skin));
                Grant(SkinsProofId, SkinsKeyHash);
            }

            SettingsService.Save();
        }

        return (themes, skins);
    }

    private static void Grant(ThemePack pack) => Grant(pack.Id, pack.KeyHash);

    private static void Grant(string id, string keyHash)
    {
        SettingsService.Current.ThemeKeys[id] = Convert.ToBase64String(Dpapi.Protect(Proof(id, keyHash), Salt));
        // The cached answer for this id is dropped, so the next check decrypts the new proof
        // instead of returning an earlier false.
        Proofs.TryRemove(id, out _);
    }

    private static void ClearMisses()
    {
        SettingsService.Current.StoreMisses = 0;
        SettingsService.Current.StoreLockedUntilUtc = null;
    }

    private static void Miss()
    {
        lock (Gate)
        {
            var s = SettingsService.Current;
            s.StoreMisses++;
            if (s.StoreMisses % FreeTries == 0)
            {
                // The lock doubles with each batch of five misses and stops at ten minutes. Misses
                // 5, 10, 15, 20, 25 and 30 lock for 30, 60, 120, 240, 480 and 600 seconds, and
                // every later batch also locks for 600.
                int step = s.StoreMisses / FreeTries - 1;
                double seconds = Math.Min(30 * Math.Pow(2, step), 600);
                s.StoreLockedUntilUtc = DateTime.UtcNow.AddSeconds(seconds);
            }
            SettingsService.Save();
        }
    }

    /// <summary>A key unlocks a theme when its proof is stored and still matches this machine.</summary>
    private static bool HasKeyFor(ThemePack pack) => HasProof(pack.Id, pack.KeyHash);

    /// <summary>
    /// Whether a key's proof is stored for this id, doing a decrypt and a hash on the way, so it goes
    /// through a per session cache; see <see cref="Proofs"/>.
    /// </summary>
    private static bool HasProof(string id, string keyHash)
        => Proofs.GetOrAdd(id, _ => CheckProof(id, keyHash));

    private static bool CheckProof(string id, string keyHash)
    {
        if (!SettingsService.Current.ThemeKeys.TryGetValue(id, out var stored) || stored is null) return false;

        try
        {
            // Compared in fixed time, so it cannot be guessed out one byte at a time by timing.
            return CryptographicOperations.FixedTimeEquals(
                Dpapi.Unprotect(Convert.FromBase64String(stored), Salt),
                Proof(id, keyHash));
        }
        catch (Exception e)
        {
            // Any failure here, such as bad base64 or a failed decrypt, means not unlocked rather
            // than an exception for the caller.
            Logger.Warn($"Theme unlock for {id} rejected: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// The proof ties the id, the key hash and this machine's id together. Changing any part of
    /// this text makes every stored unlock stop matching.
    /// </summary>
    private static byte[] Proof(string id, string keyHash)
        => SHA256.HashData(Encoding.UTF8.GetBytes($"AldaLor.theme|{id}|{keyHash}|{MachineId()}"));

    /// <summary>
    /// Untangles roughly what you type from the clipboard copy: letters and digits kept, capitals
    /// folded.
    /// </summary>
    internal static string Normalize(string typed)
        => new string(typed.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// PBKDF2 gives 32 bytes, which become 64 uppercase hex characters. Changing the salt, the
    /// iteration count or the length changes every hash, so no stored key hash would match any
    /// more.
    /// </summary>
    private static string Hash(string normalized)
        => Convert.ToHexString(new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(normalized), Salt, Iterations, HashAlgorithmName.SHA256).GetBytes(32));

    /// <summary>
    /// Stops someone copying the store file from one Windows install to another to share keys.
    /// </summary>
    private static string MachineId()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If MachineGuid cannot be read, the machine name is used. A machine whose readable id
            // changes between runs no longer matches its stored proofs, and those unlocks read as
            // locked.
            return (key?.GetValue("MachineGuid") as string) ?? Environment.MachineName;
        }
        catch
        {
            return Environment.MachineName;
        }
    }
}
