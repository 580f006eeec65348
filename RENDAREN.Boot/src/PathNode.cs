using System.Collections.Generic;

namespace RENDAREN.Boot;

// A node of the execution path.
// Title is the node's name and line. EntryId names the entry the node speaks
// about, Level is the node's finding level, Details its description.
public sealed record PathNode(
    PathNodeKind Kind,
    string Title,
    IReadOnlyList<string>? Details,
    string? EntryId = null,
    FindingLevel? Level = null,
    IReadOnlyList<PathOption>? Options = null);

// An option (exit) to the node it is drawn under in a Path.
public sealed record PathOption(string Text, bool Chosen);

// A decision, and an edge between nodes.
public sealed record PathEdge(string Decision, string? Source = null, FindingLevel? Level = null);

// Node traversed by the target
public sealed record PathStep(PathEdge? Edge, PathNode Node);

// A branch leaving the path at From, followed by its steps.
public sealed record PathBranch(int From, IReadOnlyList<PathStep> Steps)
{
    public PathEdge Edge => Steps[0].Edge;
    public PathNode Node => Steps[0].Node;
}
