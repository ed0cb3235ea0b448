/*
 * Runs tweaks, context-menu entries, startup entries, the Windows theme and restore points against
 * the registry and Windows commands that TestHost provides. It checks both the values written and
 * the records HistoryService keeps. xUnit builds a new instance for each test, so the constructor
 * reloads settings and empties History before every one, and calls such as Single on the history
 * snapshot see only that test's records. Several tests first write a known registry value, then
 * assert that revert or undo brings exactly that value back.
 */
using System.IO;
using Microsoft.Win32;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;

namespace AldaLor.Tests;

[Collection("settings")]
public class TweakTests : TestHost
{
    /// <summary>
    /// This is a full path with the hive, for RegistryHelper. RunKey below is relative, for
    /// Registry.CurrentUser.
    /// </summary>
    private const string Desktop = @"HKEY_CURRENT_USER\Control Panel\Desktop";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Single throws if the catalog has no tweak with that id, or more than one, which fails the
    /// test at once.
    /// </summary>
    private static TweakDefinition Tweak(string id) => TweakCatalog.All.Single(t => t.Id == id);

    public TweakTests()
    {
        SettingsService.Load();
        SettingsService.Current.History.Clear();
    }

    [Fact]
    public void TweakAppliedWritesItsValuesAndRevertPutsThemBack()
    {
        var tweak = Tweak("perf.menu-delay");
        // A string value of 400 makes the tweak start off, which GetState must report.
        RegistryHelper.SetValue(Desktop, "MenuShowDelay", "400", RegistryValueKind.String);
        Assert.False(TweakEngine.GetState(tweak));

        var result = TweakEngine.ApplyChanges(new Dictionary<string, bool> { [tweak.Id] = true });
        // One tweak was changed, and this tweak also reports that Explorer must be restarted.
        Assert.Equal(1, result.Applied);
        Assert.True(result.ExplorerRestartRequired);
        Assert.Equal("0", RegistryHelper.GetValue(Desktop, "MenuShowDelay"));
        Assert.True(TweakEngine.GetState(tweak));
        Assert.Contains(tweak.Id, SettingsService.Current.AppliedTweakIds);

        // Passing false reverts the tweak. The earlier 400 comes back, not some fixed default.
        TweakEngine.ApplyChanges(new Dictionary<string, bool> { [tweak.Id] = false });
        Assert.Equal("400", RegistryHelper.GetValue(Desktop, "MenuShowDelay"));
        Assert.False(TweakEngine.GetState(tweak));
        Assert.DoesNotContain(tweak.Id, SettingsService.Current.AppliedTweakIds);
    }

    [Fact]
    public void TweakWithoutOffValueIsDeletedOnRevert()
    {
        var tweak = Tweak("perf.startup-delay");
        TweakEngine.Apply(tweak);
        Assert.True(TweakEngine.GetState(tweak));
        TweakEngine.Revert(tweak);
        // After Revert, the first op's value reads null, so it is deleted and not set.
        Assert.Null(RegistryHelper.GetValue(tweak.RegistryOps[0].Path, tweak.RegistryOps[0].Name));
    }

    [Fact]
    public void BootTweakGoesThroughBcdedit()
    {
        var tweak = Tweak("system.legacy-boot-menu");
        Assert.False(TweakEngine.GetState(tweak));
        TweakEngine.Apply(tweak);
        Assert.True(TweakEngine.GetState(tweak));
        TweakEngine.Revert(tweak);
        // The state goes from off to on and back to off, so the run leaves the boot setting as it
        // found it.
        Assert.False(TweakEngine.GetState(tweak));
    }

    [Fact]
    public void TweakForNewerWindowsIsLeftOut()
    {
        var tweak = Tweak("ui.taskbar-left");
        // 19045 is below 22000 and 22631 is above it. Whether the tweak shows in Interface
        // therefore depends on the build of the machine running the test.
        Assert.False(tweak.SupportsCurrentWindows(19045));
        Assert.True(tweak.SupportsCurrentWindows(22631));
        Assert.Equal(SystemInfo.WindowsBuild >= 22000, TweakCatalog.ForCategory(TweakCategory.Interface).Contains(tweak));
    }

    [Fact]
    public void TweakChangeLandsInHistoryAndUndoPutsTheValueBack()
    {
        var tweak = Tweak("perf.menu-delay");
        RegistryHelper.SetValue(Desktop, "MenuShowDelay", "400", RegistryValueKind.String);
        TweakEngine.ApplyChanges(new Dictionary<string, bool> { [tweak.Id] = true });

        // Single also proves that ApplyChanges wrote exactly one record, since History was emptied
        // in the constructor.
        var record = HistoryService.Snapshot().Single();
        Assert.Equal("tweak", record.Kind);
        // previous holds the state before the change, as on or off.
        Assert.Equal("off", record.Undo["previous"]);
        Assert.True(HistoryService.CanUndo(record));

        Assert.True(HistoryService.Undo(record));
        Assert.Equal("400", RegistryHelper.GetValue(Desktop, "MenuShowDelay"));
        Assert.True(record.Undone);
        // The undo's own change is not written down as a new change.
        Assert.Single(HistoryService.Snapshot());

        // Undoing it again is refused and changes nothing.
        Assert.False(HistoryService.CanUndo(record));
        // A record already marked Undone is refused, just as CanUndo said.
        Assert.False(HistoryService.Undo(record));
    }

