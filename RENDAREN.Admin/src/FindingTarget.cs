namespace RENDAREN.Admin;

/// <summary>
/// What a finding points at: the tool, the kind of item in it and the item's id, with an optional
/// route and display name.
/// </summary>
public sealed record FindingTarget(
    string Tool,
    string Kind,
    string Id,
    string? Route = null,
    string? Name = null);
