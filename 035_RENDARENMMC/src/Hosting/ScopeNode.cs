namespace RENDAREN.MMC.Hosting;

/// <summary>One node of the console tree: a snap-in's root node under the console root or under another snap-in.</summary>
internal sealed class ScopeNode(SnapInSession session, ScopeNode? parent)
{
    public SnapInSession Session { get; } = session;
    public ScopeNode? Parent { get; set; } = parent;
    public List<ScopeNode> Children { get; } = [];
    public string DisplayName => Session.DisplayName;
    /// <summary>The mount this node came in with, for the top node of a mounted console.</summary>
    public MmcxMount? Mount { get; init; }
    /// <summary>The node's id in its console file (a bookmark names the selected node by it).</summary>
    public int? NodeId { get; set; }
}
