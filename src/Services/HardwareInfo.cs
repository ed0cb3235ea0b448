/*
 * Runs one PowerShell script that reads the parts through CIM and prints them as compact JSON,
 * then turns that JSON into titled HardwareSection lists. Load cuts the JSON object out of the
 * output, reads single values with Str and per-device lists with Lines, and formats them with Or,
 * Join, Bytes and Num, so blank fields become the localized "unknown" text. Total RAM comes from
 * Native.GetMemoryStatus, and the OS and CPU names fall back to SystemInfo. LoadAsync runs all of
 * this on the thread pool.
 */
using System.Text.Json;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// The spec sheet of the Hardware tab: one PowerShell pass over what WMI knows of the parts,
/// turned into captioned sections. What WMI leaves blank reads "Unknown".
/// </summary>
internal static class HardwareInfo
{
    /// <summary>One line per device, "field|field|...", so the app decides how each one reads.</summary>
    private const string ProbeScript =
        "$ErrorActionPreference = 'SilentlyContinue'\n" +
        "$ProgressPreference = 'SilentlyContinue'\n" +
        "$os    = Get-CimInstance Win32_OperatingSystem\n" +
        "$cpu   = @(Get-CimInstance Win32_Processor)[0]\n" +
        "$board = Get-CimInstance Win32_BaseBoard\n" +
        "$bios  = Get-CimInstance Win32_BIOS\n" +
        "[pscustomobject]@{\n" +
        "    os      = \"$($os.Caption) $($os.OSArchitecture)\".Trim()\n" +
        "    version = [string]$os.Version\n" +
        "    cpu     = [string]$cpu.Name\n" +
        "    cores   = [int]$cpu.NumberOfCores\n" +
        "    threads = [int]$cpu.NumberOfLogicalProcessors\n" +
        "    mhz     = [int]$cpu.MaxClockSpeed\n" +
        "    socket  = [string]$cpu.SocketDesignation\n" +
        "    l2      = [int]$cpu.L2CacheSize\n" +
        "    l3      = [int]$cpu.L3CacheSize\n" +
        "    board   = \"$($board.Manufacturer) $($board.Product)\".Trim()\n" +
        "    bios    = \"$($bios.Manufacturer) $($bios.SMBIOSBIOSVersion)\".Trim()\n" +
        "    memory  = @(Get-CimInstance Win32_PhysicalMemory | ForEach-Object { \"$($_.DeviceLocator)|$($_.Capacity)|$($_.Speed)|$($_.Manufacturer)\" })\n" +
        "    gpus    = @(Get-CimInstance Win32_VideoController | ForEach-Object { \"$($_.Name)|$($_.DriverVersion)|$($_.CurrentHorizontalResolution) x $($_.CurrentVerticalResolution)|$($_.AdapterRAM)\" })\n" +
        "    disks   = @(Get-PhysicalDisk | ForEach-Object { \"$($_.FriendlyName)|$($_.Size)|$($_.MediaType)|$($_.BusType)|$($_.HealthStatus)\" })\n" +
        "    network = @(Get-NetAdapter -Physical | ForEach-Object { \"$($_.Name)|$($_.InterfaceDescription)|$($_.LinkSpeed)\" })\n" +
        "} | ConvertTo-Json -Depth 3 -Compress";

    /// <summary>
    /// Task.Run keeps the query, which can take up to a minute, off the caller's thread.
    /// </summary>
    internal static Task<IReadOnlyList<HardwareSection>> LoadAsync() => Task.Run(Load);

