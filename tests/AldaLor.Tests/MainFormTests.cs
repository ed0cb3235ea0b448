using System.Diagnostics;
using System.IO;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;
using AldaLor.UI;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;
using AldaLor.UI.Pages;
using Microsoft.Win32;

namespace AldaLor.Tests;

/// <summary>Behind the licence: the start-up steps Program.Main runs, then the main window.</summary>
[Collection("settings")]
public class MainFormTests : TestHost
{
    private static readonly Lazy<bool> Started = new(() =>
    {
        AppPaths.EnsureCreated();
        SettingsService.Load();
        Localization.Initialize(SettingsService.Current.Language);
        LicenseService.Load();
        LevelService.Initialize();
        ThemeStore.Load();
        Theme.LoadAccent();
        AchievementService.Initialize();
        AssistantService.Initialize();
        return true;
    });

    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    [Fact]
    public void TheMenuReachesEveryScreenAndTheBubbleOpensItsPage()
    {
        Assert.True(Started.Value);
        using var thread = new ThisThread();
        using var form = new MainForm();
        form.Show();
        Application.DoEvents();

        var shown = new HashSet<string>();
        for (var s = 0; s < form.Sections.Count; s++)
        {
            form.ShowSection(s);
            var section = form.Sections[s];
            Assert.Same(section, form.CurrentSection);
            for (var t = 0; t < section.TabCount; t++)
            {
                section.SelectTab(t);
                Application.DoEvents();
                shown.Add(section.PageNameAt(t));
            }
            Assert.All(section.Slots, slot => Assert.True(slot.IsCreated));
        }
        string[] all = [nameof(HomePage), nameof(AnalyzePage), nameof(TweaksPage), nameof(PowerPage), nameof(ContextMenuPage),
            nameof(GameModePage), nameof(GamesPage), nameof(CleanerPage), nameof(DiskMapPage), nameof(ShredderPage),
            nameof(AppsPage), nameof(StartupPage), nameof(DriversPage), nameof(DnsPage), nameof(SpeedTestPage),
            nameof(MonitorPage), nameof(HardwarePage), nameof(StorePage), nameof(AchievementsPage), nameof(HistoryPage),
            nameof(SettingsPage), nameof(AboutPage)];
        Assert.Equal(all.OrderBy(n => n), shown.OrderBy(n => n));

        // The assistant points at a page; its button takes the window there. Lines said while
        // going through the menu (medals unlocked) are dismissed first.
        form.ShowSection(0);
        SettingsService.Current.Animations = false;
        var bubble = Descendants(form).OfType<SpeechBubble>().Single();
        for (var i = 0; i < 5 && bubble.Visible; i++) bubble.Dismiss();
        AssistantService.Say(new AssistantLine(new("Look at this", "Olha isso"), AssistantMood.Normal,
            new("Open History", "Abrir Histórico"), nameof(HistoryPage)));
        Application.DoEvents();
        Descendants(bubble).OfType<SoftButton>().Single().PerformClick();
        Assert.Equal(nameof(HistoryPage), form.CurrentSection!.HelpKey);

        // The mascot in the corner, clicked on a page, tells about that page.
        AssistantLine? said = null;
        EventHandler<AssistantLine> listen = (_, line) => said = line;
        AssistantService.Said += listen;
        var mascot = Descendants(form).OfType<MascotPanel>().Single();
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(mascot, [EventArgs.Empty]);
        AssistantService.Said -= listen;
        Assert.StartsWith("Everything the app changed on this PC", said!.Message.En);

        // A page name the menu doesn't hold leaves the window where it is.
        form.Navigate("NoSuchPage");
        Assert.Equal(nameof(HistoryPage), form.CurrentSection!.HelpKey);
        SettingsService.Current.Animations = true;

        // The tour comes over the section on show: a tile per section but History and Settings,
        // holding the old menu's screens but History, Settings and About, which its note names.
        WhatsNew.Show();
        var tour = Descendants(form).OfType<WhatsNewView>().Single();
        Assert.True(tour.Parent!.Controls.GetChildIndex(tour) < tour.Parent.Controls.GetChildIndex(form.CurrentSection!));
        Assert.Equal(8, tour.Tiles.Count);
        Assert.Equal(18, tour.Tiles.Sum(tile => tile.Items.Count));

        // Switching the language makes the screens again in it, on the section that was on show.
        form.ShowSection(9);
        Localization.SetLanguage(Language.PortugueseBrazil);
        Application.DoEvents();
        Assert.Equal("Início", form.Sections[0].Title);
        Assert.Same(form.Sections[9], form.CurrentSection);
        Localization.SetLanguage(Language.English);
        Application.DoEvents();

        // A theme put on makes the screens again in its colours, the window's own included.
        var settings = form.CurrentSection;
        LevelService.Award(700);
        Assert.True(ThemeStore.Apply(ThemeCatalog.ById("neon")));
        Application.DoEvents();
        Assert.NotSame(settings, form.CurrentSection);
        Assert.Equal(Theme.Background, form.BackColor);
        Assert.All(Descendants(form).OfType<MascotPanel>(), mascot => Assert.Equal(Theme.Sidebar, mascot.BackColor));
        ThemeStore.Apply(ThemeCatalog.Default);
        Application.DoEvents();
    }

