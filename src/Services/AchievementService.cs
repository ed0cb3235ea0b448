using System.Linq;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// Evaluates and persists the trophy shelf. Goals are defined off numbers
/// the application already records: the run-at-startup marker tracks
/// distinct days; the change history supplies cleanup volumes, applied
/// tweaks, installed apps, shredded files and undos; the persisted counters
/// cover checks, speed tests, visited pages and the poke.
///
/// Evaluation is incremental - only the not-yet-unlocked trophies are
/// measured when something changes.
/// </summary>
internal static class AchievementService
{
    /// <summary>
    /// Binary gigabyte: 1,073,741,824 bytes.
    /// </summary>
    private const long Gb = 1024L * 1024 * 1024;

    /// <summary>
    /// Raised when a trophy is unlocked. Any subscriber may run on a
    /// background thread.
    /// </summary>
    internal static event EventHandler<Achievement>? Unlocked;

    /// <summary>
    /// Registered by the shell once the page list exists - the catalogue
    /// should not have to carry a literal that has to match it by hand.
    /// </summary>
    internal static int PageCount { get; set; } = 8;

    /// <summary>
    /// Trophies already earned when this run began. The shell's first-run
    /// path evaluates in silence on an empty library; anything beyond that
    /// count afterwards was earned this session, so a single unlock is still
    /// celebrated even when it is only seen on the next launch.
    /// </summary>
    internal static int EarnedBeforeThisRun { get; private set; }

    internal static IReadOnlyList<Achievement> All => Achievements.All;

    /// <summary>
    /// How to earn the trophy - shown on the showcase. Both parts are null
    /// where no guide exists.
    /// </summary>
    internal static (Text? Text, string? Steps) GuideFor(string id) =>
        Guides.TryGetValue(id, out var guide) ? guide : (null, null);

    // How to earn each trophy: the showcase text and a short how-to line.
    private static readonly Dictionary<string, (Text, string)> Guides = new()
    {
        ["found-tab"] = (
            Text.English("Scan once and read the verdict - the top seven launch points are on that tab."),
            "Run a Deep scan, then open Autoruns."),
        ["spring-cleaning"] = (
            Text.English("Recycle Bin, Temp, Prefetch and caches together stay under 200 MB. Clean the old junk out - Clean in Review or the Cleanup page."),
            "Clean items until under 200 MB is freed."),
        ["problem-solved"] = (
            Text.English("Use 'Clean the winners' on the Autoruns tab. Leftover tasks and services turn up in Review."),
            "Clean confirmed Autoruns items until 1 GB is freed."),
        ["just-enough"] = (
            Text.English("Your cleanup history adds up to 5 GB - clean throughout your ordinary uses."),
            "Clean 5 GB in total across cleaning sessions."),
        ["policymaker"] = (
            Text.English("Go to Tweaks, search the list for the one you want and turn it on."),
            "Turn on 10 tweaks."),
        ["tweak-tester"] = (
            Text.English("Flip twenty tweaks - if you want them off again, the Tweaks tab remembers which ones were on before and restores them from the list."),
            "Turn on twenty tweaks."),
        ["self-care"] = (
            Text.English("Open System Health and let it grade your machine - once now and, with the daily check on, once a day."),
            "Run health checks seven days in a row."),
        ["new-grade"] = (
            Text.English("Do at least one thing from the check list, then open Health and check again - a higher score comes with it."),
            "Run any two health checks in a row."),
        ["speed-runner"] = (
            Text.English("SSD One-Click, Game Mode or Defrag Hard Drive, or Deep Clean, Secure Wipe, Repair Windows, and the checklist too - Windows update and app updates."),
            "Finish a quick task nine times over."),
        ["into-the-light"] = (
            Text.English("Tap Speed Test on the hub - it fits in between watching a video."),
            "Run 3 speed tests."),
        ["unsuck-browsing"] = (
            Text.English("Go to Optimize, pick a DNS and Apply - or run the DNS test first and let it pick."),
            "Change DNS twice."),
        ["the-turbo-button"] = (
            Text.English("Game Mode switches the plan to Ultimate for the session and puts it back again when you stop, restart, close the window or Windows shuts the machine down."),
            "Switch the power plan three times."),
        ["souped-up-ride"] = (
            Text.English("Arm it with Auto-apply inside the 'Before a game' card and leave it there - Update Agent checks every Thursday at noon and installs what it finds."),
            "Install five or more apps."),
        ["shredding"] = (
            Text.English("Open Shred on the hub and add a file or a folder - once it is written out it does not exist, not in the Recycle Bin or anywhere else."),
            "Shred a file with software shredding."),
        ["backup-plan"] = (
            Text.English("Open Deep Clean and take a restore point once before a bigger cleanup - from there every tweak can also be reverted independently."),
            "Undo an applied tweak from the history."),
        ["full-tour"] = (
            Text.English("Look around - Home, Status, Deep Clean, Tweaks, Shred, Optimize, Repair Windows - and back round to overview again."),
            "Open all eight pages once."),
        ["light-mode"] = (
            Text.English("Pick Light mode in Settings and the entire app changes to the light theme."),
            "Switch to Light mode."),
        ["friendly-reminder"] = (
            Text.English("Poke it - see what it manages to say."),
            "Tap the main window's logo orb."),
        ["completionist"] = (
            Text.English("Everything awarded before this one, in one pile."),
            "Unlock all other trophies."),
    };

