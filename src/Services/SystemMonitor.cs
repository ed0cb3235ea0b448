/*
 * Samples CPU, GPU and memory load through a Windows Performance Data Helper query that the
 * constructor opens once. Each counter handle is kept in a field and stays zero when its counter
 * cannot be added. Each Sample call refreshes the query, reads single values and per-instance
 * arrays, and combines them with physical memory status into a MonitorSample. Sample and Dispose
 * share a lock. After Dispose the query handle is zero, so sampling then reports only memory
 * figures.
 */
using System.Runtime.InteropServices;
using AldaLor.Core;

namespace AldaLor.Services;

internal sealed class SystemMonitor : IDisposable
{
    /// <summary>
    /// Base clock in MHz from the registry. It is 0 when the value is not an int, and 0 suppresses
    /// the GHz figure in Sample.
    /// </summary>
    private readonly double _baseMhz;
    private nint _query;
    private nint _cpuTotal;
    private nint _cpuPerformance;
    private nint _cpuCores;
    private nint _processes;
    private nint _gpuEngines;
    private nint _gpuMemory;

    /// <summary>
    /// Light mode adds only the total CPU utility and GPU engine counters. The other handles stay
    /// zero and read as null or empty.
    /// </summary>
    internal SystemMonitor(bool light = false)
    {
        var mhz = RegistryHelper.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz");
        _baseMhz = mhz is int i ? i : 0;

        // When opening fails, the query stays zero, so every Add returns zero and Sample skips all
        // counter reads.
        if (PdhOpenQuery(null, IntPtr.Zero, out _query) != 0)
        {
            _query = IntPtr.Zero;
            Logger.Warn("SystemMonitor: PdhOpenQuery failed");
            return;
        }

        _cpuTotal = Add(@"\Processor Information(_Total)\% Processor Utility");
        _gpuEngines = Add(@"\GPU Engine(*)\Utilization Percentage");
        if (!light)
        {
            _cpuPerformance = Add(@"\Processor Information(_Total)\% Processor Performance");
            _cpuCores = Add(@"\Processor Information(*)\% Processor Utility");
            _processes = Add(@"\System\Processes");
            _gpuMemory = Add(@"\GPU Adapter Memory(*)\Dedicated Usage");
        }
        // Rate counters need two collections to produce a value, so this first collect gives the
        // first Sample a baseline.
        PdhCollectQueryData(_query);
    }

    internal bool HasGpu => _gpuEngines != IntPtr.Zero;

    /// <summary>Dedicated (video) memory of the real adapter — the same pool
    /// "Dedicated Usage" counts against, largest reported that isn't a software one.</summary>
    internal static ulong? VramTotal()
    {
        const string display =
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        ulong best = 0;
        // Checks display class subkeys 0000 to 0007 and keeps the largest memory size among
        // non-software adapters.
        for (var i = 0; i < 8; i++)
        {
            var key = $@"{display}\{i:0000}";
            if (RegistryHelper.GetValue(key, "DriverDesc") is not string desc || desc.Length == 0
                || SystemInfo.IsSoftwareDisplayAdapter(key, desc))
            {
                continue;
            }

            var qw = RegistryHelper.GetValue(key, "HardwareInformation.qwMemorySize");
            // The size may be stored as a QWORD, a DWORD, or binary of 8 or 4 bytes. When it
            // yields 0, the 32-bit MemorySize value is tried.
            ulong bytes = qw switch { long l => (ulong)l, byte[] raw when raw.Length >= 8 => BitConverter.ToUInt64(raw, 0),
                byte[] raw when raw.Length >= 4 => BitConverter.ToUInt32(raw, 0), int small => (uint)small, _ => 0 };
            if (bytes == 0)
            {
                bytes = RegistryHelper.GetValue(key, "HardwareInformation.MemorySize") is int s ? (uint)s : 0;
            }

            best = Math.Max(best, bytes);
        }

        // Null when no adapter reported a nonzero size.
        return best > 0 ? best : null;
    }

