namespace RENDAREN.Contracts;

/// <summary>
/// Links an object to another reference, with Kind naming the link.
/// </summary>
public sealed record RendarenObjectRelation(
    string Kind,
    RendarenObjectReference Target);
