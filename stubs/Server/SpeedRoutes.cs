// The speed test's endpoints (meta, __down, __up), as SpeedTestService calls them.
using System.Diagnostics;

namespace StubServer;

public sealed partial class Server
{
    partial void AddSpeedRoutes()
    {
        // Where the test runs: this server, seen from the caller.
        _routes["/meta"] = ctx => Reply(ctx, 200, "application/json",
            $"{{\"clientIp\":\"{ctx.Request.RemoteEndPoint?.Address}\",\"city\":\"{Environment.MachineName}\",\"colo\":{{\"iata\":\"LOCAL\"}},\"asOrganization\":\"StubServer\"}}");

        // ?bytes=N sends N random bytes; Server-Timing says how long the server took.
        _routes["/__down"] = ctx =>
        {
            var clock = Stopwatch.StartNew();
            long left = long.TryParse(ctx.Request.QueryString["bytes"], out var n) ? n : 0;
            var buffer = new byte[64 * 1024];
            new Random().NextBytes(buffer);
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = left;
            ctx.Response.AddHeader("Server-Timing", $"cfRequestDuration;dur={clock.Elapsed.TotalMilliseconds:0.000}");
            var output = ctx.Response.OutputStream;
            while (left > 0)
            {
                var count = (int)Math.Min(buffer.Length, left);
                output.Write(buffer, 0, count);
                left -= count;
            }
            ctx.Response.Close();
        };

        // Reads the whole body and says how many bytes came.
        _routes["/__up"] = ctx =>
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = ctx.Request.InputStream.Read(buffer, 0, buffer.Length)) > 0) total += read;
            Reply(ctx, 200, "text/plain", total.ToString());
        };
    }
}