    /// <summary>
    /// Current values off which any trophy's progress is measured.
    /// </summary>
    internal static AchievementStats Snapshot()
    {
        var settings = SettingsService.Current;
        var state = settings.Achievements;
        var history = settings.History;

        long cleanedBytes = 0;
        int tweaksOn = 0, undone = 0, apps = 0, dns = 0, power = 0, shreds = 0;
        foreach (var record in history)
        {
            // Undone is counted for every kind before the switch, so an undone clean still
            // contributes its bytes and an undone tweak still counts as turned on.
            if (record.Undone) undone++;
            switch (record.Kind)
            {
                case "clean":
                    // Detail ends in "|<bytes>" for cleaners and Autoruns
                    // cleaning alike.
                    if (long.TryParse(record.DetailEn.Split('|').LastOrDefault() ?? string.Empty,
                                      out var bytes))
                        cleanedBytes += bytes;
                    break;
                // Only tweaks whose previous state was off count as
                // "tweaks turned on".
                case "tweak" when record.Undo.GetValueOrDefault("previous") == "off":
                    tweaksOn++;
                    break;
                case "app": apps++; break;
                case "dns": dns++; break;
                case "power": power++; break;
                case "shred": shreds++; break;
            }
        }

        var healthHistory = settings.HealthHistory;
        var improved = false;
        // True as soon as any check scored higher than the one just before it; fewer than two
        // entries leaves it false.
        for (var i = 1; i < healthHistory.Count; i++)
            if (healthHistory[i].Score > healthHistory[i - 1].Score) { improved = true; break; }

        return new AchievementStats(
            cleanedBytes, tweaksOn, undone, apps, dns, power, shreds,
            state.DaysUsed.Count, state.PagesVisited.Count, state.HealthChecks,
            healthHistory.Count, improved, state.SpeedTests, state.Pokes,
            state.WindowsThemeApplied);
    }

    internal static bool IsUnlocked(string id) =>
        SettingsService.Current.Achievements.Unlocked.ContainsKey(id);

    internal static DateTime? UnlockedAt(string id) =>
        SettingsService.Current.Achievements.Unlocked.TryGetValue(id, out var at) ? at : null;

    internal static int UnlockedCount => All.Count(a => IsUnlocked(a.Id));
    internal static bool AllUnlocked => UnlockedCount >= All.Count;

    /// <summary>0..1 progress toward an achievement's goal.</summary>
    internal static double Progress(Achievement achievement, AchievementStats stats) =>
        Math.Clamp(achievement.Reached(stats) / achievement.Goal, 0d, 1d);

    /// <summary>Small progress label such as "3/7".</summary>
    internal static string ProgressText(Achievement achievement, AchievementStats stats) =>
        achievement.Detail?.Invoke(stats) ?? string.Empty;

    /// <summary>
    /// The locked, non-secret trophy that has come furthest along.
    /// </summary>
    internal static Achievement? Closest()
    {
        var stats = Snapshot();
        // Zero-progress trophies are excluded, so null means nothing locked and visible has
        // started yet.
        return All.Where(a => !IsUnlocked(a.Id) && !a.Secret && Progress(a, stats) > 0)
                  .OrderByDescending(a => Progress(a, stats))
                  .FirstOrDefault();
    }

    /// <summary>
    /// First-run enrolment: evaluates once so whatever is already true of the
    /// machine is granted up front, then arms change-driven evaluation for
    /// the rest of the session. Evaluating here is silent - any accumulated
    /// majority from older versions would otherwise flood the toasts at
    /// startup.
    /// </summary>
    internal static void Initialize()
    {
        // The day is noted before the silent enrolment, so a new day's count is already included
        // when EarnedBeforeThisRun is taken.
        NoteDayUsed();
        // Runs after the silent enrolment, so anything counted beyond this is
        // earned under eyes that will see it.
        EarnedBeforeThisRun = Evaluate(announce: false);
        // The handler is attached on every call; calling Initialize twice would evaluate twice per
        // history change.
        HistoryService.Changed += (_, _) => Evaluate();
    }

