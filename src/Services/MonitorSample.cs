using System.Collections.Concurrent;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>One reading of the machine. A nullable figure that is absent means "not measured", never "zero".</summary>
internal sealed record MonitorSample(
    double? CpuPercent,
    double? CpuGhz,
    IReadOnlyList<double> Cores,
    int? Processes,
    ulong RamUsed,
    ulong RamTotal,
    double RamPercent,
    double? GpuPercent,
    ulong? VramUsed);
