namespace RENDAREN.MMC.Hosting;

/// <summary>One step of a bookmark's path: a node's name and its id bytes.</summary>
internal sealed record MscPathSegment(string Name, byte[] NodeIdBytes);
/// <summary>The bookmark that locates a node, as its path from the root of its own snap-in.</summary>
internal sealed record MscBookmark(int NodeId, IReadOnlyList<MscPathSegment> Path);
internal sealed record MscViewState(
    MscBookmark? SelectedNode,
    int ScopePaneWidth,
    bool ScopePaneVisible,
    string ViewMode,
    bool DescriptionBarVisible)
{
    public bool ActionsPaneVisible { get; init; } = true;
    // The Action pane's width; -1 when none was saved.
    public int ActionsPaneWidth { get; init; } = -1;
}
