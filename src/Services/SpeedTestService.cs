/*
 * Runs a command-line network speed test against a speed-test HTTP service whose base URL can be
 * overridden by an environment variable. RunAsync drives the phases in a fixed order: read server
 * metadata, measure latency, then download and upload throughput, reporting each step through the
 * caller's progress sink. Every request goes through one shared HttpClient. The throughput phases
 * start several concurrent worker loops that add bytes to a single counter with Interlocked, while
 * a 200 ms sampling loop turns that counter into a live rate and a final average. Failures and
 * cancellation are turned into a SpeedResult carrying a message instead of being thrown.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>
/// Browser-free speed test against Cloudflare's public speed endpoints (meta, __down and __up).
/// </summary>
internal static class SpeedTestService
{
    /// <summary>
    /// Paths such as "/meta" are appended to this value verbatim, so an override is used as given.
    /// </summary>
    private static readonly string Base = Environment.GetEnvironmentVariable("ALDALOR_SPEEDTEST_URL") ?? "https://speed.cloudflare.com";
    private const int DownloadChunk = 25_000_000;   // bytes per /__down request
    private const int UploadChunk = 8_000_000;      // bytes per /__up POST

    /// <summary>
    /// One client shared by every phase and worker, so connections opened during warmup and ping
    /// are reused by the throughput streams.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        // Eight connections per server leaves room for the four download or three upload streams
        // to run in parallel instead of queuing.
        var handler = new HttpClientHandler
        {
            MaxConnectionsPerServer = 8,
            AutomaticDecompression = DecompressionMethods.None,   // raw byte volume must match /__down
        };
        // No client timeout: each long transfer is ended by the phase's cancellation token
        // instead.
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 AldaLor");
        client.DefaultRequestHeaders.Referrer = new Uri("https://speed.cloudflare.com/");
        return client;
    }

    /// <summary>
    /// Phases run strictly one after another, so download and upload never compete for bandwidth. A
    /// successful run is reported as Done with fraction 1 before the achievement and assistant
    /// hooks see the result.
    /// </summary>
    internal static async Task<SpeedResult> RunAsync(IProgress<SpeedSample> progress, CancellationToken token)
    {
        try
        {
            progress.Report(new SpeedSample(SpeedPhase.Connecting, 0, 0));
            var (server, provider) = await ReadMetaAsync(token);
            var (ping, jitter) = await MeasureLatencyAsync(progress, token);
            var download = await MeasureAsync(SpeedPhase.Download, TimeSpan.FromSeconds(9), 4, progress, token);
            var upload = await MeasureAsync(SpeedPhase.Upload, TimeSpan.FromSeconds(8), 3, progress, token);
            progress.Report(new SpeedSample(SpeedPhase.Done, 0, 1));
            Logger.Info($"Speed test: ping {ping:0} ms, jitter {jitter:0.0} ms, down {download:0.0} Mbps, up {upload:0.0} Mbps via {server}");
            var result = new SpeedResult(ping, jitter, download, upload, server, provider, null);
            AchievementService.NoteSpeedTest();
            AssistantService.ReactToSpeed(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation yields an all-zero result whose last field is "cancelled" rather than
            // propagating.
            return new SpeedResult(0, 0, 0, 0, string.Empty, string.Empty, "cancelled");
        }
        catch (Exception ex)
        {
            Logger.Error("SpeedTestService.RunAsync", ex);
            return new SpeedResult(0, 0, 0, 0, string.Empty, string.Empty, ex.Message);
        }
    }

    /// <summary>City and colo code merged into one location string, plus the provider label.</summary>
    private static async Task<(string Server, string Provider)> ReadMetaAsync(CancellationToken token)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, Base + "/meta");
            using var response = await Client.SendAsync(request, token);
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = doc.RootElement;
            var city = root.TryGetProperty("city", out var c) ? c.GetString() ?? string.Empty : string.Empty;
            var iata = root.TryGetProperty("colo", out var colo) && colo.ValueKind == JsonValueKind.Object
                && colo.TryGetProperty("iata", out var i) ? i.GetString() ?? string.Empty : string.Empty;
            var provider = root.TryGetProperty("asOrganization", out var asOrg) ? asOrg.GetString() ?? string.Empty : string.Empty;
            // Both parts present gives "Oslo (OSL)"; if only one is present, that part alone is
            // used, and neither gives an empty string.
            return ((city.Length > 0 && iata.Length > 0) ? $"{city} ({iata})" : city + iata, provider);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warn("Speed test meta unavailable: " + ex.Message);
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// RTT and RTTVar from the Server-Timing header, falling back to the measured
    /// round trip minus the server's own processing time. The first 0-byte GET only
    /// warms the connection.
    /// </summary>
    private static async Task<(double Ping, double Jitter)> MeasureLatencyAsync(IProgress<SpeedSample> progress, CancellationToken token)
    {
        // Thirteen requests in total: index 0 is the discarded warmup and indexes 1 to 12 are
        // kept.
        const int count = 12;
        var samples = new List<double>(count);
        var jitters = new List<double>(count);
        for (var i = 0; i <= count; i++)
        {
            var clock = Stopwatch.StartNew();
            // ResponseHeadersRead stops the clock once headers arrive, and the body is empty
            // anyway.
            using var response = await Client.GetAsync(Base + "/__down?bytes=0", HttpCompletionOption.ResponseHeadersRead, token);
            clock.Stop();
            if (i == 0) continue;           // the warmup fetch
            var timing = response.Headers.TryGetValues("Server-Timing", out var values) ? string.Join(",", values) : string.Empty;
            double ms;
            if (ReadMicros(timing, "rtt") is { } m)
            {
                ms = m / 1000.0;
                // RTTVar feeds jitter only when rtt came from the header too.
                if (ReadMicros(timing, "rtt_var") is { } v) jitters.Add(v / 1000.0);
            }
            else
            {
                // Subtracting the server's reported processing time leaves mostly network time;
                // with 9.0 ms elapsed and cf durations of 2.5 and 1.5, the sample is 5.0 ms, and
                // it never drops below 1 ms.
                ms = Math.Max(clock.Elapsed.TotalMilliseconds - ServerMillis(timing), 1);
            }
            samples.Add(ms);
            // Fraction runs from 1/12 up to 12/12 because the warmup iteration never reports.
            progress.Report(new SpeedSample(SpeedPhase.Ping, ms, i / (double)count));
        }
        var ping = Median(samples);
        // Median RTTVar when the header gave it, otherwise the median difference between successive samples.
        var jitter = jitters.Count > 0 ? Median(jitters) : Median(samples.Zip(samples.Skip(1), (a, b) => Math.Abs(a - b)).ToList());
        return (ping, jitter);
    }

    /// <summary>
    /// For an even count the upper middle is taken: 12 values sorted give element 6, the seventh
    /// smallest. An empty list yields 0.
    /// </summary>
    private static double Median(IReadOnlyList<double> values) =>
        values.Count == 0 ? 0 : values.OrderBy(static v => v).ElementAt(values.Count / 2);

    /// <summary>Reads one microsecond field ("rtt=12345") out of the Server-Timing value.</summary>
    private static double? ReadMicros(string timing, string name)
    {
        // The value must be a run of digits right after "?" or "&" and the name; a missing field
        // returns null so the caller falls back.
        var match = Regex.Match(timing, "[?&]" + name + @"=(\d+)");
        return match.Success && double.TryParse(match.Groups[1].Value, out var micros) ? micros : null;
    }

    /// <summary>Sums the server's own processing time, so it never counts against the measured network latency.</summary>
    private static double ServerMillis(string timing)
    {
        // Every entry whose name starts with "cf" contributes its dur value, parsed with the
        // invariant culture; unparsable values count as 0, and a header without such entries gives
        // 0.
        return Regex.Matches(timing, @"cf\w+;dur=([\d.]+)").Cast<Match>().Sum(m =>
            double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ms) ? ms : 0);
    }

    /// <summary>
    /// Keeps several streams busy for a fixed time, reporting the rate over a rolling
    /// 1 s window; the result is the average rate after the first second of ramp-up.
    /// </summary>
    private static async Task<double> MeasureAsync(SpeedPhase phase, TimeSpan duration, int streams,
        IProgress<SpeedSample> progress, CancellationToken token)
    {
        long bytes = 0;
        var clock = Stopwatch.StartNew();

        // A linked source lets the phase stop its own workers without cancelling the caller's
        // token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var workers = Enumerable.Range(0, streams).Select(_ => phase == SpeedPhase.Download
            ? DownloadLoopAsync(n => Interlocked.Add(ref bytes, n), stop.Token)
            : UploadLoopAsync(n => Interlocked.Add(ref bytes, n), stop.Token)).ToArray();

        var window = new Queue<(double Seconds, long Bytes)>();
        long warmBytes = 0;
        double warmSeconds = 0;

        while (clock.Elapsed < duration)
        {
            // Sampling every 200 ms; the caller's token here makes cancellation end the phase at
            // once.
            await Task.Delay(200, token);
            var now = clock.Elapsed.TotalSeconds;
            var total = Interlocked.Read(ref bytes);

            // The first sample at or after 1 s marks the end of ramp-up; bytes before it are
            // excluded from the final figure. If duration is under 1 s it stays 0 and the whole
            // run is averaged.
            if (warmSeconds == 0 && now >= 1) { warmSeconds = now; warmBytes = total; }

            window.Enqueue((now, total));
            while (window.Count > 1 && now - window.Peek().Seconds > 1.0) window.Dequeue();
            var (oldTime, oldBytes) = window.Peek();
            // Example: 12,500,000 bytes between samples 1.0 s apart gives 12,500,000 × 8 / 1.0 /
            // 1,000,000 = 100 Mbps. Gaps under 50 ms report 0.
            var rate = now - oldTime > 0.05 ? (total - oldBytes) * 8.0 / (now - oldTime) / 1_000_000.0 : 0;
            progress.Report(new SpeedSample(phase, rate, now / duration.TotalSeconds));
        }

        stop.Cancel();
        // A worker cancelled during its retry delay ends with OperationCanceledException, which
        // WhenAll rethrows; it is swallowed here.
        try { await Task.WhenAll(workers); } catch { /* workers exit on cancellation */ }

        var warmedSeconds = clock.Elapsed.TotalSeconds - warmSeconds;
        var warmedBytes = Interlocked.Read(ref bytes) - warmBytes;
        // Bytes still counted after the loop are included, and the elapsed time runs to the point
        // after all workers stopped.
        return warmedSeconds > 0 ? warmedBytes * 8.0 / warmedSeconds / 1_000_000.0 : 0;
    }

    private static async Task DownloadLoopAsync(Action<long> add, CancellationToken token)
    {
        var buffer = new byte[81920];
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Each request asks for a fixed 25,000,000 bytes; when one finishes the loop
                // simply starts another until stopped.
                using var response = await Client.GetAsync($"{Base}/__down?bytes={DownloadChunk}", HttpCompletionOption.ResponseHeadersRead, token);
                using var stream = await response.Content.ReadAsStreamAsync(token);
                int read;
                while ((read = await stream.ReadAsync(buffer, token)) > 0) add(read);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.Warn("Speed test download stream: " + ex.Message);
                // Waits 300 ms before retrying so a failing endpoint is not hammered.
                await Task.Delay(300, token);
            }
        }
    }

    private static async Task UploadLoopAsync(Action<long> add, CancellationToken token)
    {
        // Random bytes are generated once per worker and resent on every POST.
        var payload = new byte[UploadChunk];
        Random.Shared.NextBytes(payload);
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Bytes are counted while the body is written, before the response arrives.
                using var content = new CountingContent(payload, add);
                using var response = await Client.PostAsync(Base + "/__up", content, token);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Logger.Warn("Speed test upload stream: " + ex.Message);
                await Task.Delay(300, token);
            }
        }
    }

    /// <summary>POST body that counts bytes as they are written to the request stream.</summary>
    private sealed class CountingContent : HttpContent
    {
        private readonly byte[] _payload;
        private readonly Action<long> _onWritten;

        internal CountingContent(byte[] payload, Action<long> onWritten)
        {
            _payload = payload;
            _onWritten = onWritten;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// An 8,000,000-byte payload goes out as 122 full 64 KiB writes plus a final write of 4,608
        /// bytes, each reported right after it completes.
        /// </summary>
        private async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            const int piece = 64 * 1024;
            var sent = 0;
            while (sent < _payload.Length)
            {
                var count = Math.Min(piece, _payload.Length - sent);
                await stream.WriteAsync(_payload.AsMemory(sent, count), token);
                _onWritten(count);
                sent += piece;
            }
        }

        /// <summary>
        /// Always reports the payload size, so requests carry a Content-Length instead of chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _payload.Length; return true; }
    }
}
