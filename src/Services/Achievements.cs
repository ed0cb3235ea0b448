using System;

namespace AldaLor.Services;

/// <summary>
/// A snapshot of things the user has done.
/// </summary>
internal sealed record AchievementStats(
    long BytesCleaned,
    int TweaksTurnedOn,
    int Undos,
    int AppsInstalled,
    int DnsChanges,
    int PowerChanges,
    int Shreds,
    int DaysUsed,
    int PagesVisited,
    int HealthChecks,
    int HealthDays,
    bool HealthImproved,
    int SpeedTests,
    int Pokes,
    bool WindowsTheme);

/// <summary>
/// One trophy. Pure: a goal and a way to read it off the stats.
/// </summary>
internal sealed record Achievement(
    string Id,
    string Glyph,
    Text Title,
    Text Description,
    double Goal,
    Func<AchievementStats, double> Reached,
    Func<AchievementStats, string>? Detail = null,
    bool Secret = false);
