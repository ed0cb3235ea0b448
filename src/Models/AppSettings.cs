using System;
using System.Collections.Generic;
using AldaLor.Services;

namespace AldaLor.Models;

/// <summary>Everything the app remembers between runs; SettingsService saves it as one JSON file.</summary>
internal sealed class AppSettings
{
    public Language Language { get; set; } = Language.English;
    public bool CreateRestorePointBeforeApplying { get; set; } = true;
    public bool ConfirmBeforeCleaning { get; set; } = true;
    public bool ShowRiskyTweaks { get; set; }
    public bool Animations { get; set; } = true;
    public bool AmbientBackground { get; set; } = true;
    public bool Assistant { get; set; } = true;
    public bool AnimateMascot { get; set; } = true;
    public bool EventCostume { get; set; } = true;
    public bool SeenWhatsNew { get; set; }

    public string? License { get; set; }
    public string? LicenseCode { get; set; }

    public string? ThemeId { get; set; }
    public string? AccentColor { get; set; }
    public Dictionary<string, string?> ThemeSkins { get; set; } = new();
    public Dictionary<string, string?> ThemeKeys { get; set; } = new();
    public int StoreMisses { get; set; }
    public DateTime? StoreLockedUntilUtc { get; set; }

    public int AccessFailures { get; set; }
    public DateTime? AccessLockedUntilUtc { get; set; }
    public string? AccessToken { get; set; }

    public DateTime? ShutdownAtUtc { get; set; }
    public string? ShutdownKind { get; set; }

    public List<string> AppliedTweakIds { get; set; } = new();
    public List<ChangeRecord> History { get; set; } = new();
    public List<HealthSnapshot> HealthHistory { get; set; } = new();
    public GameModeSettings GameMode { get; set; } = new();
    public AchievementState Achievements { get; set; } = new();
    public Dictionary<string, DateTime> EventMedals { get; set; } = new();
    public int Xp { get; set; }
    public Dictionary<string, int> ThemeXp { get; set; } = new();
}

/// <summary>One change the app made to Windows, with what it takes to undo it.</summary>
internal sealed class ChangeRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "";
    public DateTime Time { get; set; } = DateTime.Now;
    public string TitleEn { get; set; } = "";
    public string TitlePt { get; set; } = "";
    public string DetailEn { get; set; } = "";
    public string DetailPt { get; set; } = "";
    public Dictionary<string, string> Undo { get; set; } = new();
    public bool Undone { get; set; }
    public DateTime? UndoneAt { get; set; }
}

/// <summary>One day's health check-up result, as "yyyy-MM-dd".</summary>
internal sealed class HealthSnapshot
{
    public string Date { get; set; } = "";
    public int Score { get; set; }
    public int Problems { get; set; }
    public int Warnings { get; set; }
}

/// <summary>What game mode does when it turns on, and what it changed while it is on.</summary>
internal sealed class GameModeSettings
{
    public bool MaxPower { get; set; } = true;
    public bool CloseApps { get; set; } = true;
    public bool PauseUpdates { get; set; } = true;
    public bool PauseBackground { get; set; } = true;
    public bool ReopenApps { get; set; } = true;
    public bool Auto { get; set; }
    public List<string> AppsToClose { get; set; } = new();
    public List<string> Games { get; set; } = new();
    public GameModeSnapshot? Active { get; set; }
}

/// <summary>Exactly what one turn of game mode changed, so turning it off puts it back.</summary>
internal sealed class GameModeSnapshot
{
    public DateTime SinceUtc { get; set; }
    public bool ByAuto { get; set; }
    public string? PowerPlan { get; set; }
    public List<string> ClosedApps { get; set; } = new();
    public bool PausedUpdates { get; set; }
    public List<string> StoppedServices { get; set; } = new();
}

/// <summary>The counters the achievements are judged on, and when each one was unlocked.</summary>
internal sealed class AchievementState
{
    public List<string> DaysUsed { get; set; } = new();
    public List<string> PagesVisited { get; set; } = new();
    public int HealthChecks { get; set; }
    public int BestHealthScore { get; set; }
    public int SpeedTests { get; set; }
    public int Pokes { get; set; }
    public bool WindowsThemeApplied { get; set; }
    public Dictionary<string, DateTime> Unlocked { get; set; } = new();
}
