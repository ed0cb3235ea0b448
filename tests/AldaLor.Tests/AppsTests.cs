/*
 * Exercises the app installer, the installed-app check with its icons, and the removal of built-in
 * Windows apps, using JSON files that each test writes under the test home for the services to
 * read: winget.json with a "source" map of offered packages and an "installed" map of versions,
 * and appx.json with a list of packages. Each test writes its file before it calls a service, so
 * the order of steps inside a test matters. These tests share the "settings" collection with the
 * other test classes that use the same home. A second collection hides winget from PATH and turns
 * off parallel runs, because PATH is shared by the whole process.
 */
using System.IO;
using AldaLor.Services;
using Microsoft.Win32;

namespace AldaLor.Tests;

[Collection("settings")]
public class AppsTests : TestHost
{
    /// <summary>
    /// Each app gets its own uninstall entry under this key. The install test deletes its app's
    /// entry before and after it runs, so a leftover entry from another run can't make the app look
    /// installed already.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// The folder the JSON files go in; tests create it on demand.
    /// </summary>
    private static string State => Path.Combine(Home, "state");

    /// <summary>
    /// First throws if no catalogue entry has this exact name, so renaming an app in the catalogue
    /// makes these tests fail here.
    /// </summary>
    private static AppEntry App(string name) => AppCatalog.All.First(a => a.Name == name);

    private static void Source(string json)
    {
        // The folder may not exist yet on a fresh home, and WriteAllText does not create it.
        Directory.CreateDirectory(State);
        // Each call overwrites the whole file, so whatever source the last call wrote is the one
        // in force.
        File.WriteAllText(Path.Combine(State, "winget.json"), json);
    }

    [Fact]
    public void CatalogueAppInstalledThroughWingetIsThenSeenAsInstalled()
    {
        var discord = App("Discord");
        // With throwOnMissingSubKey off, deleting an entry that is not there does nothing.
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\" + discord.WingetId, throwOnMissingSubKey: false);
        Source("{\"source\":{\"Discord.Discord\":{\"Name\":\"Discord\",\"Version\":\"1.0.9175\"}}}");
        // The installed check is refreshed before each IsInstalled call, both before and after the
        // install.
        AppIconService.Refresh();
        Assert.False(AppIconService.IsInstalled(discord));

        Assert.True(AppInstallerService.WingetAvailable);
        // With update false this is a fresh install, and the package id is offered in the source
        // written just above.
        Assert.Equal(InstallOutcome.Installed, AppInstallerService.InstallOrUpdate(discord, update: false));
        AppIconService.Refresh();
        Assert.True(AppIconService.IsInstalled(discord));
        // The icon is asked for at 44 pixels, and using disposes the bitmap at the end of the
        // test.
        using var icon = AppIconService.Get(discord, 44);
        Assert.Equal(44, icon.Width);
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\" + discord.WingetId, throwOnMissingSubKey: false);
    }

    [Fact]
    public void AnInstallThatFailsIsReportedAsFailed()
    {
        // A package id that the source does not have, and a bundled installer missing from the build.
        Source("{\"source\":{}}");
        // The source map is empty, so the install is expected to report Failed.
        Assert.Equal(InstallOutcome.Failed, AppInstallerService.InstallOrUpdate(App("Brave"), update: false));
        Assert.False(AppInstallerService.InstallBundled(App("Ascend Companion")));
    }

    [Fact]
    public void UpdatingAnAppThatIsAlreadyCurrentSaysItIsUpToDate()
    {
        // The source and the installed map hold the same version, 1.0.9175, so asking for an
        // update is expected to give UpToDate.
        Source("{\"source\":{\"Discord.Discord\":{\"Name\":\"Discord\",\"Version\":\"1.0.9175\"}},\"installed\":{\"Discord.Discord\":\"1.0.9175\"}}");
        Assert.Equal(InstallOutcome.UpToDate, AppInstallerService.InstallOrUpdate(App("Discord"), update: true));
    }

    [Fact]
    public void WindowsAppIsListedThenRemoved()
    {
        string folder = Path.Combine(State, "BingNews");
        Directory.CreateDirectory(folder);
        // The 4096 bytes written here are the size that SizeOf is expected to report for the
        // package's install folder.
        File.WriteAllBytes(Path.Combine(folder, "app.bin"), new byte[4096]);
        // Only the news app passes the filter: the framework, the non-removable app and the unknown one don't.
        File.WriteAllText(Path.Combine(State, "appx.json"), $$"""
            [{"Name":"Microsoft.BingNews","PackageFullName":"Microsoft.BingNews_4.1.2_x64__8wekyb3d8bbwe","InstallLocation":"{{folder}}","IsFramework":false,"NonRemovable":false,"SignatureKind":"Store"},
             {"Name":"Microsoft.VCLibs.140.00","PackageFullName":"Microsoft.VCLibs.140.00_14_x64__8wekyb3d8bbwe","InstallLocation":"","IsFramework":true,"NonRemovable":false,"SignatureKind":"Store"},
             {"Name":"Microsoft.XboxGamingOverlay","PackageFullName":"Microsoft.XboxGamingOverlay_7_x64__8wekyb3d8bbwe","InstallLocation":"","IsFramework":false,"NonRemovable":true,"SignatureKind":"Store"},
             {"Name":"Contoso.Unknown","PackageFullName":"Contoso.Unknown_1_x64__abc","InstallLocation":"","IsFramework":false,"NonRemovable":false,"SignatureKind":"Store"}]
            """);

        // Assert.Single fails unless the list holds exactly one entry.
        var app = Assert.Single(WindowsAppsService.Installed());
        Assert.Equal("Microsoft.BingNews", app.PackageName);
        Assert.Equal(4096, WindowsAppsService.SizeOf(app));

        Assert.True(WindowsAppsService.Remove(app, 4096));
        Assert.Empty(WindowsAppsService.Installed());
        // The removal is expected to leave a history record of kind "winapp".
        Assert.Contains(HistoryService.Snapshot(), r => r.Kind == "winapp");
    }

    [Fact]
    public void APackageOutsideTheCatalogueIsNeverRemoved()
    {
        // A package name that no catalogue entry has; the last argument is passed as null! and is
        // never used before Remove refuses the package.
        var stranger = new WindowsApp("Microsoft.WindowsStore", "Microsoft.WindowsStore_1_x64", "Store", new Text("", ""), "", null!);
        Assert.False(WindowsAppsService.Remove(stranger, 0));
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
        // PATH is saved so that the finally block can restore it even when an assert throws.
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            Assert.False(AppInstallerService.WingetAvailable);
            // With no winget on PATH, installing even the first catalogue app is expected to fail.
            Assert.Equal(InstallOutcome.Failed, AppInstallerService.InstallOrUpdate(AppCatalog.All[0], update: false));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