    internal MonitorSample Sample()
    {
        lock (_gate)
        {
            double? cpu = null, ghz = null, gpu = null;
            int? processes = null;
            ulong? vramUsed = null;
            List<double> cores = [];

            // If collection fails, the CPU and GPU fields stay null and the core list stays empty,
            // but memory is still filled in below.
            if (_query != IntPtr.Zero && PdhCollectQueryData(_query) == 0)
            {
                cpu = Read(_cpuTotal);
                if (Read(_cpuPerformance, noCap: true) is { } perf && _baseMhz > 0)
                {
                    // Performance can exceed 100, hence noCap. For example, 3000 MHz at 120 gives
                    // 3000 × 120 / 100 / 1000 = 3.6 GHz.
                    ghz = _baseMhz * perf / 100.0 / 1000.0;
                }

                processes = Read(_processes) is { } p ? (int)p : null;
                // Drops aggregate instances whose names contain "_Total" and orders cores by
                // CoreIndex. Each value is clamped to 0–100 because ReadArray requests uncapped
                // percentages.
                cores = ReadArray(_cpuCores)
                    .Where(item => !item.Name.Contains("_Total", StringComparison.Ordinal))
                    .OrderBy(item => CoreIndex(item.Name))
                    .Select(item => Math.Clamp(item.Value, 0, 100))
                    .ToList();
                gpu = GpuUsage();
                vramUsed = VramUsage();
            }

            ulong used = 0, total = 0;
            double memory = 0;
            if (Native.GetMemoryStatus() is { } m)
            {
                total = m.TotalPhys;
                // With 16 GB total and 4 GB available, used is 12 GB and memory is 75.
                used = m.TotalPhys - m.AvailPhys;
                memory = total > 0 ? used * 100.0 / total : 0;
            }

            return new MonitorSample(cpu, ghz, cores, processes, used, total, memory, gpu, vramUsed);
        }
    }

    /// <summary>
    /// Serialises Sample and Dispose so the query cannot be closed during a read.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>GPU engine instances look like
    /// <c>pid_123_luid_0x00000000_0x0000AAAA_phys_0_eng_3_engtype_3D</c>. Utilisation is summed
    /// across processes per engine (the part between <c>_luid_</c> and <c>_engtype_</c>), and the
    /// busiest engine is reported.</summary>
    private double? GpuUsage()
    {
        if (_gpuEngines == IntPtr.Zero)
        {
            return null;
        }

        var items = ReadArray(_gpuEngines);
        if (items.Count == 0)
        {
            return null;
        }

        Dictionary<string, double> byAdapter = [];
        foreach (var (name, value) in items)
        {
            var luid = name.IndexOf("_luid_", StringComparison.Ordinal);
            var eng = name.IndexOf("_engtype_", StringComparison.Ordinal);
            if (luid < 0 || eng < luid)
            {
                continue;
            }

            // The key runs from "_luid_" up to "_engtype_", so it includes the phys and eng parts
            // and sums one engine across process ids. For example, two processes at 40 and 25 on
            // eng_3 give 65.
            var adapter = name[luid..eng];
            byAdapter[adapter] = byAdapter.GetValueOrDefault(adapter) + value;
        }

        // Returns 0 when instances exist but none match the name pattern. The sum is clamped
        // because totals across processes can pass 100.
        return byAdapter.Count == 0 ? 0 : Math.Clamp(byAdapter.Values.Max(), 0, 100);
    }

    private ulong? VramUsage()
    {
        if (_gpuMemory == IntPtr.Zero)
        {
            return null;
        }

        var items = ReadArray(_gpuMemory, large: true);
        // Reports the highest dedicated usage of any adapter instance, in bytes, read through the
        // large-integer format.
        return items.Count == 0 ? null : (ulong)items.Max(item => item.Value);
    }

