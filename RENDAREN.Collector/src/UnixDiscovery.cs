namespace RENDAREN.Collector;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RENDAREN.Network;
using RENDAREN.Server.Protocol;

/// <summary>
/// Every way a unix agent maps its network.
///
/// Two things: who else is on the wire (LLDP), and who is reachable beyond it (SNMP,
/// UPnP, mDNS and the vendor listeners).
/// </summary>
public sealed class UnixDiscovery(ICommandRunner runner)
{
    /// <summary>
    /// How long a capture runs. <c>tcpdump -c 1</c> stops at the first packet; this only
    /// bounds a quiet network. Just past an LLDP announce interval (30 s).
    /// </summary>
    public TimeSpan Listen { get; init; } = TimeSpan.FromSeconds(35);

    /// <summary>Where captured frames are written before they are read back.</summary>
    public string Scratch { get; init; } = Path.GetTempPath();

    /// <summary>
    /// Crawls from the seed addresses over SNMP, trying only the default credentials.
    /// </summary>
    public Func<
        IReadOnlyList<System.Net.IPAddress>, IReadOnlyList<System.Net.IPAddress>,
        CancellationToken, Task<IReadOnlyList<SnmpDevice>>
    > Snmp { get; init; } = (seeds, candidates, stop) =>
        SnmpInventory.CrawlAsync(seeds, new AutoSnmpClient(AutoSnmpClient.Defaults([])),
            candidates: candidates, cancellation: stop);

    /// <summary>Searches for UPnP devices over SSDP, listening three seconds for answers.</summary>
    public Func<IReadOnlyList<System.Net.IPAddress>, CancellationToken,
        Task<IReadOnlyList<UpnpDevice>>> Upnp { get; init; } =
        (addresses, stop) => UpnpDiscovery.SearchAsync(addresses, TimeSpan.FromSeconds(3), stop);

    /// <summary>
    /// LLDP first - it is free and usually running. A capture is the fallback and
    /// needs root. What is seen on every wired link is merged, so this never
    /// reports just one adapter.
    /// </summary>
    public async Task<IReadOnlyList<LinkNeighbor>> NeighborsAsync(
        Collected into, IReadOnlyList<string> wired, bool lldpd, CancellationToken stop)
    {
        // The neighbours lldpd already knows: it is free and it is on.
        CommandResult? queried = null;
        if (lldpd)
        {
            queried = await runner.RunAsync(
                "lldpctl", ["-f", "json0"], TimeSpan.FromSeconds(15), stop);
        }
        if (queried is { ExitCode: 0 } && Unix.Json(queried.Output) is { } parsed)
        {
            var seen = Lldpctl(parsed);
            into.Capabilities.Add(new Capability("network.lldp", CapabilityState.Complete, "lldpd",
                seen.Count == 0 ? "No neighbor announced itself." : null));
            return seen;
        }

        if (wired.Count == 0)
        {
            into.Capabilities.Add(new Capability("network.lldp", CapabilityState.Skipped,
                "tcpdump", "No wired interface is up."));
            return [];
        }

        // A capture is the fallback, one per wired interface.
        var runs = await Task.WhenAll(
            wired.Select(name => CaptureAsync(name, stop)));

        if (runs.All(l => l.Result is null))
        {
            into.Capabilities.Add(new Capability("network.lldp", CapabilityState.NotInstalled,
                "tcpdump", "Neither lldpd nor tcpdump is installed."));
            return [];
        }

        if (runs.All(l => l.Result is { ExitCode: not 0, TimedOut: false }))
        {
            into.Capabilities.Add(new Capability("network.lldp", CapabilityState.NoPermission,
                "tcpdump", "tcpdump could not listen; it needs root."));
            return [];
        }

        var found = LinkLayerDiscovery.Merge(runs.SelectMany(l => l.Neighbors));
        into.Capabilities.Add(new Capability("network.lldp", CapabilityState.Complete, "tcpdump",
            found.Count == 0 ? $"No announcement within {Listen.TotalSeconds:0} seconds." : null));
        return found;
    }

