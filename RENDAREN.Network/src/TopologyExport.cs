using System.Text.Json;
using System.Text.Json.Nodes;

namespace RENDAREN.Network;

/// <summary>A host's map as it leaves the host: the readings behind it and the map frame with the tree built from it.</summary>
public sealed record TopologyExportResult(IReadOnlyList<TopologyObservation> Observations, JsonObject Map);

public static class TopologyExport
{
    /// <summary>
    /// The observations of one frame (the given ones, then LLDP/CDP links of this host, SNMP and UPnP answers) and
    /// the frame as JSON with the host, the time, whether active discovery ran and the built topology.
    /// </summary>
    public static TopologyExportResult From(MapSnapshot sources, IEnumerable<TopologyObservation> observations, string host,
        DateTimeOffset now, bool active)
    {
        var self = new ObservedEndpoint(true, Name: host,
            Addresses: [.. sources.Local.Adapters.SelectMany(a => a.Addresses).Select(a => a.Address)]);
        TopologyObservation[] all =
        [
            .. observations,
            .. sources.LinkNeighbors.Select(n => TopologyObservations.Link(n, new ObservationScope(n.InterfaceHint), self, now)),
            .. TopologyObservations.Snmp(sources.Snmp, now),
            .. TopologyObservations.Upnp(sources.Upnp, now),
        ];
        var map = NetworkMap.ToJson(sources);
        map["host"] = host;
        map["capturedAt"] = now;
        map["active"] = active;
        map["topology"] = JsonSerializer.SerializeToNode(NetworkMap.Build(sources, host).Select(TopologyNodeDto.From).ToArray(), NetworkMap.Json);
        return new TopologyExportResult(all, map);
    }
}
