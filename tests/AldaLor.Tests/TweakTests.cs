using System.IO;
using AldaLor.Core;
using AldaLor.Models;
using AldaLor.Services;

namespace AldaLor.Tests;

[Collection("settings")]
public class TweakTests : TestHost
{
    private static TweakDefinition Tweak(string id) => TweakCatalog.All.Single(t => t.Id == id);

    [Fact]
    public void BootTweakGoesThroughBcdedit()
    {
        var tweak = Tweak("system.legacy-boot-menu");
        Assert.False(tweak.StateProbe!());
        tweak.OnApply!();
        Assert.True(tweak.StateProbe!());
        tweak.OnRevert!();
        Assert.False(tweak.StateProbe!());
    }

    [Fact]
    public void TweakForNewerWindowsIsLeftOut()
    {
        var tweak = Tweak("ui.taskbar-left");
        Assert.False(tweak.SupportsCurrentWindows(19045));
        Assert.True(tweak.SupportsCurrentWindows(22631));
        Assert.Equal(SystemInfo.WindowsBuild >= 22000, TweakCatalog.ForCategory(TweakCategory.Interface).Contains(tweak));
    }

    [Fact]
    public void RestorePointIsMade()
    {
        Assert.True(RestorePointHelper.Create("AldaLor — before applying tweaks"));
        var points = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("ALDALOR_STATE")!, "restore-points"));
        Assert.Contains("AldaLor — before applying tweaks", points);
    }
}
