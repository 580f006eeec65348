namespace RENDAREN.Network;

/// <summary>Tree node exactly as drawn on the canvas, without toolkit types.</summary>
public sealed record TopologyNodeDto(
    string Id,
    string Kind,
    string Name,
    string Subtitle,
    string Level,
    IReadOnlyList<string> Notes,
    IReadOnlyList<TopologyFact> Facts,
    TopologyLink Uplink,
    IReadOnlyList<TopologyNodeDto> Children)
{
    /// <summary>Observed direct links.</summary>
    public IReadOnlyList<TopologyConnection> Connections { get; init; } = [];

    public static TopologyNodeDto From(TopologyNode node) => new(
        node.Id, node.Kind.ToString(), node.Name, node.Subtitle, node.Level.ToString(),
        node.Notes, node.Facts, node.Uplink, node.Children.Select(From).ToArray()) { Connections = node.Connections };
}

/// <summary>A snapshot of the source statuses together with the topology tree.</summary>
public sealed record TopologyReport(
    DateTimeOffset CapturedAt,
    string Computer,
    IReadOnlyList<SourceStatus> Sources,
    IReadOnlyList<TopologyNodeDto> Topology);
