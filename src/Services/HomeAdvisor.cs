using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// Everything the simple Home screen shows and does. It runs the services the
/// Advanced pages use, then talks about the result in plain words.
/// </summary>
internal static class HomeAdvisor
{
    internal const long Gb = 1_073_741_824L;

    /// <summary>
    /// Folders and recycle bins smaller than this are left out: a few megabytes
    /// crawling back is real but not worth a confirmation screen.
    /// </summary>
    internal const long JunkWorthCleaning = 300L * 1_048_576L;

    private static readonly object Gate = new();
    private static Task<PcLook>? _looking;
    private static IReadOnlyList<Text> _troubles = [];
    private static long _junk;
    private static IReadOnlyList<StartupEntry> _startup = [];
    private static IReadOnlyList<TweakAdvice> _advice = [];

    /// <summary>Ids of the preview startup apps the user has switched off in this session.</summary>
    private static readonly HashSet<string> PretendOffStartup = [];

    /// <summary>What "Switch them on" has already been pressed for, in a preview.</summary>
    private static readonly HashSet<string> PretendOnTweaks = [];
    private static readonly HashSet<string> PretendOffTweaks = [];

    /// <summary>The places a preview has already cleaned, so a second press finds nothing.</summary>
    private static readonly HashSet<string> PretendCleaned = [];

    private static readonly CultureInfo Portuguese = CultureInfo.GetCultureInfo("pt-BR");

    internal static bool FakeScan => false;

    internal static bool Simulated => false;

    static HomeAdvisor()
    {
        GameModeService.Changed += (_, _) => GameModeChanged?.Invoke(null, EventArgs.Empty);
    }

    internal static PcLook? Last { get; private set; }

    /// <summary>
    /// One read of the machine: how healthy it is, what is worth fixing, what is
    /// junk, which startup apps are switched on and which tweaks could be helping.
    /// Cached for ten minutes because home screens reopen a lot and nothing here
    /// changes between two visits.
    /// </summary>
    internal static Task<PcLook> LookAsync()
    {
        lock (Gate)
        {
            if (Last is { } cached && DateTime.Now - cached.At < TimeSpan.FromMinutes(10))
                return Task.FromResult(cached);
            // Concurrent callers share one running look instead of each starting their own; the
            // task clears _looking when it finishes, so the next call after the ten minutes starts
            // a fresh read.
            return _looking ?? (_looking = Task.Run(() =>
            {
                try
                {
                    var look = Look();
                    // Last is set before _looking is cleared, so a caller arriving between the two
                    // either joins this task or gets the cached result, never a second scan.
                    Last = look;
                    return look;
                }
                finally
                {
                    // Taken again because this runs on a pool thread after LookAsync has already
                    // released Gate. Clearing in finally means a failed look does not leave a
                    // faulted task to be returned forever.
                    lock (Gate) _looking = null;
                }
            }));
        }
    }

    private static PcLook Look()
    {
        if (FakeScan)
        {
            Thread.Sleep(1600);
            _troubles = [];
            _junk = Sample.Piles.Sum(pile => ScanPile(pile.Target).Bytes);
            _startup = Sample.Startup;
            _advice = Sample.Advice;
            return Compose(Sample.Health);
        }

        // The health check runs in parallel with the analyzer and startup listing; its result is
        // only awaited once they are done.
        var health = Task.Run(HealthCheckService.RunQuietly);
        var report = AnalyzerService.Analyze();
        var advice = AdviceFrom(report.Recommendations);
        _junk = report.Profile.JunkBytes;
        _advice = advice;
        _startup = StartupService.List().Where(entry => entry.Enabled).ToList();

        int score;
        try
        {
            var snapshot = health.GetAwaiter().GetResult();
            score = snapshot.Score;
            _troubles = snapshot.Checks.Where(check => check.Status == HealthStatus.Problem)
                .Select(check => check.Title).ToList();
        }
        catch (Exception e)
        {
            Logger.Error("HomeAdvisor.Look(health)", e);
            // If the health check throws, the score falls back to the last recorded one, and to 90
            // when there is no history, so the screen still has a number to show.
            score = SettingsService.Current.HealthHistory.LastOrDefault()?.Score ?? 90;
            _troubles = [];
        }

        // The look is built here rather than through Compose, so the session's PretendOffStartup list
        // is not applied to a real scan.
        return new PcLook(score, _troubles, _junk, _startup,
            _startup.Where(CouldWait).ToList(), StillOff(advice), DateTime.Now);
    }

