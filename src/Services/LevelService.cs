using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>A theme that opens on reaching a player level.</summary>
internal sealed record LevelReward(int Level, ThemePack Pack);

/// <summary>
/// The mascot's level: XP earned by using the app (medals, checks, every change) raises it, up to
/// level 50. The theme showing earns the same XP towards its own level, up to 10, which opens its skins.
/// </summary>
internal static class LevelService
{
    internal const int MaxLevel = 50;
    internal const int MaxThemeLevel = 10;
    private static readonly object Gate = new();
    private static int _level = 1;

    /// <summary>Raised on every award.</summary>
    internal static event EventHandler? Changed;

    /// <summary>The player level went up (from, to).</summary>
    internal static event EventHandler<(int From, int To)>? LevelUp;

    /// <summary>The showing theme's own level went up.</summary>
    internal static event EventHandler<(ThemePack Pack, int From, int To)>? ThemeLevelUp;

    internal static int Level => _level;

    internal static Text Title => TitleFor(_level);

    /// <summary>The themes that open by level, lowest first.</summary>
    internal static IReadOnlyList<LevelReward> Rewards { get; } = ThemeCatalog.All
        .Where(pack => pack.Unlock == ThemeUnlock.Level)
        .OrderBy(pack => pack.Level)
        .Select(pack => new LevelReward(pack.Level, pack))
        .ToList();

    /// <summary>XP into the current level, and what the whole level takes (0 at the top).</summary>
    internal static (int Xp, int Span) Progress
    {
        get
        {
            int level = _level;
            return level >= MaxLevel ? (0, 0) : (SettingsService.Current.Xp - XpFor(level), Span(level));
        }
    }

    /// <summary>Reads the level from the saved XP; from then on each change written to the History earns 8 XP.</summary>
    internal static void Initialize()
    {
        _level = LevelAt(SettingsService.Current.Xp, MaxLevel);
        // Changes already in the History were paid for (or came before levels), so only new ones count.
        var seen = new HashSet<string>(HistoryService.Snapshot().Select(r => r.Id));
        HistoryService.Changed += (_, _) =>
        {
            int fresh = HistoryService.Snapshot().Count(r => seen.Add(r.Id));
            if (fresh > 0) Award(8 * fresh);
        };
    }

    internal static Text TitleFor(int level) => level switch
    {
        >= 50 => new("Champion", "Campeão"),
        >= 30 => new("Master", "Mestre"),
        >= 20 => new("Veteran", "Veterano"),
        >= 10 => new("Gym Leader", "Líder de Ginásio"),
        >= 5 => new("Trainer", "Treinador"),
        _ => new("Rookie", "Novato"),
    };

    internal static int ThemeLevel(ThemePack pack)
        => LevelAt(SettingsService.Current.ThemeXp.GetValueOrDefault(pack.Id), MaxThemeLevel);

    /// <summary>How much XP the theme still needs to reach <paramref name="level"/>.</summary>
    internal static int ThemeXpTo(ThemePack pack, int level)
        => Math.Max(XpFor(level) - SettingsService.Current.ThemeXp.GetValueOrDefault(pack.Id), 0);

    /// <summary>
    /// Adds XP to the player and to the theme showing. <paramref name="levelUp"/> false keeps a
    /// level gained here from being announced.
    /// </summary>
    internal static void Award(int xp, bool levelUp = true)
    {
        var pack = ThemeStore.Active;
        int from, to, themeFrom, themeTo;
        lock (Gate)
        {
            var settings = SettingsService.Current;
            from = _level;
            settings.Xp += xp;
            to = _level = LevelAt(settings.Xp, MaxLevel);
            themeFrom = ThemeLevel(pack);
            settings.ThemeXp[pack.Id] = settings.ThemeXp.GetValueOrDefault(pack.Id) + xp;
            themeTo = ThemeLevel(pack);
            SettingsService.Save();
        }
        Changed?.Invoke(null, EventArgs.Empty);
        if (!levelUp) return;
        if (to > from) LevelUp?.Invoke(null, (from, to));
        if (themeTo > themeFrom) ThemeLevelUp?.Invoke(null, (pack, themeFrom, themeTo));
    }

    /// <summary>Puts the player at the top level; false when it already was.</summary>
    internal static bool MaxOut()
    {
        lock (Gate)
        {
            if (_level >= MaxLevel) return false;
            SettingsService.Current.Xp = XpFor(MaxLevel);
            _level = MaxLevel;
            SettingsService.Save();
        }
        Changed?.Invoke(null, EventArgs.Empty);
        return true;
    }

    /// <summary>Level n takes 50 × (n + 1) XP to pass: 100 for level 1, 150 for level 2, and so on.</summary>
    private static int Span(int level) => 50 * (level + 1);

    /// <summary>The total XP at which <paramref name="level"/> begins.</summary>
    private static int XpFor(int level)
    {
        int total = 0;
        for (int l = 1; l < level; l++) total += Span(l);
        return total;
    }

    private static int LevelAt(int xp, int top)
    {
        int level = 1;
        while (level < top && xp >= XpFor(level + 1)) level++;
        return level;
    }
}
