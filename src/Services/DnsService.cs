using System.Net;
using AldaLor.Core;

namespace AldaLor.Services;

/// One DNS service — a public option the user can put on instead of the router's. Never a
/// third-party binary: all that moves is the address the Internet connection asks when it
/// needs to know where a name points to.
internal sealed record DnsProvider(
    string Id,
    Text Name,
    Text Description,
    string? PrimaryV4,
    string? SecondaryV4,
    string? PrimaryV6 = null,
    string? SecondaryV6 = null)
{
    /// <summary>
    /// Only the IPv4 primary decides whether the provider means "automatic". A provider with IPv6
    /// addresses but no IPv4 primary would still be treated as DHCP.
    /// </summary>
    internal bool IsAutomatic => PrimaryV4 is null;
}

/// The adapters a change of DNS is addressed to.
internal sealed record DnsLinks(
    IReadOnlyList<string> Real,
    IReadOnlyList<string> Vpn,
    IReadOnlyList<string> Virtual)
{
    /// True when the only adapters Windows shows are VPN/virtual ones: the Internet
    /// connection is down, and the page has to say so rather than saying DNS was set.
    internal bool OnlyVpnOrVirtual => Real.Count == 0 && Vpn.Count + Virtual.Count > 0;

    /// <summary>
    /// Both lists are only reported back to the user; nothing in this class changes their DNS.
    /// </summary>
    internal IReadOnlyList<string> LeftAlone => [.. Vpn, .. Virtual];
}

/// The DNS swap, and nothing else: no service starts, stops or reconfigures itself —
/// it is the user's resolver, replaced once, with how to put the router's back.
///
/// Adapters are told apart by what Windows says they are, never by a name match alone:
/// pointing the connection at a VPN's resolver, or at Hyper-V's DNS proxy, would hide
/// every site the week after. Only real, connected interfaces get the swap; the rest
/// of the list routes itself the way it always did, and the snapshot in the history is
/// what `Restore` puts back, interface by interface.
internal static class DnsService
{
    /// IANA interface types, as Windows reports them.
    private const int IfEthernet = 6;
    private const int IfPpp = 23;
    private const int IfLoopback = 24;
    private const int IfSlip = 28;
    private const int IfProgramVirtual = 53;
    private const int IfWifi = 71;
    private const int IfTunnel = 131;
    // 243/244 are mobile broadband (WWAN) modems.
    private const int IfMobile = 243;
    private const int IfMobile2 = 244;
    private const int MediumBluetooth = 10;

    // Technologies that are not a connection to the Internet even when they have a
    // medium and report up.
    private static readonly string[] NotAConnection =
        ["loopback", "teredo", "6to4", "isatap", "ip-https"];

    // Names the ARP medium cannot tell apart from the real thing: virtual switches and
    // adapters, Docker, Hyper-V, VirtualBox, VPN and tunnel clients. Pointing the
    // Internet connection at any of these would have it ask a simulated switch.
    private static readonly string[] VpnNames =
        [
            "vpn", "tunnel", "wireguard", "wintun", "tap-", "openvpn", "mullvad",
            "nordlynx", "proton", "tailscale", "zerotier", "hamachi", "warp", "windscribe",
            "surfshark", "anyconnect", "fortinet", "forticlient", "globalprotect", "pangp",
            "softether", "wan miniport",
        ];

    private static readonly string[] VirtualNames =
        [
            "hyper-v virtual", "vethernet", "virtual switch", "vmware virtual", "vmnet",
            "virtualbox", "wi-fi direct virtual", "bluetooth", "docker",
        ];

    /// DNS services offered on the radio list: the router's own first (what Windows does
    /// by default), then the public services with the fewest surprises. Never a third-party
    /// binary: all that moves is the address Windows asks when it wants to know where a
    /// name points.
    internal static IReadOnlyList<DnsProvider> Providers { get; } =
    [
        new("auto", new("Automatic (your router's)", "Automático (o do seu roteador)"),
            new("The router chooses. This is how Windows comes.", "O roteador escolhe. É como o Windows vem."),
            null, null),
        new("cloudflare", new("Cloudflare", "Cloudflare"),
            new("1.1.1.1 — fast, and doesn't keep track of what you visit.", "1.1.1.1 — rápido, e não guarda por onde você anda."),
            "1.1.1.1", "1.0.0.1", "2606:4700:4700::1111", "2606:4700:4700::1001"),
        new("google", new("Google", "Google"),
            new("8.8.8.8 — reliable, works anywhere in the world.", "8.8.8.8 — confiável, funciona em qualquer lugar do mundo."),
            "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844"),
        new("quad9", new("Quad9", "Quad9"),
            new("9.9.9.9 — blocks sites known for scams and viruses.", "9.9.9.9 — bloqueia sites conhecidos por golpe e vírus."),
            "9.9.9.9", "149.112.112.112", "2620:fe::fe", "2620:fe::9"),
        new("adguard", new("AdGuard", "AdGuard"),
            new("94.140.14.14 — blocks ads and the trackers that follow you around.", "94.140.14.14 — bloqueia anúncios e quem fica te seguindo pelos sites."),
            "94.140.14.14", "94.140.15.15", "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff"),
        new("opendns", new("OpenDNS", "OpenDNS"),
            new("208.67.222.222 — can also block kinds of sites, if you set it up.", "208.67.222.222 — também bloqueia tipos de site, se você configurar."),
            "208.67.222.222", "208.67.220.220", "2620:119:35::35", "2620:119:53::53"),
    ];

