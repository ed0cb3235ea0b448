/*
 * Checks what the health, game, monitor, hardware and driver services report, from JSON written
 * into the directory named by ALDALOR_STATE before each call. Each test writes the state it needs
 * through State, runs a service such as HealthCheckService.RunQuietly or DriverUpdateService.Scan,
 * and asserts on the checks, scores and lists that come back. Some tests call the parsing and
 * scoring helpers directly with hand-built events and a fixed clock. The last test drives the
 * drivers page by reflection and polls until the page shows its popup.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using AldaLor.Models;
using AldaLor.Services;
using AldaLor.UI.Controls;
using AldaLor.UI.Pages;
using Microsoft.Win32;

namespace AldaLor.Tests;

/// <summary>
/// xUnit runs tests that share the "settings" collection one after another, so they don't touch the
/// shared settings and state files at the same time.
/// </summary>
[Collection("settings")]
public class HealthTests : TestHost
{
    /// <summary>
    /// Serializes value to JSON as the named file in the ALDALOR_STATE directory, creating the
    /// directory first and replacing any earlier file of that name.
    /// </summary>
    private static void State(string file, object value)
    {
        var dir = Environment.GetEnvironmentVariable("ALDALOR_STATE")!;
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// Local time in the sortable "s" format, with no zone. For example, Ago(2) at 14:00 gives
    /// 12:00 the same day.
    /// </summary>
    private static string Ago(double hours) => DateTime.Now.AddHours(-hours).ToString("s");

    [Fact]
    public void HealthReportScoresWhatWindowsReports()
    {
        // Loads settings before the run, because the report's score is also added to the settings'
        // health history.
        SettingsService.Load();
        State("health.json", new
        {
            events = new object[]
            {
                new { log = "System", provider = "disk", id = 7, level = 2, time = Ago(2), data = "" },
                new { log = "System", provider = "Microsoft-Windows-Kernel-Power", id = 41, level = 1, time = Ago(30), data = "" },
                new { log = "Application", provider = "Application Error", id = 1000, level = 2, time = Ago(1), data = "game.exe" },
            },
            smart = new[] { false, true },
            rebootPending = true,
            antivirus = new[] { "Defender" },
            firewall = new[] { true, true, true },
        });

        var report = HealthCheckService.RunQuietly();

        // Single throws if the id is missing or appears twice, so each asserted check must appear
        // exactly once.
        HealthStatus Of(string id) => report.Checks.Single(c => c.Id == id).Status;
        Assert.Equal(HealthStatus.Problem, Of("health.smart"));
        Assert.Equal(HealthStatus.Warning, Of("health.reboot"));
        Assert.Equal(HealthStatus.Warning, Of("health.storageErrors"));
        Assert.Equal(HealthStatus.Warning, Of("health.crashes"));
        Assert.Equal(HealthStatus.Good, Of("health.security"));
        Assert.Equal(HealthStatus.Good, Of("health.appErrors"));
        // 30 for the failing drive, half of 8 for the restart, half of 22 and of 20 for the errors.
        Assert.True(report.Score <= 100 - 30 - 4 - 11 - 10);
        Assert.Equal(report.Checks.Count(c => c.Status == HealthStatus.Problem), report.Problems);
        Assert.True(report.Warnings >= 3);
        // The failing drive's Problem comes first, so the checks are expected to be ordered with
        // problems ahead of warnings.
        Assert.Equal(HealthStatus.Problem, report.Checks[0].Status);
        // One run yields exactly one history entry, holding the same score and counts as the
        // report.
        var today = Assert.Single(report.History);
        Assert.Equal((report.Score, report.Problems, report.Warnings), (today.Score, today.Problems, today.Warnings));
    }

    [Fact]
    public void HealthCheckWithoutDiagnosticsLeavesThemUnknown()
    {
        SettingsService.Load();
        // A state the stand-in cannot read: PowerShell answers nothing, as when WMI is broken.
        var dir = Environment.GetEnvironmentVariable("ALDALOR_STATE")!;
        Directory.CreateDirectory(dir);
        // Text that is not valid JSON, so the probe's read fails.
        File.WriteAllText(Path.Combine(dir, "health.json"), "{ broken");

        var report = HealthCheckService.RunQuietly();

        // A failed probe gives a single Unknown check in place of the diagnostics, and no SMART
        // check is made up from nothing.
        var failed = Assert.Single(report.Checks, c => c.Id == "health.probeFailed");
        Assert.Equal(HealthStatus.Unknown, failed.Status);
        Assert.DoesNotContain(report.Checks, c => c.Id == "health.smart");
        // Removes the broken file so it does not outlast this test.
        File.Delete(Path.Combine(dir, "health.json"));
    }

    [Fact]
    public void StoppedServicesFixStartsThem()
    {
        SettingsService.Load();
        // An empty but valid health state, so the probe itself succeeds and only the services file
        // matters.
        State("health.json", new { });
        State("services.json", new Dictionary<string, object>
        {
            ["Spooler"] = new { state = "STOPPED", start = 2 },
            ["WSearch"] = new { state = "RUNNING", start = 2 },
            ["bthserv"] = new { state = "STOPPED", start = 3 },
        });

        var check = HealthCheckService.RunQuietly().Checks.Single(c => c.Id == "health.services");
        // Only Spooler is counted: WSearch is running, and bthserv is stopped but has start 3
        // rather than 2.
        Assert.Equal((HealthStatus.Warning, "1 stopped: Spooler."), (check.Status, check.Detail.En));
        // The Fix delegate is non-null for this warning, and running it changes the service state
        // that the next run reads.
        check.Fix!();

        Assert.Equal(HealthStatus.Good, HealthCheckService.RunQuietly().Checks.Single(c => c.Id == "health.services").Status);
    }

    [Fact]
    public void OneFailureLoggedTwiceCountsOnce()
    {
        var now = new DateTime(2026, 5, 1, 12, 0, 0);
        var events = HealthCheckService.ParseEvents(new[]
        {
            "Application Error|1000|2026-05-01T10:00:00|app.exe",
            ".NET Runtime|1026|2026-05-01T10:00:10|app.exe",
            ".NET Runtime|1026|2026-05-01T09:00:00|tool.exe",
            "not an event line",
        });
        // The malformed fourth line is dropped and the other three parse.
        Assert.Equal(3, events.Count);
        // The same program's two entries, ten seconds apart under different providers, count as
        // one failure, and tool.exe's entry counts as another, giving 2.
        Assert.Equal(2, HealthCheckService.ProgramFailures(events).Count);

        // Three shutdowns eight minutes apart are one; a fourth a day later is another.
        var shutdowns = HealthCheckService.UnexpectedShutdowns(new[]
        {
            new LoggedEvent("Microsoft-Windows-Kernel-Power", 41, now, ""),
            new LoggedEvent("EventLog", 6008, now.AddMinutes(8), ""),
            new LoggedEvent("BugCheck", 1001, now.AddMinutes(16), ""),
            new LoggedEvent("Microsoft-Windows-Kernel-Power", 41, now.AddDays(1), ""),
            new LoggedEvent("Other", 41, now.AddDays(2), ""),
        });
        // The fifth event has id 41 but its provider is not one the check counts. The result lists
        // the newest first, and each cluster keeps its earliest time.
        Assert.Equal(new[] { now.AddDays(1), now }, shutdowns);
    }

    [Fact]
    public void WindowsErrorsCountOnlyTodaysFaults()
    {
        var now = DateTime.Now;
        var events = Enumerable.Range(0, 6).Select(i => new LoggedEvent("Disk", 7, now.AddHours(-i), ""))
            .Append(new LoggedEvent("volmgr", 46, now, ""))
            .Append(new LoggedEvent("Disk", 7, now.AddDays(-3), ""))
            .ToList();
        // The volmgr 46 event is not counted. Six disk errors fall within 24 hours, and the one
        // three days old brings the week to 7.
        var check = HealthCheckService.WindowsErrorCheck(events, now);
        Assert.Equal(HealthStatus.Warning, check.Status);
        Assert.Contains("6 error(s) in 24 hours, 7 in the week", check.Detail.En);
        // Dropping the newest event leaves five in 24 hours, which stays Good, so six is where the
        // warning starts.
        Assert.Equal(HealthStatus.Good, HealthCheckService.WindowsErrorCheck(events.Skip(1).ToList(), now).Status);
    }

    [Fact]
    public void BottleneckIsThePartFurthestShort()
    {
        var game = GameCheckService.Games.First(g => g.Name == "Fortnite");
        var pc = new PcScore("Core i5", 70, "GTX 1050", 30, 16, true, true);
        // This machine reaches only the minimum tier, and the GPU is the part furthest below what
        // the game needs.
        var verdict = GameCheckService.Judge(game, pc);
        Assert.Equal(TierReached.Minimum, verdict.Tier);
        Assert.Equal(Bottleneck.Gpu, verdict.Limit);
        // With CPU and GPU far above every tier, no part limits the game.
        Assert.Equal(Bottleneck.None, GameCheckService.Judge(game, pc with { Cpu = 200, Gpu = 300 }).Limit);
        // Once the GPU is raised to 60, RAM at 7.2 GB becomes the part furthest short.
        Assert.Equal(Bottleneck.Ram, GameCheckService.Judge(game, pc with { Gpu = 60, RamGb = 7.2 }).Limit);
    }

    [Fact]
    public void MonitorSamplesTheMachine()
    {
        using var monitor = new SystemMonitor();
        // Leaves time between creating the monitor and taking the first sample.
        Thread.Sleep(300);
        var sample = monitor.Sample();
        Assert.InRange(sample.CpuPercent!.Value, 0, 100);
        Assert.Equal(Environment.ProcessorCount, sample.Cores.Count);
        Assert.True(sample.Processes > 1);
        Assert.True(sample.RamTotal > 0 && sample.RamUsed <= sample.RamTotal);
        Assert.InRange(sample.RamPercent, 0.1, 100);
        // The test machine is expected to have no GPU the monitor can read, so the GPU reading
        // stays null.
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

    [Fact]
    public void DriverScanListsWhatWindowsUpdateOffers()
    {
        State("windowsupdate.json", new
        {
            drivers = new object[]
            {
                new { id = "a1", title = "Realtek Audio", driverClass = "MEDIA", manufacturer = "Realtek", model = "HD Audio", sizeMb = 12.4 },
                new { id = "b2", title = "NVIDIA GeForce driver", driverClass = "Display", manufacturer = "NVIDIA", model = "GTX", sizeMb = 600 },
                new { id = "c3", title = "Intel(R) Management Engine Interface", driverClass = "Net", manufacturer = "Intel", model = "", sizeMb = 2 },
            },
        });

        var scan = DriverUpdateService.Scan();

        Assert.True(scan.Ok);
        // Two of the three offered drivers are excluded, and only the MEDIA one is listed.
        var only = Assert.Single(scan.Updates);
        Assert.Equal(("a1", "MEDIA", 12.4), (only.Id, only.DriverClass, only.SizeMb));
        Assert.Equal(2, scan.ExcludedCount);
        // When the scan has updates, the analyzer returns a recommendation with this id.
        Assert.Equal("rec.drivers", AnalyzerService.ScanDrivers()!.Id);
    }

    [Fact]
    public void DriverScanReportsWindowsUpdatesError()
    {
        State("windowsupdate.json", new { error = "Windows Update service is disabled" });
        var scan = DriverUpdateService.Scan();
        Assert.False(scan.Ok);
        Assert.Equal("Windows Update service is disabled", scan.Error);
        // A failed scan yields no recommendation at all, rather than an empty one.
        Assert.Null(AnalyzerService.ScanDrivers());
    }

    [Fact]
    public void DriverInstallMarksTheChosenInstalledAndWritesHistory()
    {
        SettingsService.Load();
        State("windowsupdate.json", new
        {
            drivers = new object[]
            {
                new { id = "a1", title = "Realtek Audio", driverClass = "MEDIA", needsReboot = true },
                new { id = "d4", title = "Logitech Mouse", driverClass = "Mouse", fails = true },
                new { id = "e5", title = "Xbox Controller", driverClass = "HIDClass" },
            },
        });

        // a1 installs and asks for a reboot, d4 is marked to fail, and e5 is not chosen.
        var result = DriverUpdateService.Install(new[] { "a1", "d4" });

        Assert.Equal((1, 1, true, (string?)null), (result.Installed, result.Failed, result.RebootRequired, result.Error));
        // After the install, a rescan lists only the failed driver and the one that was never
        // chosen.
        Assert.Equal(new[] { "d4", "e5" }, DriverUpdateService.Scan().Updates.Select(u => u.Id));
        Assert.Contains(SettingsService.Current.History, r => r.Kind == "driver" && r.TitleEn == "Installed 1 driver(s)");
    }

    [Fact]
    public void InstallAllOnTheRuntimesTabInstallsThemThroughWinget()
    {
        State("winget.json", new { source = new Dictionary<string, object> { ["Microsoft.DirectX"] = new { Name = "DirectX", Version = "9.29" } } });
        using var thread = new ThisThread();
        using var page = new DriversPage();
        T Field<T>(string name) => (T)typeof(DriversPage).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;
        var click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Clicks the second button in the mode bar, which opens the runtimes tab.
        click.Invoke(Field<FlowLayoutPanel>("_modeBar").Controls[1], [EventArgs.Empty]);

        var installAll = Field<SoftButton>("_installButton");
        Assert.True(installAll.Enabled);
        click.Invoke(installAll, [EventArgs.Empty]);
        // Once all have been tried, the page says how many went in.
        var told = typeof(PageBase).GetProperty("PopupOpen", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Polls up to 3000 times, 10 ms apart (about 30 s), until the page's popup is open.
        for (var i = 0; i < 3000 && !(bool)told.GetValue(page)!; i++) { Application.DoEvents(); Thread.Sleep(10); }

        var winget = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("ALDALOR_STATE")!, "winget.json"));
        Assert.Contains("Microsoft.DirectX", JsonDocument.Parse(winget).RootElement.GetProperty("installed").EnumerateObject().Select(p => p.Name));
        // Removes the uninstall entry so it doesn't outlast this test. A missing key is not an
        // error here.
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Microsoft.DirectX", throwOnMissingSubKey: false);
    }
}
