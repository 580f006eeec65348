/*
 * Shows a network diagnosis as a tree map with a findings panel docked above it. If nothing has
 * been shown by the time the window handle exists, it captures and shows this computer's own
 * diagnosis. ShowDiagnostics keeps the diagnosis in the shown field, rebuilds the tree and derives
 * findings from it. Navigate then selects tree nodes by id, and TryExportDiagnostics saves
 * whatever was shown last.
 */
using RENDAREN.Contracts;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Network;

/// <summary>The network map of a diagnosis (this computer's, or a loaded .cpsnetwork) with the findings drawn from it.</summary>
public sealed class NetworkView : RendarenModuleView
{
    readonly TreeView map = new() { Name = "map", Dock = DockStyle.Fill, HideSelection = false };
    readonly RendarenFindingsPanel panel = new() { Name = "findings", Dock = DockStyle.Top };
    NetworkDiagnostics? shown;

    public Func<NetworkNavigationRequest, NetworkNavigationResult>? OpenContext { get; set; }
    public IReadOnlyList<NetworkFinding> Findings { get; private set; } = [];
    public string? Source { get; private set; }

    public NetworkView()
    {
        // The Fill map is added before the Top panel because WinForms docks the last-added control
        // first, so the panel claims its strip and the map fills the rest.
        Controls.Add(map);
        Controls.Add(panel);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A diagnosis shown before the handle was created is kept; only an empty view captures the
        // local one.
        if (shown is null) ShowDiagnostics(Capture(), Environment.MachineName);
    }

    /// <summary>This computer's own stack, read without sending anything: adapters and the map built from them.</summary>
    public static NetworkDiagnostics Capture()
    {
        LocalSnapshot local = WindowsCapture.Local(new WindowsWifiLinks());
        // The map is built from the local snapshot alone, with every other input empty.
        IReadOnlyList<TopologyNode> nodes = new MapData(local, [], [], 0, [], []).Build(Environment.MachineName);
        return new NetworkDiagnostics(DateTimeOffset.Now, Environment.MachineName, false, local.Adapters, local.Routes ?? [],
            local.Neighbors.Count, local.Wifi, new LinkCaptureDto(false, 0, 0, null, []), [.. nodes.Select(TopologyNodeDto.From)], [], null, null, []);
    }

    public void ShowDiagnostics(NetworkDiagnostics diagnostics, string source)
    {
        shown = diagnostics;
        Source = source;
        // Redrawing is suspended while the tree is cleared and refilled.
        map.BeginUpdate();
        map.Nodes.Clear();
        foreach (TopologyNodeDto node in diagnostics.Topology) map.Nodes.Add(Node(node));
        map.ExpandAll();
        map.EndUpdate();
        // Only sources in the Failed state become findings; a source with id "dns" gives
        // "network/dns/source-failed", with one evidence entry holding its detail and the capture
        // time.
        Findings = [.. diagnostics.Sources.Where(s => s.State == SourceState.Failed).Select(s => new NetworkFinding(
            $"network/{s.Id}/source-failed", s.Title, DiagnosticSeverity.Warning, DiagnosticConfidence.Confirmed,
            new NetworkObjectReference("network-source", s.Id, s.Title, source),
            [new NetworkEvidence(source, s.Title, s.Detail, diagnostics.CapturedAt)],
            new NetworkNavigationRequest("diagnostics", s.Id)))];
        panel.Show(Findings.Select(f => new RendarenFinding(RendarenFindingLevel.Notice, f.Title, f.Evidence[0].Observation, null, f)));
    }

    static TreeNode Node(TopologyNodeDto dto)
    {
        // The node's Name is the topology id, so Navigate can find it by key.
        TreeNode node = new(string.IsNullOrEmpty(dto.Subtitle) ? dto.Name : dto.Name + " — " + dto.Subtitle) { Name = dto.Id, Tag = dto };
        foreach (TopologyNodeDto child in dto.Children) node.Nodes.Add(Node(child));
        return node;
    }

    /// <summary>Selects the map node a request names; a request without a target just shows the map.</summary>
    public NetworkNavigationResult Navigate(NetworkNavigationRequest request)
    {
        if (request.Target is null) return new(RendarenNavigationStatus.Opened);
        // The search runs through all descendants; if ids repeat, the first match wins.
        TreeNode? node = map.Nodes.Find(request.Target.Id, true).FirstOrDefault();
        if (node is null) return new(RendarenNavigationStatus.TargetNotFound, request.Target.Name);
        map.SelectedNode = node;
        return new(RendarenNavigationStatus.Opened);
    }

    public bool TryExportDiagnostics(string path)
    {
        // Gives false when nothing has been shown or the save hits an IO or access error; other
        // exceptions propagate.
        if (shown is null) return false;
        try { shown.Save(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