    // ----- how Windows tells the interfaces apart ------------------------------

    internal static LinkKind Classify(NetLink link)
    {
        // Down links, filter drivers and loopback never receive DNS, whatever their name says.
        if (!link.Up || link.Filter || link.IfType == IfLoopback)
        {
            return LinkKind.None;
        }
        string name = (link.Name + " | " + link.Description).ToLowerInvariant();
        // Name and description are joined and lowercased, so a keyword matches in either one. For
        // example, "Ethernet 2 | Intel(R) Ethernet" is checked as "ethernet 2 | intel(r)
        // ethernet".
        if (NotAConnection.Any(name.Contains))
        {
            return LinkKind.None;
        }
        // The VPN check comes before the physical check: a VPN client that reports hardware
        // Ethernet is still classed as VPN.
        if (link.IfType is IfPpp or IfSlip or IfProgramVirtual or IfTunnel || VpnNames.Any(name.Contains))
        {
            return LinkKind.Vpn;
        }
        // Bluetooth PAN reports as Ethernet, so the physical medium is what keeps it from being
        // treated as real.
        bool physical = link.Hardware && link.PhysicalMedium != MediumBluetooth
            && link.IfType is IfEthernet or IfWifi or IfMobile or IfMobile2;
        // A physical-looking adapter can still be a virtual switch's vEthernet, so a match on a
        // virtual name overrides the hardware flag.
        if (!physical || VirtualNames.Any(name.Contains))
        {
            return LinkKind.Virtual;
        }
        return LinkKind.Real;
    }

