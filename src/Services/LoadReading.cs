using System.Runtime;

namespace AldaLor.Services;

/// <summary>
/// What the machine looked like: memory, the heaviest process, disk, uptime.
/// </summary>
internal sealed record LoadReading(int MemoryPercent, string HeaviestName, long HeaviestBytes, long DiskFree, long DiskTotal, int UptimeDays);
