using AldaLor.Core;
using AldaLor.Services;

namespace AldaLor.Models;

/// <summary>The pill a tweak sits under on the Tweaks screen.</summary>
internal enum TweakCategory { Performance, Gaming, Privacy, Interface, Network, System }

/// <summary>How much a tweak can hurt: risky ones only show when Settings allows them.</summary>
internal enum TweakRisk { Safe, Moderate, Risky }

/// <summary>One entry of <see cref="TweakCatalog"/>: its words, the values it writes and how its state is read.</summary>
internal sealed class TweakDefinition
{
    public string Id { get; init; } = "";
    public Text Title { get; init; } = new("", "");
    public Text Description { get; init; } = new("", "");
    public Text TechnicalTitle { get; init; } = new("", "");
    public Text TechnicalDescription { get; init; } = new("", "");
    public TweakCategory Category { get; init; }
    public TweakRisk Risk { get; init; } = TweakRisk.Safe;
    public bool RequiresRestart { get; init; }
    public bool RequiresExplorerRestart { get; init; }

    /// <summary>The oldest Windows build the tweak works on; 0 for any.</summary>
    public int MinimumBuild { get; init; }

    public IReadOnlyList<RegistryOp> RegistryOps { get; init; } = [];

    /// <summary>Runs after the registry values are written (apply) or put back (revert).</summary>
    public Action? OnApply { get; init; }
    public Action? OnRevert { get; init; }

    /// <summary>Reads the state itself instead of comparing the registry values; null when it cannot tell.</summary>
    public Func<bool?>? StateProbe { get; init; }

    internal bool SupportsCurrentWindows(int build) => build >= MinimumBuild;

    /// <summary>Whether a search finds this tweak: its plain or technical words, in the language shown.</summary>
    internal bool Matches(string search)
        => search.Length == 0
           || new[] { Title, Description, TechnicalTitle, TechnicalDescription }
               .Any(text => text.Value.Contains(search, StringComparison.CurrentCultureIgnoreCase));
}
