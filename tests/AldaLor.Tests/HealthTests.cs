using System.IO;
using System.Text.Json;
using AldaLor.Models;
using AldaLor.Services;

namespace AldaLor.Tests;

[Collection("settings")]
public class HealthTests : TestHost
{
    private static void State(string file, object value)
    {
        var dir = Environment.GetEnvironmentVariable("ALDALOR_STATE")!;
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), JsonSerializer.Serialize(value));
    }

    private static string Ago(double hours) => DateTime.Now.AddHours(-hours).ToString("s");

    [Fact]
    public void BottleneckIsThePartFurthestShort()
    {
        var game = GameCheckService.Games.First(g => g.Name == "Fortnite");
        var pc = new PcScore("Core i5", 70, "GTX 1050", 30, 16, true, true);
        var verdict = GameCheckService.Judge(game, pc);
        Assert.Equal(TierReached.Minimum, verdict.Tier);
        Assert.Equal(Bottleneck.Gpu, verdict.Limit);
        Assert.Equal(Bottleneck.None, GameCheckService.Judge(game, pc with { Cpu = 200, Gpu = 300 }).Limit);
        Assert.Equal(Bottleneck.Ram, GameCheckService.Judge(game, pc with { Gpu = 60, RamGb = 7.2 }).Limit);
    }

    [Fact]
    public void MonitorSamplesTheMachine()
    {
        using var monitor = new SystemMonitor();
        Thread.Sleep(300);
        var sample = monitor.Sample();
        Assert.InRange(sample.CpuPercent!.Value, 0, 100);
        Assert.Equal(Environment.ProcessorCount, sample.Cores.Count);
        Assert.True(sample.Processes > 1);
        Assert.True(sample.RamTotal > 0 && sample.RamUsed <= sample.RamTotal);
        Assert.InRange(sample.RamPercent, 0.1, 100);
        Assert.Null(sample.GpuPercent);
        Assert.False(monitor.HasGpu);
    }

    [Fact]
    public async Task HardwareListHasItsSections()
    {
        var sections = await HardwareInfo.LoadAsync();
        var cpu = sections.Single(s => s.Title == "Processor");
        Assert.Contains(cpu.Entries, e => e.Label == "Cores / threads" && e.Value.EndsWith($"/ {Environment.ProcessorCount}"));
        Assert.Contains(sections, s => s.Title == "Operating system");
        Assert.Contains(sections.Single(s => s.Title == "Memory").Entries, e => e.Label == "Installed" && e.Value.EndsWith("GB"));
    }
}
