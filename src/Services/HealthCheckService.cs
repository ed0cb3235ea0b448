/*
 * Runs a machine check-up. Disk, memory and uptime are read directly from .NET and a native call,
 * and one PowerShell probe returns a single JSON object that feeds every other check. Each Add*
 * method appends a HealthCheck with a status, a weight and sometimes a fix action. Check then
 * subtracts weights from 100 to get the score, sorts the list, saves the day's score into settings
 * and publishes the result in Latest. The event helpers turn the probe's
 * "provider|id|time|program" lines into counts, and they take any event list and clock, so they
 * work apart from the probe.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using AldaLor.Core;
using AldaLor.Models;

namespace AldaLor.Services;

/// <summary>
/// "O PC está bem?" — a check-up an ordinary person can act on. It reads what Windows's own
/// diagnostics already record, names what is wrong, offers a fix where there is one, and
/// turns it all into one score.
/// </summary>
internal static class HealthCheckService
{
    /// <summary>One PowerShell pass that reads every diagnostic Windows already keeps.</summary>
    private const string ProbeScript =
        "$ErrorActionPreference = 'SilentlyContinue'\n" +
        "$ProgressPreference = 'SilentlyContinue'\n\n" +
        "$since = (Get-Date).AddDays(-7)\n" +
        "$day   = (Get-Date).AddHours(-24)\n\n" +
        "$sys = @(Get-WinEvent -FilterHashtable @{LogName='System';      Level=1,2; StartTime=$since} -MaxEvents 400)\n\n" +

        // Which programs, services and drivers wrote these — it is what tells a person where a fault is.
        "function TopNames($events) {\n" +
        "    @($events | Group-Object ProviderName | Sort-Object Count -Descending |\n" +
        "        Select-Object -First 3 | ForEach-Object { \"$($_.Name) ($($_.Count))\" })\n" +
        "}\n\n\n" +

        "# One line per event, \"who wrote it|number|when|program\": the app decides what each one is.\n" +
        "function Lines($events, [switch]$NoProgram) {\n" +
        "    @($events | ForEach-Object {\n" +
        "        $who = ''\n" +
        "        try {\n" +
        "            if ($NoProgram) { }\n" +
        "            elseif ($_.Id -eq 1000 -or $_.Id -eq 1002) { $who = [string]$_.Properties[0].Value }\n" +
        "            elseif ([string]$_.Properties[0].Value -match '([^\\s\\\\/:\"]+\\.exe)') { $who = $Matches[1] }   # the .exe named in the message (its words may be translated)\n" +
        "        } catch { }\n" +
        "        \"$($_.ProviderName)|$($_.Id)|$($_.TimeCreated.ToString('s'))|$($who -replace '[|\\r\\n]', ' ')\"\n" +
        "    })\n" +
        "}\n\n" +

        "# A program that stopped by itself: 1000 = it crashed, 1002 = it froze and was closed, 1023/1025/1026\n" +
        "# = a .NET program ended on an error. Asked for by number, so a service that fills the log with errors\n" +
        "# of its own (VSS, for one) neither counts as a program nor pushes these out of the list.\n" +
        "$appFail = @(Get-WinEvent -FilterHashtable @{LogName='Application'; Id=1000,1002,1023,1025,1026; Level=1,2; StartTime=$since} -MaxEvents 300)\n\n" +

        "# volmgr 45/46 are crash-dump driver messages, not disk faults — they would be a false alarm.\n" +
        "$storage = @($sys | Where-Object {\n" +
        "    $_.ProviderName -match 'disk|Ntfs|storahci|stornvme|storport' -and $_.ProviderName -ne 'volmgr'\n" +
        "})\n\n" +

        "# 41 = power lost mid-run, 6008 = unexpected shutdown, 1001 = bug check (blue screen). Other parts of\n" +
        "# Windows use the same numbers for other things, so the app also looks at who wrote each one.\n" +
        "$crash = @(Get-WinEvent -FilterHashtable @{LogName='System'; Id=41,6008,1001; Level=1,2; StartTime=$since} -MaxEvents 200)\n\n" +

        "$smartTotal = 0; $smartFailing = 0\n" +
        "try {\n" +
        "    $fp = @(Get-CimInstance -Namespace root\\wmi -ClassName MSStorageDriver_FailurePredictStatus -ErrorAction Stop)\n" +
        "    $smartTotal   = $fp.Count\n" +
        "    $smartFailing = @($fp | Where-Object { $_.PredictFailure }).Count\n" +
        "} catch { }\n\n" +

        "# Delayed-start services are stopped on purpose right after boot, so they are not a fault.\n" +
        "$stopped = @(Get-CimInstance Win32_Service -Filter \"StartMode='Auto' AND State='Stopped'\" |\n" +
        "    Where-Object { -not $_.DelayedAutoStart } |\n" +
        "    Select-Object -ExpandProperty Name)\n\n" +

        "$reboot = (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\RebootPending') -or\n" +
        "          (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired')\n\n" +

        "$av = @(Get-CimInstance -Namespace root\\SecurityCenter2 -ClassName AntiVirusProduct |\n" +
        "    Select-Object -ExpandProperty displayName)\n\n" +

        "$defender = ''\n" +
        "try { $defender = [string](Get-Service WinDefend -ErrorAction Stop).Status } catch { }\n\n" +

        "$fwProfiles = @(Get-NetFirewallProfile)\n" +
        "$fwOn = @($fwProfiles | Where-Object { $_.Enabled }).Count\n\n" +

        "$startup = @(Get-CimInstance Win32_StartupCommand).Count\n\n" +

        "$cpu = 0\n" +
        "try { $cpu = [int]((Get-CimInstance Win32_Processor).LoadPercentage | Measure-Object -Average).Average } catch { }\n\n" +

        "$temp = -1\n" +
        "try {\n" +
        "    $tz = @(Get-CimInstance -Namespace root\\wmi -ClassName MSAcpi_ThermalZoneTemperature -ErrorAction Stop)\n" +
        "    if ($tz.Count -gt 0) {\n" +
        "        $temp = [int]((($tz | Measure-Object CurrentTemperature -Maximum).Maximum / 10) - 273.15)\n" +
        "    }\n" +
        "} catch { }\n\n" +

        "$heaviest = ''\n" +
        "try {\n" +
        "    $p = Get-Process | Sort-Object WorkingSet64 -Descending | Select-Object -First 1\n" +
        "    if ($p) { $heaviest = \"$($p.ProcessName) ($([int]($p.WorkingSet64 / 1MB)) MB)\" }\n" +
        "} catch { }\n\n" +

        "[pscustomobject]@{\n" +
        "    ok            = $true\n" +
        "    sysEvents     = @(Lines $sys -NoProgram)\n" +
        "    appFailures   = @(Lines $appFail)\n" +
        "    storageErrors = $storage.Count\n" +
        "    storageTop    = @(TopNames $storage)\n" +
        "    shutdowns     = @(Lines $crash)\n" +
        "    smartTotal    = $smartTotal\n" +
        "    smartFailing  = $smartFailing\n" +
        "    stopped       = @($stopped)\n" +
        "    reboot        = [bool]$reboot\n" +
        "    av            = @($av)\n" +
        "    defender      = $defender\n" +
        "    firewallOn    = $fwOn\n" +
        "    firewallTotal = $fwProfiles.Count\n" +
        "    startup       = $startup\n" +
        "    cpu           = $cpu\n" +
        "    temp          = $temp\n" +
        "    heaviest      = $heaviest\n" +
        "} | ConvertTo-Json -Depth 4 -Compress";

    /// <summary>The last check-up, so other screens can count the problems without rescanning.</summary>
    internal static HealthReport? Latest { get; private set; }

    /// <summary>What Windows's diagnostics say about this machine right now, worst first.</summary>
    internal static HealthReport Run()
    {
        // Announcing means that after scoring, Check passes the result to the achievement and
        // assistant services.
        return Check(announce: true);
    }

    /// <summary>
    /// The same check-up, but the achievement and assistant are not told about it.
    /// </summary>
    internal static HealthReport RunQuietly()
    {
        // The only difference from Run is that nothing is notified. The score is still logged,
        // stored in Latest and written to the daily history.
        return Check(announce: false);
    }

    /// <summary>
    /// Disk, uptime and memory do not depend on the probe, so they run first and still appear when
    /// PowerShell gives no answer. Every probe-based check is skipped as a group when the probe
    /// returns null.
    /// </summary>
    private static HealthReport Check(bool announce)
    {
        var checks = new List<HealthCheck>();
        AddDiskChecks(checks);
        AddUptimeCheck(checks);
        // RunProbe blocks until the PowerShell pass returns. It yields null on any failure or on
        // output that holds no JSON object.
        var probe = RunProbe();
        // Without a probe the memory check gets an empty string, which drops the "Biggest user"
        // sentence rather than showing a blank name.
        AddMemoryCheck(probe.HasValue ? Str(probe.Value, "heaviest") : string.Empty, checks);

        // The property pattern binds the non-null JsonElement, so each probe check receives a
        // plain value instead of the nullable wrapper.
        if (probe is { } data)
        {
            AddSmartCheck(data, checks);
            AddStorageErrorCheck(data, checks);
            AddCrashCheck(data, checks);
            AddEventLogChecks(data, checks);
            AddCpuCheck(data, checks);
            AddServiceCheck(data, checks);
            AddRebootCheck(data, checks);
            AddSecurityCheck(data, checks);
            AddStartupCheck(data, checks);
            AddTemperatureCheck(data, checks);
        }
        else
        {
            // Weight 0 keeps this entry from changing the score. A failed probe therefore shows a
            // message, but the score is computed only from the checks that did run.
            checks.Add(new HealthCheck
            {
                Id = "health.probeFailed",
                Title = new Text("Windows diagnostics unavailable",
                    "Diagnóstico do Windows indisponível"),
                Detail = new Text(
                    "The event log and WMI queries did not answer, so part of the check-up is missing.",
                    "As consultas ao log de eventos e ao WMI não responderam, então parte do check-up ficou de fora."),
                Status = HealthStatus.Unknown,
                Weight = 0
            });
        }

        // A Problem costs its full weight and a Warning costs half, with integer division. Good
        // and Unknown cost nothing. For example, disk Problem (18) plus services Warning (8/2 = 4)
        // plus uptime Warning (6/2 = 3) gives 100 - 25 = 75.
        var score = 100;
        foreach (var check in checks)
        {
            if (check.Status == HealthStatus.Problem) score -= check.Weight;
            else if (check.Status == HealthStatus.Warning) score -= check.Weight / 2;
        }
        // The weights of all possible checks add up to 190, so enough Problems would push the
        // score below zero. The clamp keeps it within 0 to 100.
        score = Math.Clamp(score, 0, 100);

        // Ordering follows the numeric order of the HealthStatus values, then the heavier checks
        // first. Within one status, the check worth the most points comes first.
        var ordered = checks
            .OrderBy(c => c.Status).ThenByDescending(c => c.Weight)
            .ToList();
        // History starts empty because RecordToday needs this report's score and counts before the
        // history can be built. It is filled in further down with a `with` copy.
        var report = new HealthReport(
            score, DateTime.Now, ordered,
            Array.Empty<HealthSnapshot>());
        // This runs on both the announced and quiet paths, so every check-up updates the day's
        // entry.
        var history = RecordToday(report);
        if (announce)
        {
            AchievementService.NoteHealthCheck(score);
            // The check-up is the assistant's first chance to notice something on its own.
            AssistantService.ReactToHealth(report);
        }
        Logger.Info($"Health check: score {score}, {report.Problems} problem(s), {report.Warnings} warning(s)");
        // The `with` expression makes a copy that carries the history. Latest is assigned before
        // returning, so other screens read the same object the caller gets.
        Latest = report with { History = history };
        return Latest;
    }

    /// <summary>Runs <see cref="ProbeScript"/> and parses the one JSON object it prints.</summary>
    private static JsonElement? RunProbe()
    {
        // Any exception, whether from starting PowerShell or from parsing, is logged and turned
        // into null. Check then falls back to the "diagnostics unavailable" entry.
        try
        {
            var raw = CommandRunner.PowerShellQuery(ProbeScript, 120000);
            // Only the span from the first '{' to the last '}' is parsed, so any text printed
            // before or after the JSON object is ignored.
            var start = raw.IndexOf('{');
            var end = raw.LastIndexOf('}');
            // Null comes back when there is no brace at all or the last '}' comes before the first
            // '{'.
            if (start < 0 || end <= start) return null;
            using var doc = JsonDocument.Parse(raw[start..(end + 1)]);
            // Clone gives an element that outlives the JsonDocument, which is disposed when this
            // scope ends.
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            Logger.Error("HealthCheckService.RunProbe", ex);
            return null;
        }
    }

    /// <summary>
    /// Reports one check, for the fixed drive with the smallest free fraction. When no ready fixed
    /// drive has less than 100% free, no disk check is added at all.
    /// </summary>
    private static void AddDiskChecks(List<HealthCheck> checks)
    {
        DriveInfo? worst = null;
        double worstFree = 1;
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Drives that are not ready, not fixed, or report no size are skipped. The size test
            // also keeps the division below from dividing by zero.
            if (!drive.IsReady || drive.DriveType != DriveType.Fixed || drive.TotalSize <= 0) continue;
            var free = (double)drive.AvailableFreeSpace / drive.TotalSize;
            if (free < worstFree)
            {
                worstFree = free;
                worst = drive;
            }
        }
        if (worst is null) return;

        var letter = worst.Name.TrimEnd('\\');
        // Bytes are divided by 1024 three times to give gigabytes, rounded to one decimal place.
        var freeGb = Math.Round(worst.AvailableFreeSpace / 1024d / 1024 / 1024, 1);
        var percent = (int)Math.Round(worstFree * 100);
        // Example: 5% free is a Problem, 12% free is a Warning and 20% free is Good.
        var status = worstFree < 0.08 ? HealthStatus.Problem
                   : worstFree < 0.15 ? HealthStatus.Warning
                   : HealthStatus.Good;
        checks.Add(new HealthCheck
        {
            Id = "health.disk",
            Title = new Text("Free disk space", "Espaço livre em disco"),
            Detail = status == HealthStatus.Good
                ? new Text($"{letter} has {freeGb} GB free ({percent}%).",
                    $"{letter} tem {freeGb} GB livres ({percent}%).")
                : new Text($"{letter} is down to {freeGb} GB free ({percent}%). Windows slows and updates fail below 10%.",
                    $"{letter} está com só {freeGb} GB livres ({percent}%). Abaixo de 10% o Windows fica lento e as atualizações falham."),
            Status = status,
            Weight = 18,
            FixLabel = status == HealthStatus.Good ? null : new Text("Clean temporary files", "Limpar temporários"),
            Fix = status == HealthStatus.Good ? null : CleanJunk
        });
    }

    /// <summary>
    /// The clean the health check offers to run: every target the Cleaner tab checks by
    /// default, scanned and then cleaned.
    /// </summary>
    private static void CleanJunk()
    {
        // Only the targets the Cleaner checks by default are processed. Each one is scanned and
        // then cleaned before the next target starts.
        foreach (var target in CleanerService.Targets)
        {
            if (!CleanerService.CheckedByDefault(target)) continue;
            CleanerService.Scan(target);
            CleanerService.Clean(target);
        }
    }

    private static void AddMemoryCheck(string heaviest, List<HealthCheck> checks)
    {
        // When the native memory query gives nothing, no memory check is added.
        if (Native.GetMemoryStatus() is not { } memory) return;

        var load = memory.MemoryLoad;
        // "Used" is total physical memory minus available physical memory, formatted by
        // SystemInfo.
        var used = SystemInfo.FormatBytes(memory.TotalPhys - memory.AvailPhys);
        var total = SystemInfo.FormatBytes(memory.TotalPhys);
        // The grade comes from the reported load percentage. Example: 90% is a Warning and 96% is
        // a Problem.
        var grade = load >= 95 ? HealthStatus.Problem
                  : load >= 85 ? HealthStatus.Warning
                  : HealthStatus.Good;

        // Each language gets its own sentence, and both are empty when the probe named no process.
        var tail = heaviest.Length > 0 ? $" Biggest user: {heaviest}." : string.Empty;
        var tailPt = heaviest.Length > 0 ? $" Quem mais usa: {heaviest}." : string.Empty;
        checks.Add(new HealthCheck
        {
            Id = "health.memory",
            Title = new Text("Memory in use", "Memória em uso"),
            Detail = new Text($"{used} of {total} in use ({load}%).{tail}",
                $"{used} de {total} em uso ({load}%).{tailPt}"),
            Status = grade,
            Weight = 10,
            FixLabel = grade == HealthStatus.Good ? null : new Text("Open Task Manager", "Abrir Gerenciador de Tarefas"),
            Fix = grade == HealthStatus.Good ? null : () => CommandRunner.Run("cmd.exe", "/c start taskmgr.exe")
        });
    }

    /// <summary>
    /// Uptime alone decides the status. It gives only a Warning, never a Problem.
    /// </summary>
    private static void AddUptimeCheck(List<HealthCheck> checks)
    {
        // The Stopwatch counts from boot, so this is uptime. Time spent asleep or
        // hibernated may or may not be counted depending on the platform's tick source.
        var uptime = TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        // Days are truncated, so 13.9 days still counts as 13 and stays Good. The Warning starts
        // at 14 whole days.
        var days = (int)uptime.TotalDays;
        var status = days >= 14 ? HealthStatus.Warning : HealthStatus.Good;
        checks.Add(new HealthCheck
        {
            Id = "health.uptime",
            Title = new Text("Time since last restart", "Tempo desde o último reinício"),
            Detail = days >= 1
                ? new Text($"{days}d {uptime.Hours}h without a restart.",
                    $"{days}d {uptime.Hours}h sem reiniciar.")
                : new Text($"{uptime.Hours}h {uptime.Minutes}m since the last boot.",
                    $"{uptime.Hours}h {uptime.Minutes}m desde o último boot."),
            Status = status,
            Weight = 6
        });
    }

    /// <summary>
    /// Num returns 0 for a missing field, so a probe that could not read S.M.A.R.T. also lands in
    /// the Unknown branch below.
    /// </summary>
    private static void AddSmartCheck(JsonElement data, List<HealthCheck> checks)
    {
        var total = (int)Num(data, "smartTotal");
        var failing = (int)Num(data, "smartFailing");

        // Most USB enclosures and virtual disks never report SMART, so zero is "unknown", not "fine".
        if (total == 0)
        {
            checks.Add(new HealthCheck
            {
                Id = "health.smart",
                Title = new Text("Drive self-diagnosis (S.M.A.R.T.)", "Autodiagnóstico do disco (S.M.A.R.T.)"),
                Detail = new Text("This drive does not report S.M.A.R.T. status to Windows.",
                    "Este disco não reporta o status S.M.A.R.T. para o Windows."),
                Status = HealthStatus.Unknown,
                Weight = 0
            });
            return;
        }

        // A single failing drive makes this a Problem. At weight 30 it is the heaviest check and
        // costs 30 points on its own.
        var bad = failing > 0;
        checks.Add(new HealthCheck
        {
            Id = "health.smart",
            Title = new Text("Drive self-diagnosis (S.M.A.R.T.)", "Autodiagnóstico do disco (S.M.A.R.T.)"),
            Detail = bad
                ? new Text($"{failing} of {total} drive(s) predict imminent failure. Back up your files now.",
                    $"{failing} de {total} disco(s) preveem falha iminente. Faça backup dos seus arquivos agora.")
                : new Text($"{total} drive(s) checked, none predicting failure.",
                    $"{total} disco(s) verificado(s), nenhum prevendo falha."),
            Status = bad ? HealthStatus.Problem : HealthStatus.Good,
            Weight = 30
        });
    }

    private static void AddStorageErrorCheck(JsonElement data, List<HealthCheck> checks)
    {
        // The count covers System-log errors from disk-related providers over seven days, drawn
        // from at most the 400 System events the probe fetched.
        var count = (int)Num(data, "storageErrors");
        var top = string.Join(", ", StrList(data, "storageTop"));
        // Example: 0 errors is Good, 5 is a Warning and 20 or more is a Problem.
        var status = count == 0 ? HealthStatus.Good
                   : count < 20 ? HealthStatus.Warning
                   : HealthStatus.Problem;
        checks.Add(new HealthCheck
        {
            Id = "health.storageErrors",
            Title = new Text("Disk and file system errors", "Erros de disco e sistema de arquivos"),
            Detail = count == 0
                ? new Text("No disk or NTFS errors in the last 7 days.",
                    "Nenhum erro de disco ou NTFS nos últimos 7 dias.")
                : new Text($"{count} disk/NTFS error(s) in 7 days — {top}. Repeated ones mean a failing drive or cable.",
                    $"{count} erro(s) de disco/NTFS em 7 dias — {top}. Se repetem muito, é disco ou cabo com problema."),
            Status = status,
            Weight = 22,
            FixLabel = count == 0 ? null : new Text("Open Event Viewer", "Abrir Visualizador de Eventos"),
            Fix = count == 0 ? null : () => CommandRunner.Run("cmd.exe", "/c start eventvwr.msc")
        });
    }

    /// <summary>
    /// A program that gave up on its own: it crashed, it froze and Windows closed it, or a .NET
    /// program ended on an error. Asked for by exact event, so a service that fills the log with
    /// errors of its own (VSS, for one) is not mistaken for a program.
    /// </summary>
    internal static bool IsProgramFailure(LoggedEvent logged)
    {
        // Both the provider and the id must match. For example, "Application Error" with id 1002
        // is rejected.
        return logged.Provider switch
        {
            "Application Error" => logged.Id == 1000,
            "Application Hang" => logged.Id == 1002,
            ".NET Runtime" => logged.Id is 1023 or 1025 or 1026,
            _ => false
        };
    }

    /// <summary>
    /// The failures a person asked about, with the .NET ones that restate a native crash dropped
    /// (a .NET Runtime entry within 15 seconds of another program failure).
    /// What is left is one line per thing that went wrong.
    /// </summary>
    internal static IReadOnlyList<LoggedEvent> ProgramFailures(IEnumerable<LoggedEvent> events)
    {
        // The list is sorted newest first, which is the order callers display.
        var failures = events.Where(IsProgramFailure).OrderByDescending(e => e.Time).ToList();
        // Every failure that is not a .NET Runtime entry counts as a native crash, used as a
        // reference for dropping duplicates.
        var crashes = failures.Where(e => e.Provider != ".NET Runtime").ToList();
        // A .NET entry is dropped only when a native failure lies within 15 seconds on either
        // side. Example: a crash at 10:00:00 removes a .NET entry at 10:00:03 but keeps one at
        // 10:00:20. Two .NET entries are never compared with each other.
        return failures.Where(e => e.Provider != ".NET Runtime"
            || !crashes.Any(c => Math.Abs((c.Time - e.Time).TotalSeconds) <= 15)).ToList();
    }

    /// <summary>
    /// A shutdown nobody asked for: the power went off, or Windows stopped by itself. A logged
    /// blue screen counts too, because Windows restarts after one without anybody asking.
    /// </summary>
    internal static bool IsUnexpectedShutdown(LoggedEvent logged)
    {
        // The id is matched first, then the provider. Each id is counted only from the provider
        // listed for it.
        return logged.Id switch
        {
            41 => logged.Provider == "Microsoft-Windows-Kernel-Power",
            6008 => logged.Provider == "EventLog",
            1001 => IsBlueScreen(logged),
            _ => false
        };
    }

    private static bool IsBlueScreen(LoggedEvent logged)
    {
        // 1001 counts as a blue screen only from either of these two providers. The id is tested
        // again so the method gives the right answer when called on its own.
        return logged.Id == 1001
            && logged.Provider is "Microsoft-Windows-WER-SystemErrorReporting" or "BugCheck";
    }

    /// <summary>
    /// The moments recorded more than once for one failure: some causes are logged from each of
    /// two places, seconds apart, and counted twice they would turn one crash into a pattern.
    /// An entry within ten minutes of the one before it is dropped; newest first — the order the screen uses.
    /// </summary>
    internal static IReadOnlyList<DateTime> UnexpectedShutdowns(IEnumerable<LoggedEvent> events)
    {
        var kept = new List<DateTime>();
        DateTime? lastKept = null;
        // Events are walked oldest first, so each one is compared with the one before it in time.
        foreach (var logged in events.Where(IsUnexpectedShutdown).OrderBy(e => e.Time))
        {
            // lastKept is updated on every event, including dropped ones. A chain of entries each
            // within ten minutes of the previous one collapses into its first entry. Example:
            // 10:00, 10:05 and 10:12 keep only 10:00. An entry exactly ten minutes later is also
            // dropped.
            if (lastKept is null || logged.Time - lastKept.Value > TimeSpan.FromMinutes(10))
                kept.Add(logged.Time);
            lastKept = logged.Time;
        }
        // The list is reversed to newest first, and AddCrashCheck reads element 0 as the most
        // recent shutdown.
        kept.Reverse();
        return kept;
    }

    /// <summary>
    /// Reads the probe's event lines — "who wrote it|number|when|program" each — into the typed
    /// entry the rest of the app works with. A line that does not parse is skipped.
    /// </summary>
    internal static IReadOnlyList<LoggedEvent> ParseEvents(IEnumerable<string> lines)
    {
        var events = new List<LoggedEvent>();
        foreach (var line in lines)
        {
            // Fields are provider, id, time and optional program. The probe replaces '|' and line
            // breaks in program names with spaces.
            var fields = line.Split('|');
            // A line needs at least three fields, an integer id and a time readable with the
            // invariant culture. The probe writes times in the sortable "s" format.
            if (fields.Length < 3 || !int.TryParse(fields[1], out var id) ||
                !DateTime.TryParse(fields[2], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var when)) continue;
            // Program is empty when the fourth field is missing. System-log lines written with
            // -NoProgram always have an empty fourth field.
            events.Add(new LoggedEvent(fields[0].Trim(), id, when, fields.Length > 3 ? fields[3].Trim() : string.Empty));
        }
        return events;
    }

    private static void AddCrashCheck(JsonElement data, List<HealthCheck> checks)
    {
        // Shutdowns are parsed and then deduplicated before counting, so two log entries for one
        // event count once.
        var shutdowns = UnexpectedShutdowns(ParseEvents(StrList(data, "shutdowns")));
        var count = shutdowns.Count;
        // The date format is fixed whatever the UI language, for example "03/05 14:20".
        var last = count > 0 ? shutdowns[0].ToString("dd/MM HH:mm") : string.Empty;
        // Example: one or two shutdowns give a Warning, and three or more give a Problem.
        var status = count == 0 ? HealthStatus.Good
                   : count < 3 ? HealthStatus.Warning
                   : HealthStatus.Problem;
        checks.Add(new HealthCheck
        {
            Id = "health.crashes",
            Title = new Text("Blue screens and unexpected shutdowns", "Telas azuis e desligamentos inesperados"),
            Detail = count == 0
                ? new Text("The PC shut down cleanly every time in the last 7 days.",
                    "O PC desligou normalmente todas as vezes nos últimos 7 dias.")
                : new Text($"{count} in the last 7 days (last: {last}). Usually power, RAM or driver.",
                    $"{count} nos últimos 7 dias (último: {last}). Costuma ser energia, memória ou driver."),
            Status = status,
            Weight = 20
        });
    }

    private static void AddEventLogChecks(JsonElement data, List<HealthCheck> checks)
    {
        // Each check reads DateTime.Now when it is called, and that value is the end of its
        // 24-hour window.
        checks.Add(WindowsErrorCheck(ParseEvents(StrList(data, "sysEvents")), DateTime.Now));
        checks.Add(ProgramFailureCheck(ParseEvents(StrList(data, "appFailures")), DateTime.Now));
    }

    /// <summary>
    /// A System-log error that is a fault: not an unexpected shutdown, and not the
    /// volmgr crash-dump messages that look like disk faults but only record a dump being written.
    /// </summary>
    internal static bool IsWindowsError(LoggedEvent logged)
    {
        // The System events from the probe also include the shutdown ids, so excluding them here
        // keeps a crash from being counted both here and in the crash check.
        return !IsUnexpectedShutdown(logged)
            && !(logged.Provider == "volmgr" && logged.Id is 45 or 46);
    }

    /// <summary>
    /// The System log's errors: the past week is the shape, the day is the alarm — a fault from
    /// ten minutes ago is still going on; one from last month is history.
    /// </summary>
    internal static HealthCheck WindowsErrorCheck(IReadOnlyList<LoggedEvent> events, DateTime now)
    {
        // The week total is every remaining error in the list, and the probe limits that list to
        // seven days and 400 events.
        var errors = events.Where(IsWindowsError).ToList();
        var today = errors.Where(e => e.Time >= now.AddHours(-24)).ToList();
        var count = today.Count;
        var week = errors.Count;
        // The providers named in the detail are taken only from the last 24 hours: the top three,
        // each with its count.
        var top = string.Join(", ", today.GroupBy(e => e.Provider).OrderByDescending(g => g.Count()).Take(3)
            .Select(g => $"{g.Key} ({g.Count()})"));
        // Only today's count decides the status. Example: 5 is Good, 6 is a Warning and 25 is a
        // Problem.
        var status = count switch
        {
            < 6 => HealthStatus.Good,
            < 25 => HealthStatus.Warning,
            _ => HealthStatus.Problem
        };
        return new HealthCheck
        {
            Id = "health.systemErrors",
            Title = new Text("Windows errors today", "Erros do Windows hoje"),
            Detail = count == 0
                ? new Text($"No system errors in the last 24 hours ({week} in the week).",
                    $"Nenhum erro de sistema nas últimas 24 horas ({week} na semana).")
                : new Text($"{count} error(s) in 24 hours, {week} in the week — {top}.",
                    $"{count} erro(s) em 24 horas, {week} na semana — {top}."),
            Status = status,
            Weight = 14,
            FixLabel = count == 0 ? null : new Text("Open Event Viewer", "Abrir Visualizador de Eventos"),
            Fix = count == 0 ? null : () => CommandRunner.Run("cmd.exe", "/c start eventvwr.msc")
        };
    }

    /// <summary>
    /// How many times programs stopped by themselves today — crashed ones, and ones Windows
    /// closed because they stopped answering.
    /// </summary>
    internal static HealthCheck ProgramFailureCheck(IReadOnlyList<LoggedEvent> events, DateTime now)
    {
        // The deduplicated week's failures give the week figure, and the last 24 hours of them
        // give the count and status.
        var all = ProgramFailures(events);
        var today = all.Where(e => e.Time >= now.AddHours(-24)).ToList();
        var count = today.Count;
        // Example: two failures today is Good, three is a Warning and ten is a Problem.
        var status = count switch
        {
            < 3 => HealthStatus.Good,
            < 10 => HealthStatus.Warning,
            _ => HealthStatus.Problem
        };
        // Programs are grouped case-insensitively, and a count is shown only when one program
        // failed more than once. Failures with no program name still count but are not listed.
        var top = string.Join(", ", today.Where(e => e.Program.Length > 0)
            .GroupBy(e => e.Program, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).Take(3)
            .Select(g => g.Count() > 1 ? $"{g.Key} ({g.Count()})" : g.Key));
        // The dash and the names appear only when at least one failure named its program.
        var tail = top.Length > 0 ? " — " + top : string.Empty;
        return new HealthCheck
        {
            Id = "health.appErrors",
            Title = new Text("Program crashes today", "Falhas de programas hoje"),
            Detail = count == 0
                ? new Text($"No program crashed or froze in the last 24 hours ({all.Count} in the week).",
                    $"Nenhum programa travou ou fechou sozinho nas últimas 24 horas ({all.Count} na semana).")
                : new Text($"{count} program crash(es) or freeze(s) in 24 hours, {all.Count} in the week{tail}.",
                    $"{count} vez(es) um programa travou ou fechou sozinho em 24 horas, {all.Count} na semana{tail}."),
            Status = status,
            Weight = 10
        };
    }

    private static void AddCpuCheck(JsonElement data, List<HealthCheck> checks)
    {
        // The probe averages LoadPercentage across processors. A missing value reads as 0 and
        // shows as Good.
        var load = (int)Num(data, "cpu");

        // This is a spot check, not an average, so only a very high reading counts as a warning.
        var status = load >= 90 ? HealthStatus.Warning : HealthStatus.Good;
        checks.Add(new HealthCheck
        {
            Id = "health.cpu",
            Title = new Text("Processor load right now", "Carga do processador agora"),
            Detail = new Text($"CPU at {load}%.", $"CPU em {load}%."),
            Status = status,
            Weight = 8,
            FixLabel = status == HealthStatus.Good ? null : new Text("Open Task Manager", "Abrir Gerenciador de Tarefas"),
            Fix = status == HealthStatus.Good ? null : () => CommandRunner.Run("cmd.exe", "/c start taskmgr.exe")
        });
    }

    private static void AddServiceCheck(JsonElement data, List<HealthCheck> checks)
    {
        // The list is materialised so the Fix closure later starts exactly the services named in
        // this report.
        var stopped = StrList(data, "stopped").ToList();
        var status = stopped.Count >= 5 ? HealthStatus.Warning
                   : stopped.Count > 0 ? HealthStatus.Warning
                   : HealthStatus.Good;
        // At most five names are shown, and the ellipsis marks that more exist.
        var names = string.Join(", ", stopped.Take(5));
        if (stopped.Count > 5) names += "…";

        checks.Add(new HealthCheck
        {
            Id = "health.services",
            Title = new Text("Automatic services that are stopped", "Serviços automáticos parados"),
            Detail = stopped.Count == 0
                ? new Text("Every service set to start automatically is running.",
                    "Todos os serviços definidos para iniciar automaticamente estão rodando.")
                : new Text($"{stopped.Count} stopped: {names}.", $"{stopped.Count} parado(s): {names}."),
            Status = status,
            Weight = 8,
            FixLabel = stopped.Count == 0 ? null : new Text("Start them", "Iniciar eles"),
            Fix = stopped.Count == 0 ? null : () =>
            {
                // Services are started one by one by name, in the order the probe listed them.
                foreach (var name in stopped) ServiceHelper.Start(name);
            }
        });
    }

    private static void AddRebootCheck(JsonElement data, List<HealthCheck> checks)
    {
        // Only a JSON true means a restart is pending. A missing or non-boolean value reads as
        // false.
        var pending = Bool(data, "reboot");
        checks.Add(new HealthCheck
        {
            Id = "health.reboot",
            Title = new Text("Restart pending", "Reinício pendente"),
            Detail = pending
                ? new Text("Windows finished an update but is waiting for a restart to apply it.",
                    "O Windows terminou uma atualização e está esperando um reinício para aplicar.")
                : new Text("Nothing is waiting for a restart.", "Nada esperando reinício."),
            Status = pending ? HealthStatus.Warning : HealthStatus.Good,
            Weight = 8,
            FixLabel = pending ? new Text("Restart now", "Reiniciar agora") : null,
            Fix = pending ? () => CommandRunner.Run("shutdown.exe", "/r /t 5") : null
        });
    }

    private static void AddSecurityCheck(JsonElement data, List<HealthCheck> checks)
    {
        var av = StrList(data, "av").ToList();
        var defender = Str(data, "defender");
        var fwOn = (int)Num(data, "firewallOn");
        // Raising the total to at least 1 means that missing firewall data reads as 0/1 profiles
        // on. It is never taken as fully on.
        var fwTotal = Math.Max((int)Num(data, "firewallTotal"), 1);

        // The Defender service status is compared case-insensitively to "Running".
        var defenderRunning = defender.Equals("Running", StringComparison.OrdinalIgnoreCase);
        // Protection counts as active when any product is registered with Security Center or the
        // Defender service is running.
        var active = av.Count > 0 || defenderRunning;
        var fwFullyOn = fwOn >= fwTotal;

        // Registered product names take precedence. Defender is named only when nothing is
        // registered.
        var name = av.Count > 0 ? string.Join(", ", av)
            : defenderRunning ? "Windows Defender" : string.Empty;

        // No active antivirus is a Problem whatever the firewall state. Active protection with any
        // profile off is a Warning.
        var status = !active ? HealthStatus.Problem
                   : !fwFullyOn ? HealthStatus.Warning
                   : HealthStatus.Good;

        var detail = !active
            ? new Text($"No antivirus is active. Firewall: {fwOn}/{fwTotal} profiles on.",
                $"Nenhum antivírus ativo. Firewall: {fwOn}/{fwTotal} perfis ligados.")
            : fwFullyOn
                ? new Text($"{name} active · firewall on for all {fwTotal} profiles.",
                    $"{name} ativo · firewall ligado nos {fwTotal} perfis.")
                : new Text($"{name} active, but the firewall is on for only {fwOn}/{fwTotal} profiles.",
                    $"{name} ativo, mas o firewall está ligado em só {fwOn}/{fwTotal} perfis.");

        checks.Add(new HealthCheck
        {
            Id = "health.security",
            Title = new Text("Antivirus and firewall", "Antivírus e firewall"),
            Detail = detail,
            Status = status,
            Weight = 16,
            FixLabel = status == HealthStatus.Good ? null : new Text("Open Windows Security", "Abrir Segurança do Windows"),
            Fix = status == HealthStatus.Good ? null : () => CommandRunner.Run("cmd.exe", "/c start windowsdefender:")
        });
    }

    private static void AddStartupCheck(JsonElement data, List<HealthCheck> checks)
    {
        var count = (int)Num(data, "startup");
        // Only 25 or more startup items give a Warning. The fix link to the startup settings is
        // offered even when the status is Good.
        checks.Add(new HealthCheck
        {
            Id = "health.startup",
            Title = new Text("Programs starting with Windows", "Programas que abrem com o Windows"),
            Detail = new Text($"{count} item(s) start with Windows.", $"{count} item(ns) abrem junto com o Windows."),
            Status = count >= 25 ? HealthStatus.Warning : HealthStatus.Good,
            Weight = 6,
            FixLabel = new Text("Manage startup apps", "Gerenciar inicialização"),
            Fix = () => CommandRunner.Run("cmd.exe", "/c start ms-settings:startupapps")
        });
    }

    private static void AddTemperatureCheck(JsonElement data, List<HealthCheck> checks)
    {
        // The probe converts the hottest zone from tenths of a kelvin to Celsius and sends -1 when
        // there is no zone. Num gives 0 when the field is missing, and both values take the
        // Unknown path.
        var temp = (int)Num(data, "temp");
        if (temp <= 0)
        {
            checks.Add(new HealthCheck
            {
                Id = "health.temperature",
                Title = new Text("Temperature", "Temperatura"),
                Detail = new Text("This motherboard does not expose temperatures to Windows.",
                    "Esta placa-mãe não expõe temperaturas para o Windows."),
                Status = HealthStatus.Unknown,
                Weight = 0
            });
            return;
        }

        // Example: 85 °C is a Warning and 90 °C is a Problem.
        var status = temp >= 90 ? HealthStatus.Problem
                   : temp >= 80 ? HealthStatus.Warning
                   : HealthStatus.Good;

        checks.Add(new HealthCheck
        {
            Id = "health.temperature",
            Title = new Text("Temperature", "Temperatura"),
            Detail = new Text($"Hottest sensor reports {temp} °C.", $"O sensor mais quente marca {temp} °C."),
            Status = status,
            Weight = 14
        });
    }

    /// <summary>
    /// Keeps the last fourteen daily scores and returns the whole record, oldest first. A quiet
    /// run still records a score — the record is of the machine, not of a click.
    /// </summary>
    private static IReadOnlyList<HealthSnapshot> RecordToday(HealthReport report)
    {
        try
        {
            // The list held by the current settings is changed in place and then saved.
            var history = SettingsService.Current.HealthHistory;
            // The local-date key is in "yyyy-MM-dd" form, so ordinal string sorting puts the days
            // in date order.
            var today = report.GeneratedAt.ToString("yyyy-MM-dd");
            // A second run on the same day replaces that day's entry instead of adding another.
            history.RemoveAll(entry => entry.Date == today);
            history.Add(new HealthSnapshot
            {
                Date = today,
                Score = report.Score,
                Problems = report.Problems,
                Warnings = report.Warnings
            });
            history.Sort((a, b) => string.CompareOrdinal(a.Date, b.Date));
            // Only the newest fourteen days are kept. Example: with 15 entries, the oldest one is
            // removed.
            if (history.Count > 14) history.RemoveRange(0, history.Count - 14);
            SettingsService.Save();
            // A copy is returned, so later changes to the settings list do not change this
            // report's history.
            return history.ToList();
        }
        catch (Exception ex)
        {
            // If saving fails, the report gets an empty history, and the score and checks are
            // still returned.
            Logger.Error("HealthCheckService.RecordToday", ex);
            return Array.Empty<HealthSnapshot>();
        }
    }

    // ---- safe accessors for the probe's JSON ----

    private static string Str(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns 0 for a missing or non-numeric field. The S.M.A.R.T. and temperature checks read
    /// that 0 as "unknown".
    /// </summary>
    private static double Num(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var n)
            ? n : 0;

    /// <summary>
    /// Only a JSON true gives true. A missing field, false, null or a string all give false.
    /// </summary>
    private static bool Bool(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The probe's JSON may hold a list as an array or, folded down, as a bare string,
    /// so accept both shapes and skip blank entries.
    /// </summary>
    private static IEnumerable<string> StrList(JsonElement element, string property)
    {
        // A missing property gives an empty sequence, so callers show no names or count zero.
        if (!element.TryGetProperty(property, out var value)) yield break;

        if (value.ValueKind == JsonValueKind.String)
        {
            var one = value.GetString();
            if (!string.IsNullOrWhiteSpace(one)) yield return one!;
            yield break;
        }
        if (value.ValueKind != JsonValueKind.Array) yield break;

        foreach (var item in value.EnumerateArray())
        {
            // Items that are not strings are turned into their JSON text, so a number still comes
            // through as text.
            var text = item.ValueKind == JsonValueKind.String ? item.GetString() ?? string.Empty : item.ToString();
            if (!string.IsNullOrWhiteSpace(text)) yield return text;
        }
    }
}
