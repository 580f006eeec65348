/*
 * Defines a topology as a mutable tree of nodes, with records describing the link to a parent.
 * Each node keeps its children, facts, notes and connections, and a severity level that only
 * rises.
 */
using RENDAREN.Network.Onvif;

namespace RENDAREN.Network;

public sealed record TopologyLink(string? Port = null, long SpeedMbps = 0, bool Wireless = false, int? Signal = null, string? Detail = null, TopologyLevel Level = TopologyLevel.Normal, string? Note = null, bool Inferred = false, string? RemotePort = null);
public sealed record TopologyConnection(string Parent, TopologyLink Uplink);

public sealed class TopologyNode
{
    public TopologyNode(string id , TopologyKind kind , string name)
    {
        Id = id;
        Kind = kind;
        Name = name;
        Facts             = new List<TopologyFact>();
        Children          = new List<TopologyNode>();
        Connections       = new List<TopologyConnection>();
        Notes             = new List<string>();
        WifiStations      = new List<WifiStation>();
    }

    public string             Id          { get; }
    public TopologyKind       Kind        { get; set; }
    public string             Name        { get; set; }
    public string?            Subtitle    { get; set; }
    public List<TopologyFact> Facts       { get; }
    public List<TopologyNode> Children    { get; }
    public TopologyLink?      Uplink      { get; set; }
    public List<TopologyConnection> Connections { get; }
    public TopologyLevel      Level       { get; set; }
    public List<string>       Notes       { get; }
    public object?            Source      { get; set; }

    public List<WifiStation> WifiStations { get; }

    public IEnumerable<TopologyNode> DescendantsAndSelf()
    {
        // Visited nodes are tracked by reference, so a node reached through two parents or a cycle
        // is yielded once and the walk still ends.
        var seen    = new HashSet<TopologyNode>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<TopologyNode>();
        pending.Push(this);
        while (pending.TryPop(out var node))
        {
            if (!seen.Add(node))continue;
            yield return node;
            // Children are pushed in reverse so they pop in list order: for A with children [B,
            // C], the walk yields A, B and B's descendants, then C.
            for (int i = node.Children.Count - 1; i >= 0; i--)
                pending.Push(node.Children[i]);
        }
    }

    public void Raise(TopologyLevel level, string note)
    {
        // A lower level leaves Level unchanged, but the note is added either way.
        if (level > Level) Level = level;
        Notes.Add(note);
    }

    public override string ToString() => Name;
}