    [Fact]
    public void ContextMenuEntryTurnedOffAndOnAgain()
    {
        var entry = ContextMenuCatalog.All.Single(e => e.Id == "cmd-here");
        // Install writes the verb under the user's Directory\Background\shell key as
        // AldaLor.cmd-here, with a command that runs cmd.exe.
        entry.Install();
        Assert.True(entry.IsInstalled);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\Background\shell\AldaLor.cmd-here\command"))
            Assert.Contains("cmd.exe", (string)key!.GetValue(""));

        entry.Uninstall();
        Assert.False(entry.IsInstalled);

        // Undoing the removal puts it back into the menu.
        var removal = HistoryService.Snapshot().Last();
        // The removal is the newest record. Its previous state is on, so undoing it installs the
        // entry again.
        Assert.Equal("on", removal.Undo["previous"]);
        Assert.True(HistoryService.Undo(removal));
        Assert.True(entry.IsInstalled);
        // The entry is uninstalled again, so it does not stay in this run's registry for later
        // tests.
        entry.Uninstall();
    }

    [Fact]
    public void StartupEntriesFromRegistryAndFolderAreDisabledAndEnabled()
    {
        // A Run value and a .cmd file in the Startup folder under ApplicationData give one entry
        // from each source.
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            run.SetValue("AldaLorTestApp", "/usr/bin/env --version");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "AldaLorTestFolder.cmd"), "echo hi");
        try
        {
            // Each check calls List afresh and matches by Name or Id, so it reads the state after
            // SetEnabled.
            var fromRegistry = StartupService.List().Single(e => e.Name == "AldaLorTestApp");
            var fromFolder = StartupService.List().Single(e => e.Name == "AldaLorTestFolder.cmd");
            Assert.Equal(StartupSource.UserRegistry, fromRegistry.Source);
            Assert.Equal(StartupSource.UserFolder, fromFolder.Source);
            // A folder entry's display name drops the file extension.
            Assert.Equal("AldaLorTestFolder", fromFolder.DisplayName);
            Assert.True(fromRegistry.Enabled && fromFolder.Enabled);

            foreach (var entry in new[] { fromRegistry, fromFolder })
            {
                Assert.True(StartupService.SetEnabled(entry, false));
                Assert.False(StartupService.List().Single(e => e.Id == entry.Id).Enabled);
                // The autorun entry itself stays: only its StartupApproved flag changed.
                Assert.True(StartupService.SetEnabled(entry, true));
                Assert.True(StartupService.List().Single(e => e.Id == entry.Id).Enabled);
            }

            // Undoing the last change (enabled again) switches it off once more.
            var last = HistoryService.Snapshot().Last();
            // The last record is the folder entry being enabled again. Undoing it disables that
            // entry.
            Assert.Equal("startup", last.Kind);
            Assert.True(HistoryService.Undo(last));
            Assert.False(StartupService.List().Single(e => e.Id == fromFolder.Id).Enabled);
        }
        finally
        {
            // DeleteValue with false ignores a value that is already gone, so this cleanup runs
            // even if the test failed early.
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            run.DeleteValue("AldaLorTestApp", false);
            using var approved = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder");
            approved.DeleteValue("AldaLorTestFolder.cmd", false);
        }
    }

    [Fact]
    public void WindowsThemeAppliedAndUndoneFromHistory()
    {
        const string personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        // The app value is set to light and the system value is removed, so undo must restore both
        // a value and an absence.
        RegistryHelper.SetValue(personalize, "AppsUseLightTheme", 1, RegistryValueKind.DWord);
        RegistryHelper.DeleteValue(personalize, "SystemUsesLightTheme");
        var state = Environment.GetEnvironmentVariable("ALDALOR_STATE")!;
        Directory.CreateDirectory(state);
        // Apply must replace this wallpaper path, and undo must bring it back.
        File.WriteAllText(Path.Combine(state, "wallpaper"), "/home/me/beach.jpg");

        // The size passed in becomes the size of the wallpaper image Apply writes: 800 by 600.
        Assert.True(WindowsThemeService.Apply(new Size(800, 600)));
        Assert.Equal(0, RegistryHelper.GetValue(personalize, "AppsUseLightTheme"));
        var wallpaper = File.ReadAllText(Path.Combine(state, "wallpaper"));
        using (var picture = Image.FromFile(wallpaper))
            Assert.Equal(new Size(800, 600), picture.Size);

        var record = HistoryService.Snapshot().Single(r => r.Kind == "theme");
        Assert.True(HistoryService.Undo(record));
        Assert.Equal(1, RegistryHelper.GetValue(personalize, "AppsUseLightTheme"));
        // The value that was absent before Apply is deleted again, not written as 0 or 1.
        Assert.Null(RegistryHelper.GetValue(personalize, "SystemUsesLightTheme"));
        Assert.Equal("/home/me/beach.jpg", File.ReadAllText(Path.Combine(state, "wallpaper")));
    }

    [Fact]
    public void RestorePointIsMade()
    {
        // The description must appear in the restore-points file in the state folder.
        Assert.True(RestorePointHelper.Create("AldaLor — before applying tweaks"));
        var points = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("ALDALOR_STATE")!, "restore-points"));
        Assert.Contains("AldaLor — before applying tweaks", points);
    }
}
