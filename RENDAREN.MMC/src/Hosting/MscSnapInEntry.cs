namespace RENDAREN.MMC.Hosting;

/// <summary>A snap-in node from a saved console file.</summary>
internal sealed record MscSnapInEntry(
    Guid Clsid,
    string? Name,
    byte[]? ComponentDataStream,
    bool IsFx,
    // Whether the console file held saved state for the snap-in.
    bool HadPersistedState,
    IReadOnlyList<MscSnapInEntry> Children)
{
    /// <summary>The node's id in the console file, when it has one.</summary>
    public int? NodeId { get; init; }

    public SnapInSavedState SavedState { get; init; } = new();

    /// <summary>The node's own small and large images.</summary>
    public byte[]? SmallBitmap { get; init; }
    public byte[]? LargeBitmap { get; init; }
}
