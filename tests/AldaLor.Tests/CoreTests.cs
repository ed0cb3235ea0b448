using System.IO;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;

namespace AldaLor.Tests;

[Collection("settings")]
public class CoreTests : TestHost
{
    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        SettingsService.Load();
        SettingsService.Current.ShowRiskyTweaks = true;
        SettingsService.Current.Language = Language.PortugueseBrazil;
        SettingsService.Current.History.Add(new ChangeRecord { Kind = "test", TitleEn = "t" });
        SettingsService.Save();

        SettingsService.Load();
        Assert.True(SettingsService.Current.ShowRiskyTweaks);
        Assert.Equal(Language.PortugueseBrazil, SettingsService.Current.Language);
        Assert.Contains(SettingsService.Current.History, r => r.Kind == "test");
        Assert.StartsWith(Path.Combine(TestHost.Home, "data"), AppPaths.SettingsFile);
    }

    [Fact]
    public void BrokenSettingsFileGivesTheDefaults()
    {
        AppPaths.EnsureCreated();
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");
        SettingsService.Load();
        Assert.True(SettingsService.Current.Assistant);
        Assert.Empty(SettingsService.Current.History);
    }

    [Fact]
    public void LoggerWritesTheLogFile()
    {
        Logger.Error("core test failure", new InvalidOperationException("boom"));
        var log = File.ReadAllText(AppPaths.LogFile);
        Assert.Contains("[ERROR] core test failure: System.InvalidOperationException: boom", log);
    }
}

public class NativeTests : TestHost
{
    [Fact]
    public void MemoryStatusComesThroughTheStandInLibrary()
    {
        var status = Native.GetMemoryStatus();
        Assert.NotNull(status);
        var memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
        Assert.Equal(ulong.Parse(memTotal.Split(' ').Last(s => s.Length > 0 && char.IsDigit(s[0]))) * 1024, status.Value.TotalPhys);
        Assert.InRange(status.Value.MemoryLoad, 1u, 100u);
    }
}
