namespace RENDAREN.Contracts;

/// <summary>
/// One named value of an object, with Group defaulting to an empty string.
/// </summary>
public sealed record RendarenObjectProperty(
    string Name,
    string Value,
    string Group = "");
