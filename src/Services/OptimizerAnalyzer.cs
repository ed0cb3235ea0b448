namespace AldaLor.Services;

/// <summary>
/// One suggested change with "why" attached - every row says what it will
/// do and the reason.
/// </summary>
internal sealed class Recommendation
{
    internal required string Id { get; init; }
    internal required Text Title { get; init; }
    internal required Text Reason { get; init; }

    /// <summary>
    /// Tweak that resolves this recommendation; null when the action is not
    /// a registry toggle but a mapped action (<see cref="CustomApply"/>) or
    /// advice without an automatic fix.
    /// </summary>
    internal string? TweakId { get; init; }

    /// <summary>Mapped action for recommendations that are not tweaks.</summary>
    internal Action? CustomApply { get; init; }

    /// <summary>Importance of this recommendation.</summary>
    internal RecommendationImpact Impact { get; init; } = RecommendationImpact.Medium;

    /// <summary>Target state the tweak is applied into.</summary>
    internal bool DesiredState { get; init; } = true;
}

/// <summary>
/// Nullable flags mean the value could not be determined.
/// </summary>
internal sealed record SystemProfile(
    bool? IsSsd, double RamGb, double FreeGb, double TotalGb,
    string GpuName, string PowerPlanName, long JunkBytes,
    bool? PowerPlanFast = null);

/// <summary>
/// AlreadyOptimized is a count kept separate from Recommendations, which lists only what is still
/// to do.
/// </summary>
internal sealed record AnalysisResult(
    SystemProfile Profile,
    IReadOnlyList<Recommendation> Recommendations,
    int AlreadyOptimized);