    /// <summary>Recounts just the parts that change after a fix, keeping the health score.</summary>
    internal static PcLook Refresh(PcLook look, bool alsoPile = false)
    {
        if (!Simulated)
        {
            // Junk is recounted only when asked for, because a full scan is slow and most fixes do
            // not touch it.
            if (alsoPile) _junk = ScanJunk().Sum(pile => pile.Bytes);
            _startup = StartupService.List().Where(entry => entry.Enabled).ToList();
        }
        // Advice is recounted after every fix because StillOff depends on the state the last
        // switch left each tweak in.
        if (!FakeScan) _advice = AdviceFrom(AnalyzerService.RecommendTweaks()); // recomputed from live state
        var changed = Compose(look.Health);
        Last = changed;
        return changed;
    }

    /// <summary>
    /// Assembles the look from the remembered pieces, dropping what has been
    /// switched off this session.
    /// </summary>
    private static PcLook Compose(int health)
    {
        // In a preview the switched-off apps are never really disabled, so they are hidden here
        // instead.
        var startup = _startup.Where(entry => !PretendOffStartup.Contains(entry.Id)).ToList();
        return new PcLook(health, _troubles, _junk, startup,
            startup.Where(CouldWait).ToList(), StillOff(_advice), DateTime.Now);
    }

    /// <summary>Folds a junk number measured elsewhere into the view the home screen shows.</summary>
    internal static void NoteJunk(long bytes)
    {
        // A negative count is floored to zero. Last is rebuilt only if a look already exists;
        // otherwise the value waits for the next look.
        _junk = Math.Max(bytes, 0);
        if (Last is { } look) Last = Compose(look.Health);
    }

    private static IReadOnlyList<TweakAdvice> AdviceFrom(IEnumerable<Recommendation> recommendations)
    {
        var advice = new List<TweakAdvice>();
        foreach (var item in recommendations)
        {
            // Only the do-this-to-turn-it-on recommendations. "This machine is already
            // low on memory" carries no tweak and is not something one click fixes.
            if (item.TweakId is null || !item.DesiredState) continue;
            var tweak = TweakCatalog.All.FirstOrDefault(t => t.Id == item.TweakId);
            // Only tweaks marked Safe are offered, since Home switches them on with a single
            // click.
            if (tweak is null || tweak.Risk != TweakRisk.Safe) continue;
            advice.Add(new TweakAdvice(tweak, tweak.Title, item.Reason));
        }
        return advice;
    }

    /// <summary>
    /// Minus the ones that are already on — a recommendation that is already true
    /// would only ever say "nothing to do", which teaches the user to ignore the
    /// button. If none of it is still off, the list is empty and the page stops
    /// talking about it.
    /// </summary>
    private static List<TweakAdvice> StillOff(IReadOnlyList<TweakAdvice> advice) =>
        advice.Where(item => StateOf(item.Tweak) != true).ToList();

    /// <summary>
    /// Fresh suggestions about this machine, each one switchable, nothing changed.
    /// Refreshed because they follow the state the last switch left it in.
    /// </summary>
    internal static IReadOnlyList<TweakAdvice> RecommendedTweaks()
    {
        _advice = FakeScan ? Sample.Advice : AdviceFrom(AnalyzerService.RecommendTweaks());
        return StillOff(_advice);
    }

    /// <summary>
    /// Whether a tweak is on — or, for a preview, whether "Switch them on" has
    /// already been pressed in this preview. Without that memory the screenshot
    /// harness would capture the after-Home still showing the very things it has
    /// just done.
    /// </summary>
    internal static bool? StateOf(TweakDefinition tweak) => Pretends(tweak, out var on) ? on : TweakEngine.GetState(tweak);

