/*
 * Finds and installs pending Windows Update driver updates by running PowerShell scripts against
 * the Microsoft.Update COM API and parsing the JSON each script prints. Scan searches for
 * uninstalled, non-hidden drivers, maps each JSON entry to a DriverUpdate and drops the entries
 * caught by the class or keyword filters, counting them. Install takes update IDs and searches
 * again. It downloads and installs only the matching entries, then reports success and failure
 * counts plus the reboot flag. Both methods turn missing JSON, ok=false replies and exceptions
 * while parsing into result objects rather than throwing.
 */
using System.Text.Json;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// Driver updates come from Windows Update (the same catalog Device Manager offers).
/// Windows Update driver entries are kept conservative on purpose because a wrong
/// display, chipset, or motherboard driver is what blue-screens a machine.
/// </summary>
internal sealed record DriverUpdate(
    string Id,
    string Title,
    string DriverClass,
    string Manufacturer,
    string Model,
    double SizeMb);

/// <summary>
/// On a failed scan Ok is false, Updates is empty and ExcludedCount is 0. Error holds the script's
/// or parser's message, or null when the script failed without one.
/// </summary>
internal sealed record DriverScanResult(bool Ok, IReadOnlyList<DriverUpdate> Updates, int ExcludedCount, string? Error);

/// <summary>
/// On failure Installed is 0 and Failed equals the number of requested IDs, because the script's
/// own counts are unavailable.
/// </summary>
internal sealed record DriverInstallResult(int Installed, int Failed, bool RebootRequired, string? Error);