    [Fact]
    public void ALineSaidOverAFinishedOneIsNotPutAwayByTheOldLinesHide()
    {
        Assert.True(Started.Value);
        using var bubble = new SpeechBubble();
        // The first line is on screen whole, its hide pending; the next one gives way to it and types.
        SettingsService.Current.Animations = false;
        bubble.Show(new AssistantLine(new("First medal", "Primeira medalha"), AssistantMood.Normal));
        SettingsService.Current.Animations = true;
        try
        {
            bubble.Show(new AssistantLine(new(new string('x', 400), new string('x', 400)), AssistantMood.Normal));
            Animate(() => !Animator.IsRunning((bubble, "next")));
            Assert.True(Animator.IsRunning((bubble, "type")));
            Assert.False(Animator.IsRunning((bubble, "hide")));
        }
        finally { bubble.Dismiss(); }
    }

    [Fact]
    public void WithGameModeSetToTurnOnByItselfTheWindowWatchesForAGame()
    {
        Assert.True(Started.Value);
        // The user's own game: a copy of sleep under its name. Game mode is to change nothing else.
        var exe = Path.Combine(Home, "mygame");
        File.Copy("/bin/sleep", exe, overwrite: true);
        var settings = SettingsService.Current.GameMode = new GameModeSettings
            { Auto = true, MaxPower = false, CloseApps = false, PauseUpdates = false, PauseBackground = false, Games = ["mygame.exe"] };
        using var thread = new ThisThread();
        using var form = new MainForm();
        form.Show();
        using var game = Process.Start(exe, "300")!;
        try
        {
            for (var i = 0; i < 150 && !GameModeService.IsOn; i++) { Application.DoEvents(); Thread.Sleep(100); }
            Assert.True(GameModeService.Current?.ByAuto);
        }
        finally
        {
            game.Kill();
            settings.Auto = false;
            GameModeService.SyncWatcher();
            GameModeService.Deactivate();
        }
    }

    [Fact]
    public void HistoryFirstOpenedKeepsItsRowsWithinTheList()
    {
        Assert.True(Started.Value);
        for (var i = 0; i < 30; i++)
            HistoryService.Record("shred", new("Destroyed a file", "Destruiu um arquivo"), new("report.txt", "report.txt"));
        using var thread = new ThisThread();
        using var form = new MainForm();
        form.Show();
        form.Navigate(nameof(HistoryPage));
        Application.DoEvents();

        // Opened the first time, a long list keeps its rows beside its scrollbar: none runs across.
        var list = Descendants(form.CurrentSection!).OfType<RowList>().Single();
        Assert.True(list.VerticalScroll.Visible);
        Assert.False(list.HorizontalScroll.Visible);

        // With a row wider than the list, the wheel over the strip beside it scrolls down and keeps
        // the view where it was across.
        list.Controls.Add(new Panel { MinimumSize = new Size(list.Width * 2, 40) });
        Application.DoEvents();
        list.AutoScrollPosition = new Point(100, 0);
        var strip = list.Parent!.Controls.OfType<ScrollStrip>().Single();
        typeof(Control).GetMethod("OnMouseWheel", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(strip, [new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120)]);
        Assert.Equal(new Point(-100, -120), list.AutoScrollPosition);
        SettingsService.Current.History.Clear();
    }

    [Fact]
    public void HomeLooksAtThePcAndSwitchesAStartupAppOff()
    {
        Assert.True(Started.Value);
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        using (var key = Registry.CurrentUser.CreateSubKey(run)) key.SetValue("DiscordUpdater", "/opt/discord/Update.exe --processStart Discord.exe");

        // The look is kept for ten minutes; a fix's Refresh recounts the startup entries.
        var look = HomeAdvisor.Refresh(HomeAdvisor.LookAsync().GetAwaiter().GetResult());
        Assert.InRange(look.Health, 0, 100);
        Assert.NotNull(look.Troubles);
        Assert.True(look.JunkBytes >= 0);
        var entry = Assert.Single(look.CanWait, e => e.Name == "DiscordUpdater");
        Assert.Contains(entry, look.Startup);

        var outcome = HomeAdvisor.SwitchOffStartup([entry]);
        Assert.Equal(1, outcome.Count);
        Assert.True(outcome.CanUndo);
        Assert.DoesNotContain(StartupService.List(), e => e.Name == "DiscordUpdater" && e.Enabled);

        Assert.True(HomeAdvisor.Undo(outcome));
        Assert.Contains(StartupService.List(), e => e.Name == "DiscordUpdater" && e.Enabled);
        using (var key = Registry.CurrentUser.CreateSubKey(run)) key.DeleteValue("DiscordUpdater", false);
    }
}