    /// <summary>
    /// Returns true when the answer comes from preview memory rather than the machine; on then
    /// holds that answer. Outside a preview it always returns false.
    /// </summary>
    internal static bool Pretends(TweakDefinition tweak, out bool on)
    {
        on = false;
        if (!Simulated) return false;
        lock (PretendOnTweaks)
        {
            if (PretendOnTweaks.Contains(tweak.Id)) { on = true; return true; }
            if (PretendOffTweaks.Contains(tweak.Id)) return true;
        }
        // In the fake scan the sample tweaks count as pretended and off until someone switches
        // them.
        return FakeScan && Sample.Advice.Any(item => item.Tweak.Id == tweak.Id);
    }

    internal static void NotePretended(IReadOnlyDictionary<string, bool> desired)
    {
        if (!Simulated) return;
        lock (PretendOnTweaks)
            foreach (var (id, on) in desired)
            {
                // A tweak id lives in at most one of the two sets, so its latest on/off wins.
                PretendOnTweaks.Remove(id); PretendOffTweaks.Remove(id);
                (on ? PretendOnTweaks : PretendOffTweaks).Add(id);
            }
    }

    /// <summary>
    /// Things that start with Windows and are clearly not the machine itself.
    /// </summary>
    private static readonly string[] WaitHints =
    [
        "steam", "epicgames", "epic games", "discord", "spotify", "teams", "skype", "zoom",
        "edgeautolaunch", "opera", "brave", "googleupdate", "chromeautolaunch", "updater",
        "update", "adobe", "acrotray", "creative cloud", "ccleaner", "jusched", "itunes",
        "utorrent", "bittorrent", "qbittorrent", "telegram", "whatsapp", "viber",
        "eadesktop", "ea desktop", "origin", "battle.net", "ubisoft", "galaxyclient",
        "riotclient", "overwolf", "cortana", "copilot", "gamebar", "xboxapp",
    ];

    /// <summary>Never offer to switch off what keeps the PC safe or its hardware working.</summary>
    private static readonly string[] KeepHints =
    [
        "security", "defender", "antivirus", "vanguard", "vgtray", "anticheat", "anti-cheat",
        "battleye", "realtek", "audio", "nvidia", "amd", "radeon", "intel", "driver",
        "onedrive", "dropbox", "googledrive", "google drive", "icloud", "aldalor", "obs",
    ];

    /// <summary>
    /// An entry qualifies only if it matches a wait hint and no keep hint. For example "Discord
    /// Update" matches "discord" and "update", and no keep hint, so it could wait; "NVIDIA Update"
    /// is kept because "nvidia" wins.
    /// </summary>
    private static bool CouldWait(StartupEntry entry)
    {
        if (!entry.Enabled || entry.BetterKept) return false;
        // Name, display name and file name are searched together and lowercased, so a hint matches
        // in any of them.
        var haystack = $"{entry.Name} {entry.DisplayName} {Path.GetFileName(entry.ExePath)}".ToLowerInvariant();
        return WaitHints.Any(haystack.Contains) && !KeepHints.Any(haystack.Contains);
    }

    /// <summary>
    /// The friendliest name there is: the publisher's own ("Discord", "Steam") over
    /// a registry value called "Update" or "Launcher".
    /// </summary>
    private static readonly string[] VagueNames =
    [
        "update", "updater", "launcher", "helper", "service", "setup", "host", "tray",
    ];

    internal static string NameOf(StartupEntry entry)
    {
        var named = entry.DisplayName.Trim();
        // Display names shorter than three characters, or one of the vague words on its own, fall
        // back to the registry name. "Update" gives way to the name; "Steam Update" is kept.
        return named.Length >= 3 && !VagueNames.Contains(named.ToLowerInvariant()) ? named : entry.Name;
    }

    // ---------------------------------------------------------------- junk ---

    /// <summary>
    /// How much the places worth cleaning actually hold, biggest first. The same
    /// measures the Cleaner page uses, so the number the home screen shows is the
    /// number it removes.
    /// </summary>
    internal static IReadOnlyList<JunkPile> ScanJunk()
    {
        if (FakeScan) Thread.Sleep(700);
        return CleanerService.Targets
            .Where(CleanerService.CheckedByDefault)
            .Select(target => new JunkPile(target, ScanPile(target).Bytes))
            .Where(pile => pile.Bytes > 0)
            .OrderByDescending(pile => pile.Bytes)
            .ToList();
    }