    private static int CoreIndex(string instance)
    {
        // "0,5" yields 5, and a name without a comma is parsed whole. Names that do not parse sort
        // last.
        var comma = instance.IndexOf(',');
        return int.TryParse(comma < 0 ? instance : instance[(comma + 1)..], out var n)
            ? n : int.MaxValue;
    }

    private nint Add(string path)
    {
        if (_query == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        // The English path is used, so the counter names work whatever the system display
        // language.
        var status = PdhAddEnglishCounter(_query, path, IntPtr.Zero, out var counter);
        if (status != 0)
        {
            Logger.Warn($"SystemMonitor: counter unavailable {path} (0x{status:X8})");
            return IntPtr.Zero;
        }

        return counter;
    }

    /// <summary>
    /// These are PDH formatting flags. MoreData is the status returned when only the required
    /// buffer size is being queried.
    /// </summary>
    private const uint FormatDouble = 0x00000200;
    private const uint FormatLarge = 0x00000400;
    private const uint FormatNoCap100 = 0x00008000;
    private const uint MoreData = 0x800007D2;

    private static double? Read(nint counter, bool noCap = false)
    {
        if (counter == IntPtr.Zero)
        {
            return null;
        }

        var status = PdhGetFormattedCounterValue(
            counter, FormatDouble | (noCap ? FormatNoCap100 : 0), out _, out var value);
        // Null when the call fails or the counter's own status is not zero.
        return status != 0 || value.Status != 0 ? null : value.Double;
    }

    private static List<(string Name, double Value)> ReadArray(nint counter, bool large = false)
    {
        List<(string Name, double Value)> result = [];
        if (counter == IntPtr.Zero)
        {
            return result;
        }

        // Large format is used for byte counts. Percentages use double format without the 100 cap,
        // and callers clamp them.
        var format = large ? FormatLarge : FormatDouble | FormatNoCap100;
        uint size = 0;
        // The first call passes no buffer, only to learn the size. Any status other than MoreData
        // means there is nothing to read.
        var status = PdhGetFormattedCounterArray(counter, format, ref size, out var count, IntPtr.Zero);
        if (status != MoreData || size == 0)
        {
            return result;
        }

        // The buffer holds the items and the strings their Name pointers refer to, so names are
        // read before it is freed.
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            status = PdhGetFormattedCounterArray(counter, format, ref size, out count, buffer);
            if (status != 0)
            {
                return result;
            }

            var itemSize = Marshal.SizeOf<CounterItem>();
            for (var i = 0; i < count; i++)
            {
                var entry = Marshal.PtrToStructure<CounterItem>(buffer + i * itemSize);
                // Instances with a nonzero status are skipped rather than reported as zero.
                if (entry.Value.Status != 0)
                {
                    continue;
                }

                var name = Marshal.PtrToStringUni(entry.Name) ?? string.Empty;
                result.Add((name, large ? entry.Value.Large : entry.Value.Double));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return result;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_query != IntPtr.Zero)
            {
                PdhCloseQuery(_query);
            }

            // Zeroing makes a repeated Dispose harmless and makes later Samples skip counter
            // reads.
            _query = IntPtr.Zero;
        }
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(
        nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(
        nint counter, uint format, out uint type, out CounterValue value);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArray(
        nint counter, uint format, ref uint bufferSize, out uint itemCount, nint itemBuffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);

    /// <summary>
    /// Mirrors the native formatted value: status at offset 0, and the double and long sharing
    /// offset 8 as a union.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct CounterValue
    {
        [FieldOffset(0)]
        internal uint Status;

        [FieldOffset(8)]
        internal double Double;

        [FieldOffset(8)]
        internal long Large;
    }

    /// <summary>
    /// Mirrors a native array item: a pointer to the instance name followed by its formatted value.
    /// </summary>
    private struct CounterItem
    {
        internal nint Name;

        // Padding to the native 8-byte alignment is supplied by sequential layout.
        internal CounterValue Value;
    }
}
