namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One node of the console tree: a snap-in's root node under the console root or under another snap-in, or a node
/// the snap-in inserted below its own (IConsoleNameSpace.InsertItem, or an FX node's children).
/// </summary>
internal sealed class ScopeNode
{
    private static long s_lastId;
    private readonly object? _fxNode;

    public ScopeNode(SnapInSession session, ScopeNode? parent)
    {
        Session = session;
        Parent = parent;
        session.Console.Items[Id] = this;
    }

    public SnapInSession Session { get; }
    public ScopeNode? Parent { get; set; }
    public List<ScopeNode> Children { get; } = [];
    /// <summary>The HSCOPEITEM the snap-ins know the node by.</summary>
    public nint Id { get; } = (nint)Interlocked.Increment(ref s_lastId);
    /// <summary>Inserted by its snap-in: it lives while the snap-in keeps it and is not saved in the console file.</summary>
    public bool Inserted { get; init; }
    /// <summary>The snap-in's cookie (lParam) for the node; 0 for its root node.</summary>
    public nint Cookie { get; set; }
    /// <summary>The name it was inserted with; null when the snap-in gives it on request (MMC_CALLBACK).</summary>
    public string? Text { get; set; }
    /// <summary>The snap-in's image index for the node, -1 for none.</summary>
    public int Image { get; set; } = -1;
    /// <summary>False when the snap-in said the node has no children (SDI_CHILDREN), so it shows no expander.</summary>
    public bool HasChildren { get; set; } = true;
    /// <summary>The snap-in was asked for the node's children (MMCN_EXPAND).</summary>
    public bool Expanded { get; set; }
    /// <summary>The FX snap-in's own scope node: its root node, or the child this node stands for.</summary>
    public object? FxNode { get => _fxNode ?? Session.Fx?.RootNode; init => _fxNode = value; }
    public string DisplayName => Inserted ? Text ?? Session.DisplayNameOf(Cookie) : Session.DisplayName;
    /// <summary>The mount this node came in with, for the top node of a mounted console.</summary>
    public MmcxMount? Mount { get; init; }
    /// <summary>The node's id in its console file (a bookmark names the selected node by it).</summary>
    public int? NodeId { get; set; }
}
