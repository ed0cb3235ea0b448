using System;
using System.Collections.Generic;
using System.Linq;
using AldaLor.Models;

namespace AldaLor.Services;

internal sealed record JunkPile(CleanTarget Target, long Bytes);

internal sealed record TweakAdvice(TweakDefinition Tweak, Text Title, Text Why);

/// <summary>
/// One reading of the PC: health, troubles, junk, startup entries and recommended tweaks.
/// </summary>
internal sealed record PcLook(
    int Health,
    IReadOnlyList<Text> Troubles,
    long JunkBytes,
    IReadOnlyList<StartupEntry> Startup,
    IReadOnlyList<StartupEntry> CanWait,
    IReadOnlyList<TweakAdvice> Tweaks,
    DateTime At)
{
    /// <summary>
    /// Junk below 300 MiB does not count as a finding and costs the score nothing.
    /// </summary>
    private const long WorthCleaningBytes = 300L * 1024 * 1024;
    private const long GigabyteBytes = 1024L * 1024 * 1024;

    internal bool HasJunk => JunkBytes >= WorthCleaningBytes;

    internal bool HasStartup => CanWait.Count > 0;

    internal bool HasTweaks => Tweaks.Count > 0;

    /// <summary>
    /// Counts finding categories, not items, so the range is 0 to 3.
    /// </summary>
    internal int Findings => (HasJunk ? 1 : 0) + (HasStartup ? 1 : 0) + (HasTweaks ? 1 : 0);

    /// <summary>
    /// Clamped because the costs can take up to 10 points, and Health is not range-checked here.
    /// </summary>
    internal int Score => Math.Clamp(Health - JunkCost - StartupCost - TweakCost, 0, 100);

    /// <summary>
    /// One point plus one per whole GiB, capped at 4. For example, 2.5 GiB costs 1 + 2 = 3 points,
    /// and 300 MiB costs 1.
    /// </summary>
    private int JunkCost => HasJunk ? (int)Math.Clamp(1L + JunkBytes / GigabyteBytes, 1L, 4L) : 0;

    /// <summary>
    /// Roughly one point per two deferrable entries, rounded up and capped at 3. For example, 1 or
    /// 2 entries cost 1 point and 3 entries cost 2.
    /// </summary>
    private int StartupCost => Math.Min((CanWait.Count + 1) / 2, 3);

    private int TweakCost => Math.Min((Tweaks.Count + 1) / 2, 3);
}

/// <summary>
/// What a fix run changed, and whether any of it can still be undone.
/// </summary>
internal sealed record FixOutcome(string Kind, int Count, IReadOnlyList<ChangeRecord> Records, bool NeedsRestart = false)
{
    /// <summary>
    /// In simulated mode nothing was really changed, so any counted change is offered as undoable.
    /// </summary>
    internal bool CanUndo => HomeAdvisor.Simulated ? Count > 0 : Records.Any(HistoryService.CanUndo);
}
