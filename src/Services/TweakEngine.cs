using System.Diagnostics;
using System.IO;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>What a batch of applied/reverted changes added up to, beyond the visible toggles.</summary>
internal sealed record TweakApplyResult(int Applied, int Reverted, bool RestartRequired, bool ExplorerRestartRequired);

/// <summary>
/// Applies and reverts the changes made on <see cref="Pages.TweaksPage"/>, and remembers which ones are in force.
/// </summary>
internal static class TweakEngine
{
    /// <summary>
    /// Started at most once by ReadAhead; holds every catalogued tweak's state keyed by Id, read
    /// off the UI thread.
    /// </summary>
    private static Task<Dictionary<string, bool?>>? _firstRead;

    /// <summary>Whether a tweak is currently in force on this machine, or <c>null</c> when the question has no answer.</summary>
    internal static bool? GetState(TweakDefinition tweak)
    {
        // A tweak's own probe wins over its registry values, even when it has registry ops too.
        if (tweak.StateProbe is not null)
            return tweak.StateProbe();
        // With neither a probe nor registry ops there is nothing to compare, so the state is
        // unknown rather than off.
        if (tweak.RegistryOps.Count == 0)
            return null;

        // On only when every value matches its OnValue; a single missing or different value makes
        // the whole tweak read as off.
        foreach (var op in tweak.RegistryOps)
        {
            if (!RegistryHelper.ValueEquals(RegistryHelper.GetValue(op.Path, op.Name), op.OnValue))
                return false;
        }
        return true;
    }

    internal static void ReadAhead()
    {
        // The ??= keeps a second call from starting a second read; if the read throws, the task
        // stays faulted and every lookup falls back to a live read.
        _firstRead ??= Task.Run(() => TweakCatalog.All.ToDictionary(tweak => tweak.Id, GetState));
    }

    /// <summary>
    /// Uses the early read only if it finished without error and knows this Id; otherwise it reads
    /// the state now, so the answer is never left waiting on the task.
    /// </summary>
    internal static bool? GetStateAtStartup(TweakDefinition tweak)
    {
        var read = _firstRead;
        return read is not null && read.Status == TaskStatus.RanToCompletion && read.Result.TryGetValue(tweak.Id, out var state)
            ? state
            : GetState(tweak);
    }

    /// <summary>Turns a tweak on, throwing if something goes wrong.</summary>
    internal static void Apply(TweakDefinition tweak)
    {
        // Assumes every op has an OnValue; registry values are written before OnApply runs, so a
        // throw partway leaves the earlier values set.
        foreach (var op in tweak.RegistryOps)
            RegistryHelper.SetValue(op.Path, op.Name, op.OnValue!, op.Kind);
        tweak.OnApply?.Invoke();
        Logger.Info("Applied tweak: " + tweak.Id);
    }

    /// <summary>Puts a tweak back the way it was, throwing if something goes wrong.</summary>
    internal static void Revert(TweakDefinition tweak)
    {
        foreach (var op in tweak.RegistryOps)
        {
            // A null OffValue means the value is deleted rather than written back.
            if (op.OffValue is null) RegistryHelper.DeleteValue(op.Path, op.Name);
            else RegistryHelper.SetValue(op.Path, op.Name, op.OffValue, op.Kind);
        }
        tweak.OnRevert?.Invoke();
        Logger.Info("Reverted tweak: " + tweak.Id);
    }

    /// <summary>
    /// Applies/reverts a batch of toggle changes. Per-tweak and best-effort: one that fails is logged and
    /// left alone, so one broken change never blocks the rest or the app.
    /// </summary>
    internal static TweakApplyResult ApplyChanges(IReadOnlyDictionary<string, bool> desiredStates)
    {
        int applied = 0;
        int reverted = 0;
        bool restart = false;
        bool explorer = false;

        foreach (var (id, on) in desiredStates)
        {
            // Ids not in the catalogue are skipped without counting or logging.
            var tweak = TweakCatalog.All.FirstOrDefault(t => t.Id == id);
            if (tweak is null) continue;
            try
            {
                // Read before the change so history can record what the tweak was before, not what
                // was asked for.
                var beforeState = GetState(tweak);
                if (on)
                {
                    Apply(tweak);
                    applied++;
                    // The Contains check keeps AppliedTweakIds free of duplicates when a tweak
                    // already on is applied again.
                    if (!SettingsService.Current.AppliedTweakIds.Contains(id))
                        SettingsService.Current.AppliedTweakIds.Add(id);
                }
                else
                {
                    Revert(tweak);
                    reverted++;
                    SettingsService.Current.AppliedTweakIds.Remove(id);
                }
                restart |= tweak.RequiresRestart;
                explorer |= tweak.RequiresExplorerRestart;
                // When the old state is unknown, it is taken to be the opposite of the request, so
                // turning on records "off" as previous.
                var wasOn = beforeState ?? !on;
                HistoryService.Record("tweak",
                    new Text((on ? "Turned on" : "Turned off") + ": " + tweak.Title.En,
                             (on ? "Ligado" : "Desligado") + ": " + tweak.Title.Pt),
                    new Text(tweak.Description.En, tweak.Description.Pt),
                    new Dictionary<string, string>
                    {
                        ["tweak"] = id,
                        ["previous"] = wasOn ? "on" : "off",
                    });
            }
            catch (Exception ex)
            {
                Logger.Error("TweakEngine.ApplyChanges(" + id + ")", ex);
            }
        }
        // Saved once after the whole batch, including when every tweak failed.
        SettingsService.Save();
        return new TweakApplyResult(applied, reverted, restart, explorer);
    }

    /// <summary>Ends every explorer process before starting a fresh one.</summary>
    internal static void RestartExplorer()
    {
        // Waits up to 60000 ms for taskkill before starting a new shell.
        CommandRunner.Run("taskkill.exe", "/f /im explorer.exe", 60000);
        Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
    }
}