    internal static CleanScanResult ScanPile(CleanTarget target) => CleanerService.Scan(target);

    // --------------------------------------------------------------- waves ---

    /// <summary>
    /// The two things someone with a slow PC can be asked about: how full memory is
    /// and what is in it, and how full the Windows drive is.
    /// </summary>
    internal static LoadReading ReadLoad()
    {
        // When the memory status cannot be read, the load shows as 0 percent.
        var percent = Native.GetMemoryStatus() is { } memory ? (int)memory.MemoryLoad : 0;

        // Group the way Task Manager does: every copy of Chrome as one.
        var pileUp = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var name = process.ProcessName;
                    // Kernel and memory-compression pseudo-processes are skipped; their working
                    // sets are not an app the user can close.
                    if (name is "Idle" or "System" or "Registry" or "Memory Compression" or "MemCompression")
                        continue;
                    // Working sets are summed per name. Three chrome processes of 200 MB each
                    // count as one 600 MB Chrome.
                    pileUp[name] = pileUp.GetValueOrDefault(name) + process.WorkingSet64;
                }
                catch { }  // One process gone mid-read is expected.
            }
        }
        var heaviest = "";
        long heaviestBytes = 0;
        foreach (var (name, bytes) in pileUp)
            if (bytes > heaviestBytes) { heaviest = name; heaviestBytes = bytes; }

        long free = 0, total = 0;
        // A drive that cannot be read leaves free and total at zero rather than failing the whole
        // reading.
        try { var drive = new DriveInfo(SystemDrive); free = drive.AvailableFreeSpace; total = drive.TotalSize; }
        catch (Exception e) { Logger.Warn("HomeAdvisor.ReadLoad(drive): " + e.Message); }

        if (heaviest.Length > 0)
            heaviest = char.ToUpperInvariant(heaviest[0]) + heaviest[1..];
        return new LoadReading(percent, heaviest, heaviestBytes, free, total,
            (int)TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency).TotalDays);
    }

    /// <summary>Where Windows lives, for the disk line (under Mono, with no system directory, /).</summary>
    internal static string SystemDrive =>
        (Path.GetPathRoot(Environment.SystemDirectory is { Length: > 0 } system ? system : "/") ?? @"C:\").TrimEnd('\\');

    // ---------------------------------------------------------------- doing ---

    /// <summary>Removes the piles, returns what was actually gone. The preview acts it out.</summary>
    internal static long Clean(IReadOnlyList<JunkPile> piles)
    {
        if (Simulated)
        {
            Thread.Sleep(1300);
            long gone = 0;
            foreach (var pile in piles) gone += Pretend(pile.Target, pile.Bytes);
            return gone;
        }
        long freed = 0;
        foreach (var pile in piles) freed += CleanerService.Clean(pile.Target);
        return freed;
    }

    /// <summary>One pile, as the slow-PC path needs it.</summary>
    internal static long CleanPile(CleanTarget target, long found)
    {
        var freed = CleanerService.Clean(target);
        // Even in a preview the cleaner runs; in the fake scan the sample number is reported
        // instead of what was freed.
        return Simulated ? Pretend(target, FakeScan ? found : freed) : freed;
    }

    private static long Pretend(CleanTarget target, long bytes)
    {
        lock (PretendCleaned)
            if (!PretendCleaned.Add(target.Id)) return 0;   // Cleaned once, stays cleaned.
        // Only default-checked places count toward the home junk total, matching how ScanJunk
        // measured it.
        if (CleanerService.CheckedByDefault(target)) _junk = Math.Max(_junk - bytes, 0);
        return bytes;
    }

    /// <summary>
    /// Switches the chosen startup apps off — by disabling rather than deleting, so
    /// each one can still be switched back on. The changes are collected together so
    /// the message bar's Undo can reverse all of them at once.
    /// </summary>
    internal static FixOutcome SwitchOffStartup(IReadOnlyList<StartupEntry> entries)
    {
        if (Simulated)
        {
            Thread.Sleep(900);
            foreach (var entry in entries) PretendOffStartup.Add(entry.Id);
            return new FixOutcome("startup", entries.Count, [], false);
        }
        var done = 0;
        // done counts only the entries whose switch actually succeeded, which may be fewer than
        // were asked for.
        var records = Capture("startup", () => { foreach (var entry in entries) if (StartupService.SetEnabled(entry, false)) done++; });
        return new FixOutcome("startup", done, records, false);
    }

    /// <summary>
    /// Whether a restore point is taken before the recommended tweaks go on.
    /// </summary>
    internal static bool MakesRestorePoint => !Simulated && SettingsService.Current.CreateRestorePointBeforeApplying;

    /// <summary>
    /// Protects every list of changes the Home applies unless the user switched that
    /// setting off. Windows allows one every 24 hours, so a refusal is ordinary and
    /// means only what it says: the switches still went where they should have.
    /// </summary>
    internal static bool MakeRestorePoint() =>
        MakesRestorePoint && RestorePointHelper.Create("AldaLor — before recommended settings");

    /// <summary>Switches the recommended tweaks on, takes no restore point. Undoing restores each one's prior state.</summary>
    internal static FixOutcome SwitchOnTweaks(IReadOnlyList<TweakAdvice> advice)
    {
        if (Simulated)
        {
            Thread.Sleep(1100);
            NotePretended(advice.ToDictionary(item => item.Tweak.Id, _ => true));
            return new FixOutcome("tweak", advice.Count, [], false);
        }
        // Starts at zero so an apply that throws inside Capture still reports nothing applied.
        var result = new TweakApplyResult(0, 0, false, false);
        var records = Capture("tweak", () =>
            result = TweakEngine.ApplyChanges(advice.ToDictionary(item => item.Tweak.Id, _ => true)));
        return new FixOutcome("tweak", result.Applied, records,
            result.RestartRequired || result.ExplorerRestartRequired);
    }

    /// <summary>
    /// Restores what one fix changed, and only if nothing has changed since — the
    /// same rule every page's own Undo follows.
    /// </summary>
    internal static bool Undo(FixOutcome outcome)
    {
        if (Simulated)
        {
            Thread.Sleep(800);
            switch (outcome.Kind)
            {
                case "startup": PretendOffStartup.Clear(); break;
                // A preview Undo clears every pretended change of that kind, not just this
                // outcome's.
                case "tweak": lock (PretendOnTweaks) PretendOnTweaks.Clear(); break;
                case "dns": _pretendDns = false; break;
            }
            return true;
        }
        var restored = true;
        // Newest changes are undone first so each one restores the state the one before it left. A
        // record that can no longer be undone is skipped and does not count as a failure.
        foreach (var change in outcome.Records.OrderByDescending(record => record.Time))
            if (HistoryService.CanUndo(change)) restored &= HistoryService.Undo(change);
        return restored;
    }

    /// <summary>The changes a piece of work leaves in the list, told apart by kind.</summary>
    private static IReadOnlyList<ChangeRecord> Capture(string kind, Action work)
    {
        // Only record ids that appear after the work, and of this kind, belong to this fix.
        // Records added by other work at the same time with the same kind would be caught too.
        var before = HistoryService.Snapshot().Select(record => record.Id).ToHashSet();
        work();
        return HistoryService.Snapshot()
            .Where(record => record.Kind == kind && !before.Contains(record.Id))
            .ToList();
    }

    // ------------------------------------------------------------ turn on ---

    /// <summary>
    /// Fired when the Windows game mode is switched on or off — by this page, or by
    /// the Game mode page opened from here.
    /// </summary>
    internal static event EventHandler? GameModeChanged;

    /// <summary>When Windows game mode was switched on, or <c>null</c> if it is off.</summary>
    internal static DateTime? GameModeSince =>
        Simulated ? _pretendGameSince : GameModeService.Since;

    /// <summary>Whether game mode is on now.</summary>
    internal static bool GameModeOn => GameModeSince != null;

    /// <summary>
    /// What "Turn on" will do, written out. The settings that are off are left out
    /// so the summary never promises a step it is not going to take.
    /// </summary>
    internal static IReadOnlyList<GameModeStep> GameModeSteps()
    {
        var settings = SettingsService.Current.GameMode;
        // The preview behaves as though it were elevated, so no step is shown as skipped.
        var asAdmin = SystemInfo.IsElevated || Simulated;
        var steps = new List<GameModeStep>();
        var noAdmin = new Text("Skipped: the app isn't running as administrator", "Pulei: o app não está como administrador");

        if (settings.MaxPower)
            steps.Add(new GameModeStep("power",
                new Text("Put the power plan at maximum", "Colocar a energia no máximo"),
                new Text("Putting the power plan at maximum…", "Colocando a energia no máximo…"),
                new Text("Power plan at maximum", "Energia no máximo"),
                new Text("The power plan was already at maximum", "A energia já estava no máximo")));
        if (settings.PauseUpdates)
            steps.Add(new GameModeStep("updates",
                new Text("Pause Windows updates", "Pausar as atualizações do Windows"),
                new Text("Pausing Windows updates…", "Pausando as atualizações do Windows…"),
                new Text("Windows updates paused", "Atualizações do Windows pausadas"),
                asAdmin ? new Text("Windows updates were already paused", "As atualizações já estavam pausadas") : noAdmin));
        var apps = settings.CloseApps ? settings.AppsToClose.Select(Pretty).ToList() : new List<string>();
        // With no apps chosen, the preview still shows an app-closing step so the screenshots have
        // one.
        if (apps.Count == 0 && Simulated) apps = ["Chrome", "Spotify"];
        if (apps.Count > 0)
        {
            var listed = Join(apps, "and");
            var listedPt = Join(apps, "e");
            steps.Add(new GameModeStep("apps",
                new Text("Close " + listed, "Fechar " + listedPt),
                new Text("Closing " + listed + "…", "Fechando " + listedPt + "…"),
                new Text(listed + " closed", (apps.Count == 1 ? listedPt + " fechado" : listedPt + " fechados")),
                new Text(apps.Count == 1 ? listed + " wasn't open" : listed + " weren't open",
                    apps.Count == 1 ? listedPt + " não estava aberto" : listedPt + " não estavam abertos")));
        }
        if (settings.PauseBackground)
            steps.Add(new GameModeStep("background",
                new Text("Pause background services", "Pausar serviços de fundo"),
                new Text("Pausing background services…", "Pausando serviços de fundo…"),
                new Text("Background services paused", "Serviços de fundo pausados"),
                asAdmin ? new Text("Background services were already stopped", "Os serviços de fundo já estavam parados") : noAdmin));
        return steps;
    }

    /// <summary>
    /// Turns game mode on. <paramref name="report"/> is called once a step begins
    /// (<c>null</c>) and again with whether it worked (<c>true</c>/<c>false</c>).
    /// Returns whether the mode is now on.
    /// </summary>
    internal static bool TurnGameModeOn(IReadOnlyList<GameModeStep> steps, Action<string, bool?> report, CancellationToken cancel = default)
    {
        if (Simulated)
        {
            foreach (var step in steps)
            {
                if (cancel.IsCancellationRequested) break;
                report(step.Id, null);
                // The wait ends early on cancel, and a cancelled step gets no success report.
                cancel.WaitHandle.WaitOne(step.Id == "apps" ? 1700 : 1000);
                if (!cancel.IsCancellationRequested) report(step.Id, true);
            }
            if (cancel.IsCancellationRequested) { Thread.Sleep(500); return false; }
            _pretendGameSince = DateTime.Now;
            GameModeChanged?.Invoke(null, EventArgs.Empty);
            return true;
        }
        GameModeService.SwitchOn(false, report, cancel);
        // A cancelled turn-on deactivates whatever already went on, so nothing is left half
        // applied.
        if (cancel.IsCancellationRequested) { GameModeService.Deactivate(); return false; }
        return true;
    }

    /// <summary>
    /// Undoes whatever is still standing and stops the mode being shown as on.
    /// </summary>
    internal static void TurnGameModeOff()
    {
        if (Simulated)
        {
            Thread.Sleep(900);
            _pretendGameSince = null;
            GameModeChanged?.Invoke(null, EventArgs.Empty);
            return;
        }
        GameModeService.Deactivate();
    }

    private static DateTime? _pretendGameSince;

    // ---------------------------------------------------------------- speed ---

    internal static async Task<SpeedResult> TestInternetAsync(IProgress<SpeedSample> progress, CancellationToken token)
    {
        if (!Simulated)
            return await SpeedTestService.RunAsync(progress, token);

        try
        {
            progress.Report(new SpeedSample(SpeedPhase.Connecting, 0, 0));
            await Task.Delay(600, token);
            for (int step = 1; step <= 6; step++)
            {
                // Preview ping cycles between 17 and 19 ms: step 1 gives 18, 2 gives 19, 3 gives
                // 17.
                progress.Report(new SpeedSample(SpeedPhase.Ping, 17 + step % 3, step / 6.0));
                await Task.Delay(160, token);
            }
            for (int step = 1; step <= 10; step++)
            {
                // Download climbs to 312: step 1 is 312 × 0.47 ≈ 147, and from step 9 (0.4 + 0.63
                // > 1) it holds at 312.
                progress.Report(new SpeedSample(SpeedPhase.Download, 312 * Math.Min(1, 0.4 + step * 0.07), step / 10.0));
                await Task.Delay(180, token);
            }
            for (int step = 1; step <= 8; step++)
            {
                // Upload climbs to 148: step 1 is 148 × 0.53 ≈ 78, reaching the full 148 at step
                // 7.
                progress.Report(new SpeedSample(SpeedPhase.Upload, 148 * Math.Min(1, 0.45 + step * 0.08), step / 8.0));
                await Task.Delay(180, token);
            }
            progress.Report(new SpeedSample(SpeedPhase.Done, 0, 1));
            return new SpeedResult(18, 2.1, 312, 148, "São Paulo (GRU)", "", null);
        }
        catch (OperationCanceledException)
        {
            // A cancelled preview returns a result marked "cancelled" instead of throwing.
            return new SpeedResult(0, 0, 0, 0, "", "", "cancelled");
        }
    }

    // ------------------------------------------------------------------ dns ---

    private static bool _pretendDns;

    /// <summary>
    /// Where the DNS points now. The preview plays along: once someone has put
    /// Cloudflare on, the next look reports it there and offers no change — otherwise
    /// the very page asking the question would keep asking it after it was answered.
    /// </summary>
    internal static DnsState LookAtDns()
    {
        if (FakeScan) return new DnsState(new DnsLinks(["Ethernet"], [], []), _pretendDns ? "1.1.1.1" : "192.168.0.1", !_pretendDns);
        var state = DnsService.Look();
        // The preview only claims Cloudflare when there is a real adapter to have put it on.
        return !Simulated || !_pretendDns || state.Links.Real.Count == 0
            ? state
            : state with { Primary = "1.1.1.1", Automatic = false };
    }

    /// <summary>
    /// Throws if the provider list ever lacks an entry with the "cloudflare" id.
    /// </summary>
    internal static DnsProvider Cloudflare => DnsService.Providers.First(provider => provider.Id == "cloudflare");

    /// <summary>Puts the provider's public DNS on every real adapter and records each one's change.</summary>
    internal static FixOutcome UseDns(DnsProvider provider)
    {
        if (Simulated)
        {
            Thread.Sleep(1000);
            var adapters = FakeScan ? 1 : DnsService.Links().Real.Count;
            // With no real adapter the preview changes nothing, matching what a real apply would
            // do.
            if (adapters > 0) _pretendDns = true;
            return new FixOutcome("dns", adapters, [], false);
        }
        var done = 0;
        var records = Capture("dns", () => done = DnsService.Apply(provider).Count);
        return new FixOutcome("dns", done, records, false);
    }

    // ---------------------------------------------------------------- words ---

    private static CultureInfo Culture =>
        Localization.Current == Language.PortugueseBrazil ? Portuguese : CultureInfo.InvariantCulture;

    /// <summary>A size in the largest unit that reads well: GB, then MB, then KB.</summary>
    internal static string Size(long bytes)
    {
        var gigabytes = bytes / (double)Gb;
        // 0.95 GB and up reads in GB: 1,020,054,733 bytes is 0.95 GB and shows "1 GB". 500 MB
        // shows "500 MB", and 512 bytes shows "1 KB" from rounding 0.5.
        if (gigabytes >= 0.95) return string.Format(Culture, "{0:0.#} GB", gigabytes);
        var megabytes = bytes / 1_048_576d;
        return megabytes >= 1
            ? string.Format(Culture, "{0:0} MB", megabytes)
            : string.Format(Culture, "{0:0} KB", bytes / 1024d);
    }

    /// <summary>Lists names the way a sentence would, shortening long lists to the first two.</summary>
    internal static string Join(IReadOnlyList<string> names, string @and)
    {
        // An empty list gives an empty string.
        if (names.Count <= 1) return names.FirstOrDefault() ?? "";
        if (names.Count == 2) return $"{names[0]} {@and} {names[1]}";
        if (names.Count == 3) return $"{names[0]}, {names[1]} {@and} {names[2]}";
        // Four or more names keep the first two: Chrome, Spotify, Steam, Teams reads "Chrome,
        // Spotify and 2 more".
        return @and == "e"
            ? $"{names[0]}, {names[1]} e mais {names.Count - 2}"
            : $"{names[0]}, {names[1]} and {names.Count - 2} more";
    }

    /// <summary>A process name with its first letter in capitals.</summary>
    internal static string Pretty(string processName) =>
        processName.Length == 0 ? processName : char.ToUpperInvariant(processName[0]) + processName[1..];

    /// <summary>
    /// The preview machine. Deterministic, so the screenshots never change between
    /// runs.
    /// </summary>
    private static class Sample
    {
        internal const int Health = 94;

        internal static IReadOnlyList<JunkPile> Piles { get; } =
        [
            new JunkPile(CleanerService.Targets.First(target => target.Id == "temp.user"), (long)(1.9 * Gb)),
            new JunkPile(CleanerService.Targets.First(target => target.Id == "cache.windows-update"), (long)(1.1 * Gb)),
            new JunkPile(CleanerService.Targets.First(target => target.Id == "cache.thumbnails"), (long)(0.2 * Gb)),
        ];

        /// <summary>Apps that could wait, and the two that must stay on.</summary>
        internal static IReadOnlyList<StartupEntry> Startup { get; } =
        [
            Entry("Steam", "Valve", keep: false),
            Entry("Discord", "Discord Inc.", keep: false),
            Entry("Spotify", "Spotify AB", keep: false),
            Entry("EpicGamesLauncher", "Epic Games", keep: false),
            Entry("SecurityHealth", "Microsoft", keep: true),
            Entry("RtkAudUService", "Realtek", keep: true),
            Entry("Lightshot", "Skillbrains", keep: false),
            Entry("ShareX", "ShareX Team", keep: false),
            Entry("Logitech G HUB", "Logitech", keep: false),
            Entry("PowerToys", "Microsoft", keep: false),
        ];

        /// <summary>The suggestions the preview machine gets.</summary>
        internal static IReadOnlyList<TweakAdvice> Advice { get; } =
            Pick("gaming.game-dvr", "perf.menu-delay");

        /// <summary>What scanning one pile would find, read from the sample numbers.</summary>
        internal static CleanScanResult Scan(CleanTarget target)
        {
            var pile = Piles.FirstOrDefault(item => item.Target.Id == target.Id);
            if (pile != null) return new CleanScanResult(target.Id, pile.Bytes, 100);
            // Sample places that may hold the user's own files report 0.8 GB with a count of 3;
            // any other unlisted place is empty.
            return target.MayHoldYours ? new CleanScanResult(target.Id, (long)(0.8 * Gb), 3) : new CleanScanResult(target.Id, 0, 0);
        }

        private static StartupEntry Entry(string name, string publisher, bool keep = false) =>
            new($"UserRegistry|{name}", name, name, publisher,
                $"\"C:\\Program Files\\{name}\\{name}.exe\"", null,
                StartupSource.UserRegistry, true, keep);

        private static IReadOnlyList<TweakAdvice> Pick(params string[] ids) => TweakCatalog.All
            .Where(tweak => ids.Contains(tweak.Id))
            .Select(tweak => new TweakAdvice(tweak, tweak.Title, tweak.Description))
            .ToList();
    }
}
