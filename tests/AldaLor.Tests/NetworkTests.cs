/*
 * Exercises the DNS and speed-test services in the environment TestHost sets up: its PATH, its
 * state folder, and a local Server that this class starts once. The static Speed field starts that
 * Server as soon as the class is first used, so its address is already in ALDALOR_SPEEDTEST_URL
 * before any test calls SpeedTestService. The DNS test applies a provider, reads it back through
 * Look and Snapshot, checks the saved state file, and then applies the automatic provider again.
 * The classification test passes hand-built NetLink values straight to Classify.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using AldaLor.Core;
using AldaLor.Services;
using StubServer;

namespace AldaLor.Tests;

[Collection("settings")]
public class NetworkTests : TestHost
{
    /// <summary>
    /// The Server is kept in a static field, so it stays up for every test in the class.
    /// </summary>
    private static readonly Server Speed = StartSpeedServer();

    /// <summary>The stand-in on a free port; SpeedTestService reads its address once, so it is set before first use.</summary>
    private static Server StartSpeedServer()
    {
        // Port 0 lets the OS pick a free port. The listener is stopped at once so the Server can
        // bind that same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new Server(port);
        server.Start();
        // The trailing slash is trimmed, so a BaseUrl with or without a final '/' gives the same
        // value.
        Environment.SetEnvironmentVariable("ALDALOR_SPEEDTEST_URL", server.BaseUrl.TrimEnd('/'));
        return server;
    }

    [Fact]
    public void ProviderIsAppliedAndReadBackThenAutomaticAgain()
    {
        var links = DnsService.Links();
        Assert.NotEmpty(links.Real);

        var outcome = DnsService.Apply(DnsService.Providers.First(p => p.Id == "cloudflare"));
        Assert.Equal(links.Real, outcome.Changed);
        var state = DnsService.Look();
        Assert.Equal("1.1.1.1", state.Primary);
        Assert.False(state.Automatic);
        Assert.Equal("cloudflare", state.Provider?.Id);
        // Snapshot lines are tab-separated: family, adapter name, mode, then the servers joined by
        // commas. The first real link must carry both addresses as static.
        Assert.Contains("ipv4\t" + links.Real[0] + "\tstatic\t1.1.1.1,1.0.0.1", DnsService.Snapshot(links.Real));
        // The ALDALOR_STATE folder is the one TestHost chose for this run.
        Assert.Contains("\"flushed\"", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("ALDALOR_STATE")!, "dns.json")));

        DnsService.Apply(DnsService.Providers.First(p => p.IsAutomatic));
        Assert.True(DnsService.Look().Automatic);
    }

    [Fact]
    public void OnlyRealConnectedAdaptersAreTheConnection()
    {
        Assert.Equal(LinkKind.Real, DnsService.Classify(new NetLink(7, "Wi-Fi", "Intel(R) Wi-Fi 6 AX201", 71, 9, true, false, true)));
        // A VPN that says it is hardware Ethernet, a virtual switch on a real card, a link that is down.
        Assert.Equal(LinkKind.Vpn, DnsService.Classify(new NetLink(8, "Ethernet 3", "WireGuard Tunnel", 6, 0, true, false, true)));
        Assert.Equal(LinkKind.Virtual, DnsService.Classify(new NetLink(9, "vEthernet (Default Switch)", "Hyper-V Virtual Ethernet Adapter", 6, 0, true, false, true)));
        // Unlike the three links above, this one has false as its last flag, and the result is
        // None.
        Assert.Equal(LinkKind.None, DnsService.Classify(new NetLink(10, "Ethernet", "Realtek PCIe GbE", 6, 0, true, false, false)));
    }

    [Fact]
    public async Task SpeedTestAgainstTheStandInMeasuresPingDownloadAndUpload()
    {
        // The progress callback drops every sample, so only the returned result is checked.
        var result = await SpeedTestService.RunAsync(new Progress<SpeedSample>(_ => { }), CancellationToken.None);

        Assert.Null(result.Error);
        Assert.True(result.PingMs > 0);
        Assert.True(result.DownloadMbps > 0);
        Assert.True(result.UploadMbps > 0);
        Assert.Contains("LOCAL", result.Server);
    }

    [Fact]
    public async Task ACancelledSpeedTestSaysCancelled()
    {
        // The token fires after two seconds. The run then returns a result with the error text
        // cancelled and a download rate of zero, and it does not throw.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var result = await SpeedTestService.RunAsync(new Progress<SpeedSample>(_ => { }), cancel.Token);
        Assert.Equal("cancelled", result.Error);
        Assert.Equal(0, result.DownloadMbps);
    }
}