    async Task<(CommandResult? Result, IReadOnlyList<LinkNeighbor> Neighbors)> CaptureAsync(
        string name, CancellationToken stop)
    {
        var file = Path.Combine(Scratch, $"rendaren-lldp-{Guid.NewGuid():N}.pcap");
        try
        {
            // The LLDP ethertype, or the CDP multicast address.
            // -c 1 returns at once when something shows.
            var result = await runner.RunAsync("tcpdump",
                ["-i", name, "-n", "-U", "-c", "1", "-s", "1600", "-w", file,
                 "ether proto 0x88cc or ether dst 01:00:0c:cc:cc:cc"],
                Listen, stop);

            if (result is null || !File.Exists(file))
            {
                return (result, []);
            }
            var frames = PacketFile.Read(await File.ReadAllBytesAsync(file, stop));
            return (result, frames
                .Select(f => LinkLayerDiscovery.Parse(f.Data, name, DateTimeOffset.UtcNow))
                .OfType<LinkNeighbor>().ToList());
        }
        catch (IOException)
        {
            return (null, []);
        }
        finally
        {
            try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Converts <c>lldpctl -f json0</c>.
    ///
    /// Field order and sets differ by version, so every level is read by name:
    /// single-element arrays are objects, multi-element ones are arrays, and
    /// values are strings or <c>{ "type", "value" }</c>.
    /// </summary>
    internal static IReadOnlyList<LinkNeighbor> Lldpctl(JsonNode json)
    {
        var result = new List<LinkNeighbor>();
        var announced = json["lldp"] as JsonArray ?? [json["lldp"]?.DeepClone()];

        foreach (var node in announced.OfType<JsonObject>())
        {
            var interfaces = node["interface"] as JsonArray ?? [];
            foreach (var neighbor in interfaces.OfType<JsonObject>())
            {
                var chassis = Field(neighbor, "chassis");
                var port = Field(neighbor, "port");
                var chassisId = Text(chassis, "id");
                var portId = Text(port, "id");
                if (chassisId is null || portId is null)
                {
                    continue;
                }

                // <c>enum lldpd_proto</c>; anything else is LLDP.
                var protocol = Unix.Text(neighbor["via"])?.ToUpperInvariant() switch
                {
                    "CDPV1" or "CDPV2" => LinkProtocol.Cdp,
                    "FDP" => LinkProtocol.Fdp,
                    "EDP" => LinkProtocol.Edp,
                    "SONMP" => LinkProtocol.Sonmp,
                    _ => LinkProtocol.Lldp,
                };
                var negotiation = Field(Field(port, "auto-negotiation"), "current");
                var autoNegotiation = negotiation is { } n ? Unix.Text(n["value"] ?? n) : null;

                // Management addresses come as an array; each is read from its value.
                var management = chassis?["mgmt-ip"] as JsonArray ?? [];
                var managements = management.Select(a => Unix.Text(a?["value"] ?? a))
                    .OfType<string>().ToArray();

                var capabilities = LinkCapabilities.None;
                var enabled = LinkCapabilities.None;
                var capability = chassis?["capability"] as JsonArray ?? [];
                foreach (var c in capability.OfType<JsonObject>())
                {
                    // lldpd names this type `Wlan`, not `WlanAccessPoint`.
                    if (Enum.TryParse<LinkCapabilities>(
                            Unix.Text(c["type"])?.Replace("Wlan", "WlanAccessPoint"),
                            ignoreCase: true, out var bit))
                    {
                        capabilities |= bit;
                        if (c["enabled"]?.GetValue<bool>() == true)
                        {
                            enabled |= bit;
                        }
                    }
                }

                var vlan = neighbor["vlan"] as JsonArray ?? [];
                var pvid = vlan.OfType<JsonObject>().FirstOrDefault(
                    v => v["pvid"]?.GetValue<bool>() == true);

                result.Add(new LinkNeighbor(
                    Protocol: protocol,
                    SourceMac: "",
                    ChassisId: chassisId,
                    PortId: portId,
                    PortDescription: Text(port, "descr"),
                    SystemName: Text(chassis, "name"),
                    SystemDescription: Text(chassis, "descr"),
                    Capabilities: capabilities,
                    EnabledCapabilities: enabled,
                    ManagementAddresses: managements,
                    TimeToLive: 120,
                    PortVlan: int.TryParse(Unix.Text(pvid?["vlan-id"]), out var id) ? id : null,
                    InterfaceHint: Unix.Text(neighbor["name"]),
                    ReceivedAt: DateTimeOffset.UtcNow) { FullDuplex = Unix.MediumDuplex(autoNegotiation) });
            }
        }
        return LinkLayerDiscovery.Merge(result);
    }

    /// <summary>
    /// Everything beyond the wire: SNMP, SSDP, mDNS, then the vendor listeners.
    ///
    /// None of them is needed for the inventory to be sent. They run one after
    /// another, each guarded: one that fails is recorded and the rest run anyway.
    /// </summary>
    public async Task<Found> ActiveAsync(
        Collected into, AgentPolicy policy, LocalSnapshot local,
        Func<CancellationToken, Task<IReadOnlyList<AnnouncedService>?>> mdns,
        string? mdnsTool, CancellationToken stop)
    {
        if (!policy.ActiveDiscovery)
        {
            // Reported as skipped, not as failed: asking for nothing is not a fault.
            foreach (var (capability, tool) in new[]
            {
                ("network.snmp", "snmp"), ("network.upnp", "ssdp"),
                ("network.mdns", mdnsTool), ("network.discovery", "udp"),
            })
            {
                into.Capabilities.Add(new Capability(capability, CapabilityState.Skipped, tool,
                    "not requested"));
            }
            return Found.Nothing;
        }
        IReadOnlyList<SnmpDevice> snmp = [];
        IReadOnlyList<UpnpDevice> upnp = [];
        IReadOnlyList<MdnsService> announced = [];
        IReadOnlyList<DiscoveredDevice> vendors = [];

        await Unix.Guard(into, "network.snmp", "snmp", async () =>
        {
            // Start from the default gateways, and only those on a private network.
            var seeds = UnixLocal.Gateways(local)
                .Where(SnmpInventory.IsLocal).ToArray();
            if (seeds.Length == 0)
            {
                into.Capabilities.Add(new Capability("network.snmp", CapabilityState.Unavailable,
                    "snmp", "No default gateway on a private network to start from."));
                return;
            }
            // Addresses already known locally are probed too, so a device the crawl
            // does not reach may still answer.
            snmp = await Snmp(seeds, UnixLocal.Known(local), stop);
            var answered = snmp.Count(d => d.Answered);
            into.Capabilities.Add(new Capability("network.snmp",
                answered > 0 ? CapabilityState.Complete : CapabilityState.Unavailable,
                "snmp", answered > 0
                    ? $"{answered} of {snmp.Count} devices answered."
                    : "No device answered SNMP with \"public\"."));
        }, stop);

        await Unix.Guard(into, "network.upnp", "ssdp", async () =>
        {
            // Searched from every connected address.
            upnp = await Upnp(local.Adapters.ConnectedAddresses().ToArray(), stop);
            into.Capabilities.Add(new Capability("network.upnp", CapabilityState.Complete, "ssdp",
                upnp.Count == 0 ? "No device answered." : $"{upnp.Count} devices answered."));
        }, stop);

        await Unix.Guard(into, "network.mdns", mdnsTool, async () =>
        {
            var discovered = await mdns(stop);
            if (discovered is null)
            {
                into.Capabilities.Add(new Capability("network.mdns", CapabilityState.NotInstalled,
                    mdnsTool, mdnsTool + " is not available."));
                return;
            }
            into.Capabilities.Add(new Capability("network.mdns", CapabilityState.Complete, mdnsTool,
                discovered.Count == 0 ? "Nothing was announced." : $"{discovered.Count} services."));
            // The adapter is the one whose subnet holds an announced address.
            announced = [.. discovered.Select(s => new MdnsService(
                AdapterId: AdapterOf(local, s.Addresses), Instance: s.Instance, Type: s.Type,
                Host: s.Host.TrimEnd('.'), Port: s.Port, Addresses: s.Addresses,
                Text: s.Text ?? []))];
            into.Inventory["mdns"] = new JsonObject
            {
                ["services"] = new JsonArray([.. discovered.Select(s => (JsonNode)new JsonObject
                {
                    ["type"] = s.Type, ["instance"] = s.Instance, ["host"] = s.Host,
                    ["port"] = s.Port,
                    ["addresses"] = new JsonArray([.. s.Addresses.Select(a => (JsonNode)a)]),
                })]),
            };
        }, stop);

        // One listener per vendor family.
        await Unix.Guard(into, "network.discovery", "udp", async () =>
        {
            var heard = await Vendors(local.Adapters, stop);
            vendors = [.. heard.SelectMany(r => r.Found)];
            var answered = heard.Where(r => r.Error is null).ToArray();
            into.Capabilities.Add(new Capability("network.discovery",
                answered.Length > 0 ? CapabilityState.Complete : CapabilityState.Unavailable,
                "udp", string.Join(" · ", heard.Select(r => $"{r.Title} {(r.Error is null ? r.Found.Count.ToString(CultureInfo.InvariantCulture) : "failed")}"))));
        }, stop);

        return new Found(snmp, upnp, announced, vendors);
    }

    public Func<IReadOnlyList<NetworkAdapterInfo>, CancellationToken,
        Task<IReadOnlyList<VendorRun>>> Vendors { get; init; } = async (adapters, stop) =>
    {
        // Every listener at once. The slowest family sets the pace instead of the
        // sum of them, and one that cannot bind or that hears nothing does not stop
        // the rest from reporting.
        return await Task.WhenAll(DiscoveryProtocols.All.Select(async protocol =>
        {
            try
            {
                return new VendorRun(protocol.Title, await DiscoveryProtocols.ListenAsync(
                    protocol, adapters, TimeSpan.FromSeconds(3), stop));
            }
            catch (Exception ex) when (ex is OperationCanceledException or System.Net.Sockets.SocketException
                or ObjectDisposedException)
            {
                return new VendorRun(protocol.Title, [], ex.Message);
            }
        }));
    };

    public sealed record VendorRun(string Title, IReadOnlyList<DiscoveredDevice> Found, string? Error = null);

    /// <summary>The adapter whose subnet one of these addresses is on.</summary>
    static string AdapterOf(LocalSnapshot local, IReadOnlyList<string> addresses) =>
        local.Adapters.Where(a => a.Connected).FirstOrDefault(a => a.Addresses.Any(own =>
            addresses.Any(ip => Unix.Subnet(ip, own.PrefixLength) is { } subnet
                && subnet == Unix.Subnet(own.Address, own.PrefixLength))))?.Id
        ?? local.Adapters.FirstOrDefault(a => a.Connected && a.Gateways.Count > 0)?.Id ?? "";

    /// <param name="Snmp">
    /// Every device the crawl reached; <c>Answered</c> tells which of them replied.
    /// </param>
    public sealed record Found(
        IReadOnlyList<SnmpDevice> Snmp, IReadOnlyList<UpnpDevice> Upnp,
        IReadOnlyList<MdnsService> Mdns, IReadOnlyList<DiscoveredDevice> Vendors)
    {
        public static readonly Found Nothing =
            new([], [], [], []);
    }

    /// <summary>
    /// First child of <c>name</c>. lldpd emits either an object or an array with
    /// the same key.
    /// </summary>
    internal static JsonNode? Field(JsonNode? node, string name) =>
        node?[name] is JsonArray array ? array.FirstOrDefault() : node?[name];

    internal static string? Text(JsonNode? node, string name) =>
        Field(node, name) is { } field ? Unix.Text(field["value"] ?? field) : null;
}
