using System.Diagnostics;

namespace AldaLor.Core;

/// <summary>Notes in the log how long after the start a moment came.</summary>
internal static class PerfLog
{
    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

    internal static void Note(string what) => Logger.Info($"[perf] {SinceStart.ElapsedMilliseconds} ms: {what}");
}
