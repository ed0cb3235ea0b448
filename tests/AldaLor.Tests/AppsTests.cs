using System.IO;
using AldaLor.Services;
using Microsoft.Win32;

namespace AldaLor.Tests;

[Collection("settings")]
public class AppsTests : TestHost
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static string State => Path.Combine(Home, "state");

    private static AppEntry App(string name) => AppCatalog.All.First(a => a.Name == name);

    private static void Source(string json)
    {
        Directory.CreateDirectory(State);
        File.WriteAllText(Path.Combine(State, "winget.json"), json);
    }

    [Fact]
    public void CatalogueAppInstalledThroughWingetIsThenSeenAsInstalled()
    {
        var discord = App("Discord");
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\" + discord.WingetId, throwOnMissingSubKey: false);
        Source("{\"source\":{\"Discord.Discord\":{\"Name\":\"Discord\",\"Version\":\"1.0.9175\"}}}");
        AppIconService.Refresh();
        Assert.False(AppIconService.IsInstalled(discord));

        Assert.True(AppInstallerService.WingetAvailable);
        Assert.Equal(InstallOutcome.Installed, AppInstallerService.InstallOrUpdate(discord, update: false));
        AppIconService.Refresh();
        Assert.True(AppIconService.IsInstalled(discord));
        using var icon = AppIconService.Get(discord, 44);
        Assert.Equal(44, icon.Width);
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\" + discord.WingetId, throwOnMissingSubKey: false);
    }

    [Fact]
    public void AnInstallThatFailsIsReportedAsFailed()
    {
        // A package id that the source does not have, and a bundled installer missing from the build.
        Source("{\"source\":{}}");
        Assert.Equal(InstallOutcome.Failed, AppInstallerService.InstallOrUpdate(App("Brave"), update: false));
        Assert.False(AppInstallerService.InstallBundled(App("Ascend Companion")));
    }
}

/// <summary>Takes winget off PATH, so it runs alone: no other test starts a command meanwhile.</summary>
[CollectionDefinition("without winget", DisableParallelization = true)]
public class WithoutWingetCollection;

[Collection("without winget")]
public class WithoutWingetTests : TestHost
{
    [Fact]
    public void WithoutWingetNothingInstalls()
    {
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            Assert.False(AppInstallerService.WingetAvailable);
            Assert.Equal(InstallOutcome.Failed, AppInstallerService.InstallOrUpdate(AppCatalog.All[0], update: false));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