    internal static DnsLinks Links()
    {
        // Matching by interface index comes first. The name match is only a fallback for rows
        // whose index does not appear among the native links.
        var nativeLinks = Native.NetLinks();
        // Windows' own line for line: index, metric, MTU, state, name. Only names
        // that resolve to a real, connected NetLink drive a change.
        string show = CommandRunner.Run("netsh.exe", "interface ipv4 show interfaces", 60_000).Output;
        var real = new List<string>();
        var vpn = new List<string>();
        var virt = new List<string>();
        // The netsh name is the one kept, not the native one, because the later `set dnsservers
        // name=...` commands are addressed by it.
        foreach (var (index, name) in ParseInterfaceRows(show))
        {
            var link = nativeLinks.FirstOrDefault(l => l.Index == index && !l.Filter)
                ?? nativeLinks.FirstOrDefault(l => !l.Filter && l.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A row with no native counterpart gets no classification, so it is never changed.
            if (link is null)
            {
                continue;
            }
            switch (Classify(link))
            {
                case LinkKind.Real: real.Add(name); break;
                case LinkKind.Vpn: vpn.Add(name); break;
                case LinkKind.Virtual: virt.Add(name); break;
            }
        }
        return new DnsLinks(real, vpn, virt);
    }

    /// `netsh interface ipv4 show interfaces`, its only the rows that have index, metric,
    /// MTU, state and name — columns separated by spaces, the name being the whole rest
    /// of the line (it can have spaces).
    internal static IReadOnlyList<(int Index, string Name)> ParseInterfaceRows(string output)
    {
        var rows = new List<(int, string)>();
        foreach (string raw in output.Split('\n'))
        {
            // The split stops at 5 cells, so a name with spaces stays whole in the last cell.
            // Header and dash lines fail the integer check on the first cell and are dropped.
            string[] cells = raw.Trim().Split([' '], 5, StringSplitOptions.RemoveEmptyEntries);
            if (cells.Length >= 5 && int.TryParse(cells[0], out int index))
            {
                rows.Add((index, cells[4].Trim()));
            }
        }
        return rows;
    }

    internal static DnsState Look()
    {
        var links = Links();
        // With no real adapter, or no usable IPv4 server found, the state reads "DHCP".
        string primary = "DHCP";
        bool dhcp = true;
        if (links.Real.Count > 0)
        {
            foreach (var line in Snapshot(links.Real).Split('\n'))
            {
                var cells = line.Split('\t');
                // Only IPv4 rows are read, and the first adapter with a usable address wins.
                if (cells.Length >= 4 && cells[0] == "ipv4")
                {
                    var first = cells[3].Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .FirstOrDefault(a => !a.StartsWith("127."));
                    if (first is not null)
                    {
                        primary = first;
                        dhcp = cells[2] == "dhcp";
                        break;
                    }
                }
            }
        }
        return new DnsState(links, primary, dhcp);
    }

    /// Puts the Internet connection on the service the user picked, and leaves the VPN
    /// and virtual adapters alone. Returns the adapters it changed.
    internal static DnsOutcome Apply(DnsProvider provider)
    {
        var links = Links();
        var real = links.Real;
        if (real.Count == 0)
        {
            Logger.Info($"DNS not changed: no real connection is up (VPN/virtual left alone: {links.Vpn.Count + links.Virtual.Count})");
            return new DnsOutcome([], links);
        }
        // The snapshot is taken before any netsh change, so Undo puts back the settings as they
        // were, not the new ones.
        string snapshot = Snapshot(real);
        foreach (string adapter in real)
        {
            if (provider.IsAutomatic)
            {
                // Choosing automatic resets both IPv4 and IPv6 to DHCP.
                CommandRunner.Run("netsh.exe", $"interface ipv4 set dnsservers name=\"{adapter}\" source=dhcp", 60_000);
                CommandRunner.Run("netsh.exe", $"interface ipv6 set dnsservers name=\"{adapter}\" source=dhcp", 60_000);
                continue;
            }
            // `set ... primary` replaces the whole list, and the secondary is then added at index
            // 2. Reversing these two steps would wipe the secondary.
            CommandRunner.Run("netsh.exe", $"interface ipv4 set dnsservers name=\"{adapter}\" static {provider.PrimaryV4} primary", 60_000);
            if (!string.IsNullOrEmpty(provider.SecondaryV4))
            {
                CommandRunner.Run("netsh.exe", $"interface ipv4 add dnsservers name=\"{adapter}\" {provider.SecondaryV4} index=2", 60_000);
            }
            // A provider without IPv6 addresses leaves the adapter's IPv6 DNS untouched.
            if (!string.IsNullOrEmpty(provider.PrimaryV6))
            {
                CommandRunner.Run("netsh.exe", $"interface ipv6 set dnsservers name=\"{adapter}\" static {provider.PrimaryV6} primary", 60_000);
                if (!string.IsNullOrEmpty(provider.SecondaryV6))
                {
                    CommandRunner.Run("netsh.exe", $"interface ipv6 add dnsservers name=\"{adapter}\" {provider.SecondaryV6} index=2", 60_000);
                }
            }
        }
        // Flushing the resolver cache makes the new servers answer at once, instead of old cached
        // entries being used until they expire.
        FlushCache();
        Logger.Info($"DNS set to {provider.Id} on {real.Count} adapter(s); VPN/virtual left alone: {links.Vpn.Count + links.Virtual.Count}");
        string changed = string.Join(", ", real);
        // Only VPN adapters are named in the history text. Virtual adapters are left out of it,
        // though they are left alone too.
        string kept = string.Join(", ", links.Vpn);
        HistoryService.Record(
            "dns",
            new Text("DNS: " + provider.Name.En, "DNS: " + provider.Name.Pt),
            kept.Length == 0
                ? new Text($"On {changed}.", $"Em {changed}.")
                : new Text($"On {changed}. The VPN ({kept}) was left as it was.",
                    $"Em {changed}. A VPN ({kept}) ficou como estava."),
            snapshot.Length > 0 ? new Dictionary<string, string> { ["snapshot"] = snapshot } : null);
        return new DnsOutcome(real, links);
    }

    /// What each adapter's DNS is at this moment, as the history keeps it: one line per
    /// family per adapter — family, adapter, DHCP or not, addresses.
    internal static string Snapshot(IReadOnlyList<string> interfaces)
    {
        var lines = new List<string>();
        foreach (string family in new[] { "ipv4", "ipv6" })
        {
            lines.AddRange(ParseDnsServers(family, CommandRunner.Run("netsh.exe", $"interface {family} show dnsservers", 60_000).Output, interfaces));
        }
        return string.Join("\n", lines);
    }

    /// `netsh interface ipv4 show dnsservers`, which had this exact shape: each interface's
    /// header in quotes, a DHCP-or-not line, and the addresses indented underneath — the
    /// label before a colon trimmed off.
    internal static IReadOnlyList<string> ParseDnsServers(string family, string output, IReadOnlyList<string> interfaces)
    {
        var lines = new List<string>();
        string? current = null;
        var dhcp = false;
        var servers = new List<string>();
        void Flush()
        {
            if (current is not null && interfaces.Contains(current))
            {
                lines.Add($"{family}\t{current}\t{(dhcp ? "dhcp" : "static")}\t{string.Join(",", servers)}");
            }
        }
        foreach (var line in output.Split('\n'))
        {
            string raw = line.TrimEnd('\r');
            if (raw.Trim().Length == 0)
            {
                continue;
            }
            int quote = raw.IndexOf('"');
            // A header is an unindented line with a pair of quotes. The interface name is taken
            // from between the first and the last quote.
            if (!char.IsWhiteSpace(raw[0]) && quote >= 0 && raw.LastIndexOf('"') > quote)
            {
                Flush();
                current = raw[(quote + 1)..raw.LastIndexOf('"')];
                dhcp = false;
                servers.Clear();
                continue;
            }
            // Any line mentioning DHCP, in any letter case, marks the current interface as DHCP.
            if (raw.Contains("DHCP", StringComparison.OrdinalIgnoreCase))
            {
                dhcp = true;
            }
            string token = raw.Trim();
            int colon = raw.IndexOf(':');
            // A bare address is taken as it is. Otherwise the text after the first colon is tried,
            // which would split an IPv6 address, so bare addresses are tested first.
            string address = IPAddress.TryParse(token, out _)
                ? token
                : (colon < 0 ? token : raw[(colon + 1)..].Trim());
            // A "%zone" suffix is dropped, so a link-local IPv6 server is stored without its
            // scope.
            if (IPAddress.TryParse(address.Split('%')[0], out _))
            {
                servers.Add(address.Split('%')[0]);
            }
        }
        Flush();
        return lines;
    }

    /// Puts back what `Snapshot` said, adapter by adapter — the row's Undo. DHCP goes
    /// back to DHCP; a static set goes back to the addresses it had, primary first.
    internal static bool Restore(string snapshot)
    {
        if (snapshot.Length == 0)
        {
            return false;
        }
        foreach (var line in snapshot.Split('\n'))
        {
            var cells = line.Split('\t');
            if (cells.Length < 4)
            {
                continue;
            }
            string family = cells[0];
            string adapter = cells[1];
            string source = cells[2];
            string[] servers = cells[3].Split(',', StringSplitOptions.RemoveEmptyEntries);
            // Lines with an unknown family, a quote in the adapter name, or anything that is not
            // an IP address are skipped. This stops the text from breaking out of the quoted netsh
            // arguments.
            if (family is not ("ipv4" or "ipv6") || adapter.Contains('"')
                || servers.Any(s => !IPAddress.TryParse(s, out _)))
            {
                continue;
            }
            if (source == "dhcp")
            {
                CommandRunner.Run("netsh.exe", $"interface {family} set dnsservers name=\"{adapter}\" source=dhcp", 60_000);
                continue;
            }
            if (servers.Length == 0)
            {
                // A static entry with no addresses is restored as an empty static list, not as
                // DHCP.
                CommandRunner.Run("netsh.exe", $"interface {family} set dnsservers name=\"{adapter}\" source=static address=none", 60_000);
                continue;
            }
            CommandRunner.Run("netsh.exe", $"interface {family} set dnsservers name=\"{adapter}\" static {servers[0]} primary", 60_000);
            for (int i = 1; i < servers.Length; i++)
            {
                // netsh indexes start at 1, so the server at position i in the array goes to index
                // i + 1.
                CommandRunner.Run("netsh.exe", $"interface {family} add dnsservers name=\"{adapter}\" {servers[i]} index={i + 1}", 60_000);
            }
        }
        FlushCache();
        Logger.Info("DNS restored from history snapshot");
        // The result is true even if every line was skipped or a netsh command failed. Only an
        // empty snapshot returns false.
        return true;
    }

    internal static void FlushCache()
    {
        CommandRunner.Run("ipconfig.exe", "/flushdns", 60_000);
    }

    /// The primary DNS of the router/server, or DHCP... what is there to tell the row
    /// next to what someone is about to change.
    internal static string CurrentPrimary() => Look().Primary;
}
