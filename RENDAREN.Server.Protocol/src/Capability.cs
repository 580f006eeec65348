namespace RENDAREN.Server.Protocol;

/// <summary>
/// What the anchor could and could not check.
/// </summary>
public sealed record Capability(
    string Id,
    CapabilityState State,
    string? Source = null,
    string? Detail = null);
