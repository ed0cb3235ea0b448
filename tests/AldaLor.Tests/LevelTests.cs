/*
 * Tests the level, achievement, assistant, access-password and settings-page behaviour against one
 * shared settings file. FreshStart clears the XP, history, themes and medals, saves them, and then
 * runs the service initialization that the tests rely on. Each test then raises XP or notes an
 * activity, listens to the service events it expects, and checks the counts, unlocks and saved
 * values afterwards. Private members such as AssistantService.Candidates are reached by
 * reflection.
 */
using System.Reflection;
using AldaLor.Services;
using AldaLor.UI;
using AldaLor.UI.Controls;
using AldaLor.UI.Pages;

namespace AldaLor.Tests;

[Collection("settings")]
public class LevelTests : TestHost
{
    /// <summary>A fresh settings file, as on a first start, with the start-up steps Main runs.</summary>
    private static void FreshStart()
    {
        // Loads settings, clears the progress fields and saves them before the license, level and
        // theme services load, so those services start from zero.
        SettingsService.Load();
        SettingsService.Current.History.Clear();
        SettingsService.Current.Xp = 0;
        SettingsService.Current.ThemeXp.Clear();
        SettingsService.Current.ThemeId = null;
        SettingsService.Current.Achievements = new();
        SettingsService.Current.HealthHistory.Clear();
        SettingsService.Save();
        LicenseService.Load();
        LevelService.Initialize();
        ThemeStore.Load();
    }

    [Fact]
    public void XpRaisesTheLevelAndOpensItsTheme()
    {
        FreshStart();
        var neon = ThemeCatalog.ById("neon");
        var jumps = new List<(int From, int To)>();
        EventHandler<(int From, int To)> onUp = (_, jump) => jumps.Add(jump);
        LevelService.LevelUp += onUp;
        try
        {
            // At level 1 the neon theme is still locked, so Apply refuses it.
            Assert.False(ThemeStore.Apply(neon));
            // 700 XP moves the level from 1 to 5 in one step, so LevelUp fires once with (1, 5)
            // rather than once per level.
            LevelService.Award(700);
        }
        finally { LevelService.LevelUp -= onUp; }

        Assert.Equal(5, LevelService.Level);
        Assert.Equal((1, 5), Assert.Single(jumps));
        Assert.Equal("Trainer", LevelService.Title.En);
        Assert.Contains(LevelService.Rewards, r => r.Level == 5 && r.Pack == neon);
        Assert.True(ThemeStore.Apply(neon));
        Assert.Equal("neon", SettingsService.Current.ThemeId);
        // Reloading and reinitializing from disk still gives level 5, so the awarded XP was saved.
        SettingsService.Load();
        LevelService.Initialize();
        Assert.Equal(5, LevelService.Level);
    }

    [Fact]
    public void AnAchievementIsUnlockedFromItsStats()
    {
        FreshStart();
        var announced = new List<string>();
        EventHandler<Achievement> onUnlocked = (_, a) => announced.Add(a.Id);
        AchievementService.Unlocked += onUnlocked;
        // Three speed tests unlock the medal once. The handler is removed in finally so later
        // tests don't add to this list.
        try { for (var i = 0; i < 3; i++) AchievementService.NoteSpeedTest(); }
        finally { AchievementService.Unlocked -= onUnlocked; }

        Assert.Equal(["into-the-light"], announced);
        Assert.True(AchievementService.IsUnlocked("into-the-light"));
        Assert.False(AchievementService.IsUnlocked("completionist"));
        // 3 × 20 for the tests and 100 for the medal.
        Assert.True(SettingsService.Current.Xp >= 160);
    }

    [Fact]
    public void AMedalExplainedSaysHowToEarnItWithNoButtonThatLeadsNowhere()
    {
        FreshStart();
        var said = new List<AssistantLine>();
        EventHandler<AssistantLine> listen = (_, line) => said.Add(line);
        AssistantService.Said += listen;
        try { AssistantService.ExplainAchievement(Achievements.All.Single(a => a.Id == "policymaker")); }
        finally { AssistantService.Said -= listen; }

        var line = Assert.Single(said, l => l.Message.En.StartsWith("Go to Tweaks"));
        // Either the line has no button, or its page name matches a real type in AldaLor.UI.Pages.
        Assert.True(line.ActionPage is null || typeof(HomePage).Assembly.GetType("AldaLor.UI.Pages." + line.ActionPage) is not null);
    }

    [Fact]
    public void HerTipsOnTheWindowsThemeAndOnPokingHerStopOnceTheirMedalsAreWon()
    {
        FreshStart();
        var candidates = typeof(AssistantService).GetMethod("Candidates", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Calls the private static Candidates method each time, so the ids reflect the current
        // achievement state.
        IEnumerable<string> Tips() => ((IEnumerable<(string Id, AssistantLine Line, bool Urgent)>)candidates.Invoke(null, null)!).Select(tip => tip.Id);
        Assert.Contains("theme", Tips());
        Assert.Contains("secret", Tips());

        // Winning these two medals should drop the matching tips from the candidates.
        AchievementService.NoteWindowsTheme();
        AchievementService.NotePoke();

        Assert.DoesNotContain("theme", Tips());
        Assert.DoesNotContain("secret", Tips());
    }

    [Fact]
    public void AWrongAccessPasswordIsRefusedAndTheThirdLocksOut()
    {
        SettingsService.Load();
        SettingsService.Current.AccessFailures = 0;
        SettingsService.Current.AccessLockedUntilUtc = null;

        Assert.Equal(UnlockResult.Wrong, AccessGate.TryUnlock("guess one", remember: false));
        Assert.Equal(UnlockResult.Wrong, AccessGate.TryUnlock("guess two", remember: false));
        // The third wrong password already returns LockedOut. The fourth, made during the lock, is
        // refused without being counted, so the count stays at 3.
        Assert.Equal(UnlockResult.LockedOut, AccessGate.TryUnlock("guess three", remember: false));
        Assert.Equal(UnlockResult.LockedOut, AccessGate.TryUnlock("guess four", remember: false));
        Assert.False(AccessGate.IsUnlocked);
        Assert.Equal(3, SettingsService.Current.AccessFailures);
    }

    [Fact]
    public void ASettingChangedOnTheSettingsPageIsSavedAndReadBack()
    {
        SettingsService.Load();
        SettingsService.Current.ShowRiskyTweaks = false;
        using var thread = new ThisThread();
        using var page = new SettingsPage();
        // Finds the card whose label shows the localized "settings.risky" text, looking through
        // every nested control.
        var row = All(page).OfType<CardPanel>().First(r => r.Controls.OfType<Label>().Any(l => l.Text == Localization.T("settings.risky")));
        row.Controls.OfType<ToggleSwitch>().Single().Checked = true;

        // Reloading from disk proves that flipping the toggle saved the setting straight away.
        SettingsService.Load();
        Assert.True(SettingsService.Current.ShowRiskyTweaks);
    }

    /// <summary>
    /// Depth-first list of every descendant, with each control followed by its own children. The
    /// root itself is left out.
    /// </summary>
    private static IEnumerable<Control> All(Control control)
        => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}