    private static IReadOnlyList<HardwareSection> Load()
    {
        var raw = CommandRunner.PowerShellQuery(ProbeScript, 60000);
        // Slicing from the first '{' to the last '}' drops anything PowerShell prints around the
        // JSON. When no braces are found, "{}" parses to an empty object and every Str and Lines
        // read comes back empty.
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        // Without an answer the sections still come, from what the app reads itself, the rest Unknown.
        using var doc = JsonDocument.Parse(start >= 0 && end > start ? raw[start..(end + 1)] : "{}");
        var data = doc.RootElement;
        // This one caption labels the model line in the GPU, disk, CPU and motherboard sections.
        var model = new Text("Model", "Modelo").Value;

        // The total RAM line does not depend on the script, so the memory section always keeps at
        // least one entry.
        var memory = new List<HardwareEntry>
        {
            new(T("hardware.totalRam"), Native.GetMemoryStatus() is { } m ? SystemInfo.FormatBytes((long)m.TotalPhys) : T("hardware.unknown"))
        };
        foreach (var f in Lines(data, "memory"))
            memory.Add(new(T("hardware.slot"), Join(f[0], Bytes(f[1]), Num(f[2]) > 0 ? $"{f[2]} MHz" : "", f[3])));

        var gpus = new List<HardwareEntry>();
        foreach (var f in Lines(data, "gpus"))
        {
            gpus.Add(new(model, Or(f[0])));
            gpus.Add(new(T("hardware.driver"), Or(f[1])));
            // The script always puts " x " between the two numbers, so a blank resolution arrives
            // as " x " and trims to "x".
            gpus.Add(new(T("hardware.resolution"), f[2].Trim() == "x" ? T("hardware.unknown") : f[2]));
            gpus.Add(new(T("hardware.vram"), Or(Bytes(f[3]))));
        }

        var disks = new List<HardwareEntry>();
        foreach (var f in Lines(data, "disks"))
        {
            disks.Add(new(model, Join(f[0], Bytes(f[1]))));
            disks.Add(new(T("hardware.diskType"), Or(f[2])));
            disks.Add(new(T("hardware.diskBus"), Or(f[3])));
            disks.Add(new(T("hardware.diskHealth"), Or(f[4])));
        }

        // A value of zero here means the CPU values are unknown. Base clock is MHz divided by
        // 1000, so 3600 shows as "3.60 GHz".
        var cores = Num(Str(data, "cores"));
        var mhz = Num(Str(data, "mhz"));
        // The cache line appears only when L3 is above zero; for example, an L2 of 512 KB shows as
        // "0.5 MB".
        var sections = new List<HardwareSection>
        {
            new(T("hardware.section.os"), [
                new(new Text("System", "Sistema").Value, Or(Str(data, "os"), SystemInfo.OsName)),
                new(new Text("Version", "Versão").Value, Or(Str(data, "version")))]),
            new(T("hardware.section.cpu"), [
                new(model, Or(Str(data, "cpu"), SystemInfo.CpuName)),
                new(T("hardware.cores"), cores > 0 ? $"{cores} / {Str(data, "threads")}" : T("hardware.unknown")),
                new(T("hardware.baseClock"), mhz > 0 ? $"{mhz / 1000:0.00} GHz" : T("hardware.unknown")),
                new(T("hardware.socket"), Or(Str(data, "socket"))),
                // WMI gives the caches in KB.
                new(T("hardware.cache"), Num(Str(data, "l3")) > 0
                    ? $"{Num(Str(data, "l2")) / 1024:0.#} MB / {Num(Str(data, "l3")) / 1024:0.#} MB" : T("hardware.unknown"))]),
            new(T("hardware.section.motherboard"), [
                new(model, Or(Str(data, "board"))),
                new(T("hardware.bios"), Or(Str(data, "bios")))]),
            new(T("hardware.section.memory"), memory),
            new(T("hardware.section.gpu"), gpus),
            new(T("hardware.section.storage"), disks),
            new(T("hardware.section.network"), Lines(data, "network").Select(f => new HardwareEntry(f[0], Join(f[1], f[2]))).ToList()),
        };
        // A section WMI listed nothing for is left out rather than shown empty.
        return sections.Where(s => s.Entries.Count > 0).ToList();
    }

    private static string T(string key) => Localization.T(key);

    /// <summary>
    /// Returns the trimmed value, else a non-empty fallback as it is given, else the localized
    /// "unknown" text.
    /// </summary>
    private static string Or(string value, string? fallback = null) =>
        value.Trim().Length > 0 ? value.Trim() : fallback is { Length: > 0 } ? fallback : T("hardware.unknown");

    /// <summary>The non-blank parts, " · " between them.</summary>
    private static string Join(params string[] parts) =>
        Or(string.Join("  ·  ", parts.Select(p => p.Trim()).Where(p => p.Length > 0)));

    /// <summary>
    /// Returns an empty string for zero, negative or unparsable input, so Join leaves that part
    /// out; the cast to long drops any fraction.
    /// </summary>
    private static string Bytes(string value) => Num(value) > 0 ? SystemInfo.FormatBytes((long)Num(value)) : "";

    /// <summary>
    /// Invariant culture makes "3.5" parse the same way on systems that use a comma as the decimal
    /// separator; anything unparsable becomes 0.
    /// </summary>
    private static double Num(string value) =>
        double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// String values are read as they are, and numbers through ToString, so the int 8 gives "8". A
    /// missing property or a non-object root gives "".
    /// </summary>
    private static string Str(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString()
            : "";

    /// <summary>
    /// The device lines of one list, split on '|' and padded, so a short line still reads by
    /// position. ConvertTo-Json folds a list of one into a bare string, so both shapes count.
    /// </summary>
    private static IEnumerable<string[]> Lines(JsonElement element, string property)
    {
        // A missing list yields no lines, so its section has no entries and Load drops it.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value)) yield break;
        var lines = value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(item => item.GetString() ?? "")
            : new[] { value.GetString() ?? "" };
        // Blank lines are skipped so they produce no empty device.
        foreach (var line in lines.Where(l => l.Trim().Length > 0))
        {
            var fields = line.Split('|');
            // For example, "Ethernet|Adapter" splits into 2 fields; five blanks are appended and
            // Max(2, 5) = 5 are kept, so f[3] and f[4] read "". A line with more than five fields
            // keeps all of them.
            yield return fields.Concat(Enumerable.Repeat("", 5)).Take(Math.Max(fields.Length, 5)).ToArray();
        }
    }
}
