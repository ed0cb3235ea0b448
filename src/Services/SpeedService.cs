/*
 * Records for a speed test: the final ping, jitter, throughput and server figures, and per-phase
 * progress samples.
 */
using System.Net.Http.Json;
using AldaLor.Core;
namespace AldaLor.Services;

internal sealed record SpeedResult(
    double PingMs, double JitterMs,
    double DownloadMbps, double UploadMbps,
    string Server, string Provider,
    string Error);

internal sealed record SpeedSample(SpeedPhase Phase, double Value, double Progress);