    /// <summary>
    /// The app was used today - called on every launch. Recording a day
    /// earns a little EXP (see LevelService); once a day only.
    /// </summary>
    internal static void NoteDayUsed()
    {
        // The day key is culture-invariant in shape ("yyyy-MM-dd"), so the same calendar day
        // always matches the stored string and is counted once; the local date is used, so the day
        // rolls over at local midnight.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        if (Change(state =>
        {
            if (state.DaysUsed.Contains(today)) return false;
            state.DaysUsed.Add(today);
            // The list is capped at the 400 most recent days by dropping the oldest from the
            // front; DaysUsed.Count can therefore never exceed 400, which bounds any day-count
            // goal.
            if (state.DaysUsed.Count > 400)
                state.DaysUsed.RemoveRange(0, state.DaysUsed.Count - 400);
            return true;
        }))
            LevelService.Award(25);
    }

    /// <summary>A page was opened - once each.</summary>
    internal static void NotePageVisited(string pageName)
    {
        if (Change(state =>
        {
            if (state.PagesVisited.Contains(pageName)) return false;
            state.PagesVisited.Add(pageName);
            return true;
        }))
            LevelService.Award(10);
    }

    /// <summary>Any health check ran - feeds trophies and EXP. Not undoable.</summary>
    internal static void NoteHealthCheck(int score)
    {
        Change(state =>
        {
            state.HealthChecks++;
            state.BestHealthScore = Math.Max(state.BestHealthScore, score);
            return true;
        });
        // EXP is awarded for every check regardless of whether Change reported a change, because
        // the counter edit always returns true.
        LevelService.Award(30);
    }

    /// <summary>Speed Test measured a link - feeds trophies and EXP. Not undoable.</summary>
    internal static void NoteSpeedTest()
    {
        Change(state => { state.SpeedTests++; return true; });
        LevelService.Award(20);
    }

    /// <summary>
    /// The whole Windows desktop was themed to match - "Apply theme to
    /// Windows". Not undoable.
    /// </summary>
    internal static void NoteWindowsTheme()
    {
        // Read before the edit so the 50 EXP goes only to the first time the flag flips.
        var first = !SettingsService.Current.Achievements.WindowsThemeApplied;
        Change(state => { state.WindowsThemeApplied = true; return true; }); // idempotent
        if (first)
            LevelService.Award(50);
    }

    /// <summary>
    /// The logo orb was tapped. Persisted count - the tally survives restarts.
    /// </summary>
    internal static int NotePoke()
    {
        Change(state => { state.Pokes++; return true; });
        LevelService.Award(1, true);
        // Read after Change so the returned tally includes this poke.
        return SettingsService.Current.Achievements.Pokes;
    }

    private static bool Change(Func<AchievementState, bool> edit)
    {
        bool changed;
        // The edit and the save happen under the same lock Evaluate uses, so a snapshot never sees
        // a half-applied edit.
        lock (Gate)
        {
            changed = edit(SettingsService.Current.Achievements);
            if (changed) SettingsService.Save();
        }
        // Evaluate runs outside the lock; it takes the lock itself, and keeping the Unlocked event
        // out of the critical section means subscribers never run while Gate is held.
        if (changed) Evaluate();
        return changed;
    }

    /// <summary>
    /// Grants every trophy at once. Returns the number granted.
    /// </summary>
    internal static int UnlockAll()
    {
        var granted = 0;
        try
        {
            lock (Gate)
            {
                var unlocked = SettingsService.Current.Achievements.Unlocked;
                foreach (var achievement in All)
                    if (!unlocked.ContainsKey(achievement.Id))
                    {
                        // Unlock-all does not award EXP, raise Unlocked or apply the full-shelf
                        // theme, unlike Evaluate.
                        unlocked[achievement.Id] = DateTime.Now;
                        granted++;
                    }
                if (granted > 0) SettingsService.Save();
            }
        }
        catch (Exception ex) { Logger.Error("AchievementService.UnlockAll", ex); }
        return granted;
    }

    /// <summary>
    /// Measures every locked trophy against the snapshot and grants the
    /// ones that have reached their goal. Unlocks are permanent. Returns
    /// the number granted. <paramref name="announce"/> is off for the
    /// first-run enrolment, where a shelf full at once is baggage.
    /// </summary>
    internal static int Evaluate(bool announce = true)
    {
        var newly = new List<Achievement>();
        try
        {
            lock (Gate)
            {
                var stats = Snapshot();
                var unlocked = SettingsService.Current.Achievements.Unlocked;
                foreach (var achievement in All)
                {
                    if (unlocked.ContainsKey(achievement.Id)) continue;
                    // An achievement whose Reached value equals Goal unlocks; progress at or past
                    // the goal is enough.
                    if (achievement.Reached(stats) < achievement.Goal) continue;
                    unlocked[achievement.Id] = DateTime.Now;
                    newly.Add(achievement);
                }
                // Returning inside the lock skips Save when nothing changed, keeping evaluation on
                // every edit cheap.
                if (newly.Count == 0) return 0;
                SettingsService.Save();
            }
        }
        catch (Exception ex) { Logger.Error("AchievementService.Evaluate", ex); return 0; }

        // The full-shelf theme is applied only when the unlock is announced.
        if (AllUnlocked && announce) ThemeStore.Apply(ThemeCatalog.Shiny);

        foreach (var achievement in newly)
        {
            Logger.Info("Achievement unlocked: " + achievement.Id);
            // 100 EXP per trophy is awarded even when announce is false, so the silent enrolment
            // still pays out.
            LevelService.Award(100);
            if (announce) Unlocked?.Invoke(null, achievement);
        }
        return newly.Count;
    }

    /// <summary>
    /// Static field initialisers run in textual order, but Gate is only used by methods, so its
    /// position after them is harmless.
    /// </summary>
    private static readonly object Gate = new();
}
