/*
 * Covers game mode, the home advisor's game mode steps, the game requirement checks, power plans
 * and scheduled shutdowns, all against state files under the test home and the registry. The
 * constructor resets that state before each test: it deletes power.json and shutdown.json, starts
 * the two background services, removes the update pause value, and sets fresh game mode settings
 * with no shutdown and an empty history. After that reset, tests expect Balanced as the active
 * plan. GameModeService.Current keeps a snapshot of what activation changed, and Deactivate or a
 * matching history entry puts back only what that snapshot lists.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;

namespace AldaLor.Tests;

[Collection("settings")]
public class GameModeTests : TestHost
{
    private static string State => Path.Combine(Home, "state");

    /// <summary>
    /// The pause expiry value under this key marks updates as paused; the constructor deletes it so
    /// that each test starts unpaused.
    /// </summary>
    private const string UpdatePauseKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";

    /// <summary>A fresh Windows for each test: Balanced in use, the services running, updates not paused, nothing scheduled.</summary>
    public GameModeTests()
    {
        // The folder is created first because File.Delete throws when the folder is missing,
        // though not when only the file is.
        Directory.CreateDirectory(State);
        foreach (var file in new[] { "power.json", "shutdown.json" })
            File.Delete(Path.Combine(State, file));
        ServiceHelper.Start("WSearch");
        ServiceHelper.Start("SysMain");
        RegistryHelper.DeleteValue(UpdatePauseKey, "PauseUpdatesExpiryTime");
        // Settings are reloaded and then reset, so nothing from an earlier test stays in memory.
        SettingsService.Load();
        SettingsService.Current.GameMode = new GameModeSettings();
        SettingsService.Current.ShutdownAtUtc = null;
        SettingsService.Current.History.Clear();
    }

    // ---- game mode ----------------------------------------------------------

    [Fact]
    public void GameModeOnClosesTheChosenAppsSetsTheFastPlanAndPausesThenOffPutsThemBack()
    {
        // The app to close: a copy of sleep under a name of its own.
        var exe = Path.Combine(Home, "chatapp");
        // Copying sleep under the name chatapp gives a process whose name matches the entry added
        // to AppsToClose.
        File.Copy("/bin/sleep", exe, overwrite: true);
        // Told to sleep 300 seconds, the process can only end within the 5-second wait below if
        // game mode closes it.
        using var app = Process.Start(exe, "300")!;
        SettingsService.Current.GameMode.AppsToClose.Add("chatapp");

        GameModeService.Activate();

        Assert.True(app.WaitForExit(5000));
        Assert.Equal(PowerPlanService.HighPerformance, PowerPlanService.Active()!.Guid);
        Assert.False(ServiceHelper.IsRunning("WSearch"));
        Assert.False(ServiceHelper.IsRunning("SysMain"));
        var snapshot = GameModeService.Current!;
        // The snapshot keeps the plan that was active before, Balanced, so it can be restored.
        Assert.Equal(PowerPlanService.Balanced, snapshot.PowerPlan);
        // Closed apps are kept by their full path, which is what gets opened again afterwards.
        Assert.Equal([exe], snapshot.ClosedApps);
        Assert.True(snapshot.PausedUpdates);
        Assert.NotNull(RegistryHelper.GetValue(UpdatePauseKey, "PauseUpdatesExpiryTime"));

        // Deactivate is expected to return true when it ends a running session.
        Assert.True(GameModeService.Deactivate());

        Assert.False(GameModeService.IsOn);
        Assert.Equal(PowerPlanService.Balanced, PowerPlanService.Active()!.Guid);
        Assert.True(ServiceHelper.IsRunning("WSearch"));
        Assert.True(ServiceHelper.IsRunning("SysMain"));
        Assert.Null(RegistryHelper.GetValue(UpdatePauseKey, "PauseUpdatesExpiryTime"));
        // The closed app is opened again through Explorer, which the stand-in notes.
        Assert.Contains(exe, File.ReadAllText(Path.Combine(State, "explorer-opened")));
    }

    [Fact]
    public void GameModeChangesOnlyWhatItsSettingsSayAndOffUndoesOnlyThat()
    {
        var settings = SettingsService.Current.GameMode;
        settings.PauseBackground = false;
        settings.PauseUpdates = false;
        // Starts the test already on the high-performance plan.
        PowerPlanService.ActivateQuiet(PowerPlanService.HighPerformance);

        GameModeService.Activate();

        // Already on the fastest plan and told to leave the rest: nothing to put back.
        var snapshot = GameModeService.Current!;
        // A null plan in the snapshot means the plan was not changed, so there is nothing to
        // restore.
        Assert.Null(snapshot.PowerPlan);
        Assert.Empty(snapshot.StoppedServices);
        Assert.True(ServiceHelper.IsRunning("WSearch"));
        Assert.Equal("Nothing needed changing.", SettingsService.Current.History.Last(r => r.Kind == "gamemode").DetailEn);
        GameModeService.Deactivate();
        // Turning off leaves the high-performance plan, because the session never changed it.
        Assert.Equal(PowerPlanService.HighPerformance, PowerPlanService.Active()!.Guid);
    }

    [Fact]
    public void ASecondSwitchOnKeepsTheFirstSessionAndOnlyItsHistoryEntryEndsIt()
    {
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before the call, so the switch-on is cut short before it does any
        // step.
        cancelled.Cancel();
        // Cancelled before the first step: on, with nothing changed.
        GameModeService.SwitchOn(false, null, cancelled.Token);
        var first = GameModeService.Current!;
        Assert.Equal(PowerPlanService.Balanced, PowerPlanService.Active()!.Guid);

        GameModeService.Activate(byAuto: true);
        // The second activation keeps the same session object instead of starting a new one.
        Assert.Same(first, GameModeService.Current);

        // The history entry carries a start time 5 minutes older than the session's, in round-trip
        // "O" format, so it doesn't match this session.
        var old = new Dictionary<string, string> { ["since"] = first.SinceUtc.AddMinutes(-5).ToString("O") };
        Assert.False(GameModeService.UndoFromHistory(old));
        Assert.True(GameModeService.IsOn);
        // With the session's exact start time, the entry matches and ends game mode.
        Assert.True(GameModeService.UndoFromHistory(new() { ["since"] = first.SinceUtc.ToString("O") }));
        Assert.False(GameModeService.IsOn);
    }

    [Fact]
    public void AHomeTurnOnCancelledAfterItsFirstStepPutsThatStepBack()
    {
        using var cancel = new CancellationTokenSource();
        var reports = new List<(string Id, bool? Changed)>();
        var steps = HomeAdvisor.GameModeSteps();
        // The steps come in this order: power, then updates, then background.
        Assert.Equal(["power", "updates", "background"], steps.Select(step => step.Id));

        var on = HomeAdvisor.TurnGameModeOn(steps, (id, changed) =>
        {
            reports.Add((id, changed));
            // The callback gets null when a step starts and a value once it has changed something,
            // so the cancel comes after the power step has finished.
            if (changed is not null) cancel.Cancel();
        }, cancel.Token);

        Assert.False(on);
        Assert.False(HomeAdvisor.GameModeOn);
        // Only the power step was reported, once as it started and once when it finished with a
        // change.
        Assert.Equal([("power", null), ("power", true)], reports);
        // The finished power step is put back, so the plan is Balanced again.
        Assert.Equal(PowerPlanService.Balanced, PowerPlanService.Active()!.Guid);
    }

    // ---- games ----------------------------------------------------------------

    [Fact]
    public void AGameIsJudgedAgainstThisPcsFigures()
    {
        var pc = GameCheckService.Measure();
        Assert.True(pc.RamGb > 0);

        var roblox = GameCheckService.Games.Single(game => game.Name == "Roblox");
        var verdict = GameCheckService.Judge(roblox, pc);

        // The tier is the highest one this PC meets in full, with the 0.6 GB slack on memory.
        bool Meets(GameTier tier) => pc.Cpu >= tier.Cpu && pc.Gpu >= tier.Gpu && pc.RamGb + 0.6 >= tier.RamGb;
        // Computes the expected tier separately from Judge. For example, 7.5 GB of memory passes
        // an 8 GB tier, because 7.5 + 0.6 = 8.1.
        var expected = Meets(roblox.High) ? TierReached.High : Meets(roblox.Recommended) ? TierReached.Recommended
            : Meets(roblox.Minimum) ? TierReached.Minimum : TierReached.None;
        Assert.Equal(expected, verdict.Tier);

        // A laptop part's four-digit model starts with its two-digit generation: an 11th-gen i5 is 100 × 1.20.
        Assert.Equal(120, GameCheckService.ScoreCpu("11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz").Score);
    }

    [Fact]
    public void WhatHoldsAGameBackIsThePartFurthestFromTheNextTier()
    {
        var cs2 = GameCheckService.Games.Single(game => game.Name == "Counter-Strike 2");

        // Meets recommended (95/100/16); High wants 170/225: the graphics card is further off.
        var good = GameCheckService.Judge(cs2, new PcScore("i5", 150, "RTX 3060", 170, 15.4, true, true));
        Assert.Equal(TierReached.Recommended, good.Tier);
        Assert.Equal(Bottleneck.Gpu, good.Limit);

        // Everything but memory meets the minimum: below it, held back by memory.
        var lowRam = GameCheckService.Judge(cs2, new PcScore("i5", 200, "RTX 4090", 440, 4, true, true));
        Assert.Equal(TierReached.None, lowRam.Tier);
        Assert.Equal(Bottleneck.Ram, lowRam.Limit);

        // Every part clears High, so nothing is named as holding it back.
        var top = GameCheckService.Judge(cs2, new PcScore("i9", 200, "RTX 4090", 440, 32, true, true));
        Assert.Equal(TierReached.High, top.Tier);
        Assert.Equal(Bottleneck.None, top.Limit);
    }

    // ---- power plans ------------------------------------------------------------

    [Fact]
    public void APlanActivatedIsReadBackAsActiveAndTheHistoryPutsTheOldOneBack()
    {
        // A successful switch returns true and leaves a history record of kind "power".
        Assert.True(PowerPlanService.Activate(PowerPlanService.HighPerformance));
        Assert.Equal(PowerPlanService.HighPerformance, PowerPlanService.Active()!.Guid);

        var record = SettingsService.Current.History.Last(r => r.Kind == "power");
        // Undoing that record brings back the plan that was active before, Balanced.
        Assert.True(HistoryService.Undo(record));
        Assert.Equal(PowerPlanService.Balanced, PowerPlanService.Active()!.Guid);
    }

    [Fact]
    public void ThePlanWindowsRefusesLeavesTheOldOneAndNoHistory()
    {
        // Activate returns false for this plan id, and neither the plan nor the history changes.
        Assert.False(PowerPlanService.Activate("00000000-0000-0000-0000-000000000000"));
        Assert.Equal(PowerPlanService.Balanced, PowerPlanService.Active()!.Guid);
        Assert.DoesNotContain(SettingsService.Current.History, r => r.Kind == "power");
    }

    [Fact]
    public void TheAppsOwnMaxPlanIsMadeOnceAndCountsAsFast()
    {
        // Calling it twice checks that the second call does not add a second plan or a second
        // history record.
        PowerPlanService.ActivateMaxPlan();
        PowerPlanService.ActivateMaxPlan();

        Assert.Single(PowerPlanService.List(), plan => plan.Name == PowerPlanService.MaxPlanName);
        var active = PowerPlanService.Active()!;
        Assert.Equal(PowerPlanService.MaxPlanName, active.Name);
        Assert.True(PowerPlanService.IsFast(active));
        Assert.Single(SettingsService.Current.History, r => r.Kind == "power");
    }

    // ---- switching off later ------------------------------------------------------

    [Fact]
    public void AShutdownIsScheduledSeenPendingAndCancelled()
    {
        Assert.True(ShutdownService.Schedule(TimeSpan.FromHours(1), restart: false));
        // ScheduledFor is local time, here about an hour from now.
        Assert.True(ShutdownService.ScheduledFor > DateTime.Now.AddMinutes(59));
        Assert.False(ShutdownService.WillRestart);
        // The pending shutdown is kept in shutdown.json under the state folder.
        Assert.True(File.Exists(Path.Combine(State, "shutdown.json")));

        ShutdownService.Cancel();

        Assert.Null(ShutdownService.ScheduledFor);
        Assert.False(File.Exists(Path.Combine(State, "shutdown.json")));
        // Cancelling marks the shutdown's history record as undone.
        Assert.True(SettingsService.Current.History.Single(r => r.Kind == "shutdown").Undone);
    }

    [Fact]
    public void AnOldHistoryEntryCannotCancelANewerCountdownAndAPastOneIsForgotten()
    {
        // Ten seconds is asked for, and the time is raised to at least a minute.
        ShutdownService.Schedule(TimeSpan.FromSeconds(10), restart: true);
        Assert.True(ShutdownService.ScheduledFor > DateTime.Now.AddSeconds(50));   // never under a minute
        // An entry whose time is now does not match the scheduled time, so it cannot cancel the
        // countdown.
        Assert.False(ShutdownService.UndoFromHistory(new() { ["at"] = DateTime.UtcNow.ToString("O") }));
        Assert.NotNull(ShutdownService.ScheduledFor);
        ShutdownService.Cancel();

        // When a stored time is already past, reading ScheduledFor gives null and clears the
        // setting.
        SettingsService.Current.ShutdownAtUtc = DateTime.UtcNow.AddMinutes(-1);
        Assert.Null(ShutdownService.ScheduledFor);
        Assert.Null(SettingsService.Current.ShutdownAtUtc);
    }

    [Fact]
    public void TheDownloadsWatchCountsWhatTheNetworkHasReceived()
    {
        ShutdownService.WaitForDownloads(restart: false);
        // _lastBytes is private and static, so it is read through reflection: the bytes received
        // so far, as counted when the watch started.
        var received = (long)typeof(ShutdownService).GetField("_lastBytes", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Cancel stops the watch that WaitForDownloads started.
        ShutdownService.Cancel();

        // A network that is up (loopback and tunnels aside) has received something by now.
        var networked = NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));
        // The count is zero exactly when no network other than loopback or a tunnel is up.
        Assert.Equal(networked, received > 0);
    }
}
