using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>How one check came out. Declared worst first: the report is ordered by this.</summary>
internal enum HealthStatus { Problem, Warning, Good, Unknown }

/// <summary>One line of the check-up: what was looked at, what was found, and a fix where there is one.</summary>
internal sealed class HealthCheck
{
    internal required string Id { get; init; }
    internal required Text Title { get; init; }
    internal required Text Detail { get; init; }
    internal HealthStatus Status { get; init; }

    /// <summary>Points a Problem takes off the score; a Warning takes half.</summary>
    internal int Weight { get; init; }

    internal Text? FixLabel { get; init; }
    internal Action? Fix { get; init; }
}

/// <summary>A whole check-up: its score, the checks worst first, and the days before it.</summary>
internal sealed record HealthReport(
    int Score,
    DateTime GeneratedAt,
    IReadOnlyList<HealthCheck> Checks,
    IReadOnlyList<HealthSnapshot> History)
{
    internal int Problems => Checks.Count(c => c.Status == HealthStatus.Problem);
    internal int Warnings => Checks.Count(c => c.Status == HealthStatus.Warning);
}

/// <summary>One entry of a Windows event log: who wrote it, its number, when, and the program it names.</summary>
internal sealed record LoggedEvent(string Provider, int Id, DateTime Time, string Program);
