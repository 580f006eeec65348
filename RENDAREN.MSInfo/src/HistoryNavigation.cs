namespace RENDAREN.MSInfo;

/// <summary>
/// The activity a navigation request points at. <paramref name="Type"/> is the target type;
/// <paramref name="Id"/> is the row's opaque key, and <paramref name="Source"/> its subsystem source id.
/// </summary>
public sealed record HistoryTarget(string Type, string Id, string Name, string Source);

/// <summary>
/// Host navigation that carries an activity target alongside the page to land on.
/// </summary>
public sealed record HistoryNavigation(string ToolId, string? Route = null, HistoryTarget? Target = null);
