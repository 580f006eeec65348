namespace RENDAREN.MMC.Hosting;

/// <summary>COM registration facts about one snap-in (standalone or extension).</summary>
internal sealed class SnapInInfo
{
    public required Guid Clsid { get; init; }
    public required string Name { get; init; }
    public string? Provider { get; init; }
    public string? Version { get; init; }
    /// <summary>Registered with the StandAlone marker.</summary>
    public bool Standalone { get; init; }
    /// <summary>AboutCLSID value, when registered.</summary>
    public Guid? AboutClsid { get; init; }
    /// <summary>Registered under an FX:-prefixed key.</summary>
    public bool IsFx { get; init; }

    public override string ToString() => Name;
}
