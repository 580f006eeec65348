using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RENDAREN.Network;

/// <summary>Local network stack: adapters, routes, neighbor table, Wi-Fi choice and built-in duplex.</summary>
public sealed record LocalSnapshot(
    IReadOnlyList<NetworkAdapterInfo> Adapters,
    IReadOnlyList<NetworkRoute> Routes,
    IReadOnlyList<NeighborObservation> Neighbors,
    IReadOnlyList<WifiLink> Wifi,
    IReadOnlyDictionary<string, bool> Duplex)
{
    public static readonly LocalSnapshot Empty = new([], null, [], [], new Dictionary<string, bool>());
}

/// <summary>The map frame: local stack, peers, LLDP neighbors, device answers and vendor findings.</summary>
public sealed record MapSnapshot(
    LocalSnapshot Local,
    IReadOnlyList<NetworkPeer> Peers,
    IReadOnlyList<LinkNeighbor> LinkNeighbors,
    IReadOnlyList<UpnpDevice> Upnp,
    IReadOnlyList<SnmpDevice> Snmp,
    IReadOnlyList<MdnsService>? Mdns = null,
    IReadOnlyList<DiscoveredDevice>? Vendors = null);

/// <summary>
/// Builds the rendered topology from a map frame and moves frames to and from JSON.
/// </summary>
public static class NetworkMap
{
    public const int Schema = 1;

    /// <summary>The rendered graph for a map frame; see <see cref="DiscoveredDevices.Apply"/>.</summary>
    public static IReadOnlyList<TopologyNode> Build(MapSnapshot sources, string computerName)
    {
        var (local, peers, neighbors, upnp, snmp, mdns, vendors) = sources;
        if (!snmp.Any(d => d.Answered))
            return Finish(MdnsTopology.Apply(NetworkTopology.Build(
                new TopologyInput(local.Adapters, local.Routes, local.Neighbors, peers, neighbors, local.Wifi, local.Duplex, computerName, upnp)), mdns), vendors);

        // SNMP is authoritative where it answered. Computers the LLDP view
        // knows that SNMP placed too are enriched in place; the rest hang
        // under the first node below the internet root, or the first root,
        // as inferred links.
        var infra = SnmpMap.Build(snmp, local.Adapters, peers, computerName, upnp);
        var lldp = NetworkTopology.Build(new TopologyInput(
            local.Adapters, local.Routes, local.Neighbors, [], neighbors, local.Wifi, local.Duplex, computerName, upnp));
        var placedNodes = infra.SelectMany(r => r.DescendantsAndSelf()).ToArray();
        foreach (var computer in lldp.SelectMany(r => r.DescendantsAndSelf()).Where(n => n.Kind == TopologyKind.Computer))
        {
            var placed = placedNodes.FirstOrDefault(n => n.Id == computer.Id);
            if (placed is not null)
            {
                // A device SNMP also knows gains the facts it lacks and the
                // notes LLDP or native discovery raised for it.
                foreach (var fact in computer.Facts.Where(f => placed.Facts.All(p => p.Label != f.Label)))
                    placed.Facts.Add(fact);
                foreach (var note in computer.Notes)
                    placed.Raise(computer.Level, note);

                // A wireless uplink LLDP knows is the more specific fact and
                // replaces what infrastructure guesses for that node.
                if (computer.Uplink is { Wireless: true })
                    placed.Uplink = computer.Uplink;
            }
            else if ((infra.FirstOrDefault(r => r.Kind == TopologyKind.Internet)?.Children.FirstOrDefault() ??
                infra.FirstOrDefault()) is { } parent)
            {
                computer.Children.Clear();
                computer.Uplink = (computer.Uplink ?? new TopologyLink()) with { Inferred = true, Port = null };
                parent.Children.Add(computer);
            }
        }

        return Finish(MdnsTopology.Apply(infra, mdns), vendors);
    }

    private static IReadOnlyList<TopologyNode> Finish(IReadOnlyList<TopologyNode> roots, IReadOnlyList<DiscoveredDevice>? vendors) =>
        DeviceTypes.Apply(NetworkTopology.Normalize(DiscoveredDevices.Apply(roots, vendors)));

    /// <summary>One frame as the JSON the map endpoint serves and consumers merge.</summary>
    public static JsonObject ToJson(MapSnapshot sources)
    {
        var node = (JsonObject)JsonSerializer.SerializeToNode(sources, Json)!;

        // Schema first on the wire.
        var ordered = new JsonObject { ["schema"] = Schema };
        foreach (var (key, value) in node.ToArray())
        {
            node.Remove(key);
            ordered[key] = value;
        }
        return ordered;
    }

    /// <summary>The frame back, or null when the document is a different schema.</summary>
    public static MapSnapshot? FromJson(JsonNode json)
    {
        if (json is not JsonObject o ||
            o["schema"] is not { } schema || schema.GetValueKind() != JsonValueKind.Number ||
            o["schema"]!.GetValue<int>() != Schema)
            return null;

        try { return JsonSerializer.Deserialize<MapSnapshot>(o, Json); }
        catch (JsonException) { return null; }
    }

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            // Properties without a setter stay off the wire.
            Modifiers = { t =>
            {
                if (t.Kind != JsonTypeInfoKind.Object) return;
                foreach (var p in t.Properties.Where(p => p.Set is null).ToArray())
                    t.Properties.Remove(p);
            } }
        }
    };
}
