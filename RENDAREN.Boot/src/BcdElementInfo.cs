namespace RENDAREN.Boot;

/// <summary>
/// What a known element id means.
/// </summary>
public sealed record BcdElementInfo(uint Type, string Name, IReadOnlyDictionary<ulong, string>? Values = null)
{
}
