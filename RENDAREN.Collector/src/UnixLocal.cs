using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using RENDAREN.Network;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>What a Unix host publishes of itself: its interfaces, routes, neighbour bindings and wireless
/// association, recorded one parsed entry at a time.</summary>
/// <remarks>An instance starts empty and collects into itself.</remarks>
internal sealed class UnixLocal
{
    private readonly List<Port> ports = [];
    private readonly List<(string Name, string Prefix, string NextHop, int Metric)> routes = [];
    private readonly List<(string Name, string Address, string Mac, NeighborState State, string Source)> neighbors = [];
    private readonly List<WifiLink> radios = [];

    /// <summary>The resolvers this host is configured with, forwarded as a fact rather than
    /// interpreted.</summary>
    public IReadOnlyList<string> DnsServers { get; set; } = [];

    /// <summary>Record one interface. <paramref name="addresses"/> come as <c>(address, prefix)</c> pairs,
    /// recorded as read. Without a <paramref name="description"/> the name is used.</summary>
    public void Adapter(string name, string mac, bool up, IReadOnlyList<(string Address, int Prefix)> addresses,
                        NetworkInterfaceType type,
                        long? speedMbps = null, bool? fullDuplex = null, int? mtu = null, string? description = null,
                        bool dhcp = false)
        => ports.Add(new Port(name, mac, up, addresses, type, speedMbps, fullDuplex, mtu, description ?? name,
                              dhcp));

    /// <summary>Whether an interface has been recorded under <paramref name="name"/>.</summary>
    public bool Has(string name) => ports.Any(p => p.Name == name);

    /// <summary>Record one destination route. The interface is kept by name and resolved to its 1-based
    /// index in <see cref="Snapshot"/>; routes on interfaces that were never recorded are dropped there.
    /// Recording a route also marks the forwarding table as read.</summary>
    public void Route(string name, string prefix, string nextHop, int metric = 0)
    {
        routesRead = true;
        routes.Add((name, prefix, nextHop, metric));
    }

    private bool routesRead;

    /// <summary>Declare that the host's forwarding table was read, so an empty route list is an answer
    /// rather than unknown.</summary>
    public void RoutesRead() => routesRead = true;

    /// <summary>Record one ARP/neighbour binding. A MAC that cannot be normalised is dropped; the rest are
    /// kept as bare upper-case hex.</summary>
    public void Neighbor(string name, string address, string mac, NeighborState state, string source)
    {
        var normalised = TopologyObservations.Mac(mac);
        if (normalised is not null)
        {
            neighbors.Add((name, address, normalised.Replace(":", "").ToUpperInvariant(), state, source));
        }
    }

    /// <summary>Record this host's wireless association. Nothing is recorded when neither
    /// <paramref name="ssid"/> nor <paramref name="bssid"/> is known.</summary>
    public void Wifi(string name, string? ssid, string? bssid, int? rssi, long? rateMbps, int frequencyMHz,
                     string? phy, string? security)
    {
        if (ssid is null && bssid is null)
        {
            return;
        }

        radios.Add(new WifiLink(Guid.Empty, name, ssid ?? "", TopologyObservations.Mac(bssid) ?? "",
                                phy ?? "",
                                rssi is { } r ? SnmpStation.Quality(r) : 0, rssi, 0,
                                (rateMbps ?? 0) * 1_000, frequencyMHz, security ?? "", "", []));
    }

    /// <summary>The host's own view, with adapter indices assigned 1..n in the order ports arrived.</summary>
    public LocalSnapshot Snapshot()
    {
        var adapters = ports.Select(ToAdapter).ToArray();

        IReadOnlyList<NetworkRoute>? routeList = routesRead
            ? [.. routes.Where(r => IndexOf(r.Name) > 0).Select(r =>
                new NetworkRoute(IndexOf(r.Name), r.Prefix, r.NextHop, r.Metric))]
            : null;

        var local = new LocalSnapshot(adapters, routeList,
            [.. neighbors.Where(n => IndexOf(n.Name) > 0)
                         .Select(n => new NeighborObservation(n.Address, n.Mac, IndexOf(n.Name), n.State, n.Source))],
            radios,
            ports.Where(p => p.FullDuplex is not null)
                 .ToDictionary(p => p.Name.ToUpperInvariant(), p => p.FullDuplex!.Value));

        return local;
    }

    /// <summary>Default IPv4 gateways of the connected adapters, distinct.</summary>
    public static IReadOnlyList<IPAddress> Gateways(LocalSnapshot local) =>
        [.. local.Adapters.Where(a => a.Connected)
                          .SelectMany(a => a.Gateways)
                          .Select(g => IPAddress.TryParse(g, out var ip) ? ip : null)
                          .OfType<IPAddress>()
                          .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                          .Distinct()];

    /// <summary>IPv4 addresses the host's neighbour table already knows, distinct.</summary>
    public static IReadOnlyList<IPAddress> Known(LocalSnapshot local) =>
        [.. local.Neighbors
                 .Select(n => IPAddress.TryParse(n.Address, out var ip) ? ip : null)
                 .OfType<IPAddress>()
                 .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                 .Distinct()];

    /// <summary>The host's local view rendered as inventory observations and the network map, so a Unix
    /// host is a station like any other.</summary>
    public static void Publish(Collected into, LocalSnapshot local, IReadOnlyList<LinkNeighbor> links,
                               UnixDiscovery.Found found, DateTimeOffset now, bool active)
    {
        var map = TopologyExport.From(
            new MapSnapshot(local, new NetworkDiscovery().Observe(local.Adapters, local.Neighbors, now),
                            links, found.Upnp, found.Snmp, found.Mdns, found.Vendors),
            [], into.Host?.Hostname ?? Environment.MachineName, now, active);

        into.Observations.AddRange(map.Observations.Select(Unix.Observation));
        into.Inventory["network.map"] = map.Map;
    }

    private int IndexOf(string name) => ports.FindIndex(p => p.Name == name) + 1;

    private NetworkAdapterInfo ToAdapter(Port p, int i) =>
        new(p.Name, p.Name, i + 1, i + 1, p.Up && p.Addresses.Count > 0, p.Dhcp,
            [.. p.Addresses.Select(a => new AdapterAddress(a.Address, a.Prefix))],
            [.. routes.Where(r => r.Name == p.Name && r.Prefix is ("0.0.0.0/0" or "::/0"))
                      .Select(r => r.NextHop)
                      .Distinct()],
            DnsServers, p.Description, p.Type, p.SpeedMbps.GetValueOrDefault() * 1_000_000, p.Mac,
            p.Mtu.GetValueOrDefault());

    private sealed record Port(string Name, string Mac, bool Up, IReadOnlyList<(string Address, int Prefix)> Addresses,
                               NetworkInterfaceType Type, long? SpeedMbps, bool? FullDuplex, int? Mtu,
                               string Description, bool Dhcp);
}
