using System.Text.Json;
using RENDAREN.Contracts;

namespace RENDAREN.Network;

/// <summary>An object of the map another tool can be asked to open.</summary>
public sealed record NetworkObjectReference(string Type, string Id, string Name, string Source);

public sealed record NetworkNavigationRequest(string ToolId, string? Route = null, NetworkObjectReference? Target = null);

public sealed record NetworkNavigationResult(RendarenNavigationStatus Status, string? Message = null);

/// <summary>What a link-layer capture saw: whether it ran, frames and adapters read, its error and the neighbours decoded.</summary>
public sealed record LinkCaptureDto(bool Ran, int Frames, int Adapters, string? Error, IReadOnlyList<LinkNeighbor> Neighbors);

/// <summary>One open connection of this computer.</summary>
public sealed record ConnectionDto(string Protocol, string Local, string Remote, string State, int? ProcessId = null, string? Process = null);

/// <summary>The sources of one map: the local stack, the peers, the captured neighbours and what devices answered.</summary>
public sealed record MapData(LocalSnapshot Local, IReadOnlyList<NetworkPeer> Peers, IReadOnlyList<LinkNeighbor> LinkNeighbors, int Frames,
    IReadOnlyList<UpnpDevice> Upnp, IReadOnlyList<SnmpDevice> Snmp)
{
    public IReadOnlyList<TopologyNode> Build(string computerName) =>
        NetworkMap.Build(new MapSnapshot(Local, Peers, LinkNeighbors, Upnp, Snmp), computerName);
}

/// <summary>A saved network diagnosis (.cpsnetwork): the local stack, the capture, the map and how each source fared.</summary>
public sealed record NetworkDiagnostics(
    DateTimeOffset CapturedAt,
    string Computer,
    bool Elevated,
    IReadOnlyList<NetworkAdapterInfo> Adapters,
    IReadOnlyList<NetworkRoute> Routes,
    int NeighborCount,
    IReadOnlyList<WifiLink> Wifi,
    LinkCaptureDto LinkCapture,
    IReadOnlyList<TopologyNodeDto> Topology,
    IReadOnlyList<ConnectionDto> Connections,
    IReadOnlyList<SnmpDevice>? Snmp,
    IReadOnlyList<UpnpDevice>? Upnp,
    IReadOnlyList<SourceStatus> Sources)
{
    /// <summary>What a report (RENDAREN.MSInfo) checks a saved diagnosis by; named as written, the map's names being camel case.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("Format")]
    public string Format { get; init; } = "RENDAREN.Network";

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, NetworkMap.Json));

    public static NetworkDiagnostics Load(string path) =>
        JsonSerializer.Deserialize<NetworkDiagnostics>(File.ReadAllText(path), NetworkMap.Json)
        ?? throw new InvalidDataException(path);
}