/// <summary>
/// Driver logic lives here, apart from the UI, so the two can move independently.
/// Callers should run it off the UI thread: both calls spawn PowerShell and
/// block while it runs.
/// </summary>
internal static class DriverUpdateService
{
    /// <summary>
    /// Matched case-insensitively against the whole DriverClass value, and checked before any
    /// keyword. An empty class never matches.
    /// </summary>
    private static readonly HashSet<string> ExcludedClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Display",
        "Processor",
        "System"
    };

    /// <summary>
    /// Searched as ordinal substrings of a lowercased haystack, so every entry must itself be
    /// lowercase to ever match.
    /// </summary>
    private static readonly string[] ExcludedKeywords =
    [
        "nvidia",
        "geforce",
        "radeon",
        "chipset",
        "motherboard",
        "processor",
        "intel(r) management engine",
        "graphics"
    ];

    /// <summary>
    /// Each Driver* read has its own try, so a missing property yields an empty string instead of
    /// aborting the search under ErrorActionPreference Stop. Size is MaxDownloadSize in megabytes
    /// rounded to one decimal. @($list) keeps updates a JSON array even with one entry.
    /// </summary>
    private const string SearchScript = """
        $ErrorActionPreference = 'Stop'
        $ProgressPreference = 'SilentlyContinue'
        try {
            $session  = New-Object -ComObject Microsoft.Update.Session
            $searcher = $session.CreateUpdateSearcher()
            $searcher.Online = $true
            $found = $searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0")

            $list = @()
            foreach ($u in $found.Updates) {
                $cls = ''; $man = ''; $mod = ''
                try { $cls = [string]$u.DriverClass }        catch { }
                try { $man = [string]$u.DriverManufacturer } catch { }
                try { $mod = [string]$u.DriverModel }        catch { }

                $size = 0
                try { $size = [math]::Round($u.MaxDownloadSize / 1MB, 1) } catch { }

                $list += [pscustomobject]@{
                    id           = [string]$u.Identity.UpdateID
                    title        = [string]$u.Title
                    driverClass  = $cls
                    manufacturer = $man
                    model        = $mod
                    sizeMb       = $size
                }
            }

            [pscustomobject]@{ ok = $true; updates = @($list) } | ConvertTo-Json -Depth 4 -Compress
        } catch {
            [pscustomobject]@{ ok = $false; error = $_.Exception.Message } | ConvertTo-Json -Compress
        }
        """;

    internal static DriverScanResult Scan()
    {
        var raw = CommandRunner.PowerShellQuery(SearchScript, 420000);
        try
        {
            // The output may carry text around the JSON, so the object is cut from the first '{'
            // to the last '}'.
            var start = raw.IndexOf('{');
            var end = raw.LastIndexOf('}');
            // end <= start also rejects output whose only '}' comes before its first '{', for
            // example "}x{".
            if (start < 0 || end <= start)
            {
                return new DriverScanResult(false, Array.Empty<DriverUpdate>(), 0, "sem resposta do Windows Update");
            }

            using var document = JsonDocument.Parse(raw[start..(end + 1)]);
            var root = document.RootElement;
            // A missing ok, or ok set to false, is a failure. GetBoolean throws on a non-boolean
            // ok, and that lands in the catch below.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
                return new DriverScanResult(false, Array.Empty<DriverUpdate>(), 0, error);
            }

            var updates = new List<DriverUpdate>();
            var excluded = 0;
            // A missing or non-array updates property still gives a successful scan with an empty
            // list.
            if (root.TryGetProperty("updates", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    // Str and Num default missing or mistyped fields, so a partial entry still
                    // builds a DriverUpdate.
                    var update = new DriverUpdate(
                        Str(item, "id"),
                        Str(item, "title"),
                        Str(item, "driverClass"),
                        Str(item, "manufacturer"),
                        Str(item, "model"),
                        Num(item, "sizeMb"));

                    // Excluded updates are only counted and never returned to the caller.
                    if (IsExcluded(update))
                    {
                        excluded++;
                        continue;
                    }

                    updates.Add(update);
                }
            }

            Logger.Info($"Driver scan: {updates.Count} offered, {excluded} skipped (GPU/CPU/board)");
            return new DriverScanResult(true, updates, excluded, null);
        }
        catch (Exception ex)
        {
            Logger.Error("DriverUpdateService.Scan", ex);
            return new DriverScanResult(false, Array.Empty<DriverUpdate>(), 0, ex.Message);
        }
    }

    /// <summary>
    /// Example: class "Net" with title "Intel(R) Management Engine Interface" passes the class
    /// check, but the lowered text contains "intel(r) management engine", so the update is
    /// excluded.
    /// </summary>
    private static bool IsExcluded(DriverUpdate update)
    {
        if (ExcludedClasses.Contains(update.DriverClass))
        {
            return true;
        }

        // Lowered once so the keyword match is case-insensitive across title, manufacturer and
        // model.
        var haystack = $"{update.Title} {update.Manufacturer} {update.Model}".ToLowerInvariant();
        return ExcludedKeywords.Any(haystack.Contains);
    }

    internal static DriverInstallResult Install(IReadOnlyList<string> updateIds)
    {
        // An empty request returns a zero result without starting PowerShell.
        if (updateIds.Count == 0)
        {
            return new DriverInstallResult(0, 0, false, null);
        }

        // Each ID becomes a single-quoted PowerShell string with embedded quotes doubled, for
        // example ab'c becomes 'ab''c'. The IDs are joined with commas inside the @() array.
        var idList = string.Join(",", updateIds.Select(id => "'" + id.Replace("'", "''") + "'"));
        // In this $$ raw string only {{idList}} is interpolated, so the script's single braces
        // stay literal. The script accepts any pending EULA and downloads before installing. It
        // counts a ResultCode of 2 as installed and every other code as failed. With no match it
        // prints a zero result and exits.
        var script = $$"""
            $ErrorActionPreference = 'Stop'
            $ProgressPreference = 'SilentlyContinue'
            try {
                $wanted   = @({{idList}})
                $session  = New-Object -ComObject Microsoft.Update.Session
                $searcher = $session.CreateUpdateSearcher()
                $found    = $searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0")

                $chosen = New-Object -ComObject Microsoft.Update.UpdateColl
                foreach ($u in $found.Updates) {
                    if ($wanted -contains [string]$u.Identity.UpdateID) {
                        if (-not $u.EulaAccepted) { $u.AcceptEula() }
                        $chosen.Add($u) | Out-Null
                    }
                }

                if ($chosen.Count -eq 0) {
                    [pscustomobject]@{ ok = $true; installed = 0; failed = 0; reboot = $false } | ConvertTo-Json -Compress
                    exit
                }

                $downloader = $session.CreateUpdateDownloader()
                $downloader.Updates = $chosen
                $downloader.Download() | Out-Null

                $installer = $session.CreateUpdateInstaller()
                $installer.Updates = $chosen
                $r = $installer.Install()

                $installed = 0; $failed = 0
                for ($i = 0; $i -lt $chosen.Count; $i++) {
                    if ($r.GetUpdateResult($i).ResultCode -eq 2) { $installed++ } else { $failed++ }
                }

                [pscustomobject]@{ ok = $true; installed = $installed; failed = $failed; reboot = [bool]$r.RebootRequired } |
                    ConvertTo-Json -Compress
            } catch {
                [pscustomobject]@{ ok = $false; error = $_.Exception.Message } | ConvertTo-Json -Compress
            }
            """;

        var raw = CommandRunner.PowerShellScript(script, 900000);
        try
        {
            // Same slicing as in Scan: the object runs from the first '{' to the last '}'.
            var start = raw.IndexOf('{');
            var end = raw.LastIndexOf('}');
            if (start < 0 || end <= start)
            {
                // Without a parseable reply every requested ID is reported as failed.
                return new DriverInstallResult(0, updateIds.Count, false, "sem resposta");
            }

            using var document = JsonDocument.Parse(raw[start..(end + 1)]);
            var root = document.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            {
                var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
                return new DriverInstallResult(0, updateIds.Count, false, error);
            }

            // Missing or non-numeric counts become 0, and the cast truncates toward zero.
            var installed = (int)Num(root, "installed");
            var failed = (int)Num(root, "failed");
            // Only a JSON true sets reboot. False, a missing property or any other kind gives
            // false.
            var reboot = root.TryGetProperty("reboot", out var reb) && reb.ValueKind == JsonValueKind.True;

            Logger.Info($"Driver install: {installed} ok, {failed} failed, reboot={reboot}");
            // History is written only when at least one driver installed, with one message given
            // in two wordings.
            if (installed > 0)
            {
                HistoryService.Record(
                    "driver",
                    new Text($"Installed {installed} driver(s)", $"Instalados {installed} driver(s)"),
                    new Text("From Windows Update. Roll back from Device Manager if one misbehaves.",
                             "Pelo Windows Update. Se algum der problema, volte pelo Gerenciador de Dispositivos."),
                    null);
            }

            return new DriverInstallResult(installed, failed, reboot, null);
        }
        catch (Exception ex)
        {
            Logger.Error("DriverUpdateService.Install", ex);
            return new DriverInstallResult(0, updateIds.Count, false, ex.Message);
        }
    }

    /// <summary>
    /// Non-object elements and missing properties give an empty string. String values return their
    /// text, with null mapped to empty. Other kinds return their raw JSON text, so the number 5
    /// gives "5".
    /// </summary>
    private static string Str(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString()
            : "";

    /// <summary>
    /// Returns the value only when the property is a JSON number that fits a double; otherwise 0,
    /// so the string "3" gives 0.
    /// </summary>
    private static double Num(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(property, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetDouble(out var number)
            ? number
            : 0;
}
