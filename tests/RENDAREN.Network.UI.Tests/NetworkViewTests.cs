/*
 * Tests the network view as the App hosts it, on an STA thread. One test feeds it a saved
 * diagnosis and checks the map, findings, navigation and export. The other opens it from the main
 * window and checks that it shows this computer's map. Helpers look up controls by name and
 * flatten the TreeView so any node can be found.
 */
using RENDAREN.App;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Network;
using Xunit;

namespace RENDAREN.Network.UI.Tests;

// The network view as the App hosts it, on one STA thread under xvfb-run. Nothing here sends a packet: the maps come
// from a diagnosis the test writes and from this computer's adapter list.
public sealed class NetworkViewTests
{
    /// <summary>
    /// Runs the work on an STA thread, which WinForms controls need, and rethrows any failure
    /// wrapped with its full text so the inner stack trace reaches the test output.
    /// </summary>
    private static void OnSta(Action work)
    {
        Exception? failure = null;
        var thread = new Thread(() => { try { work(); } catch (Exception e) { failure = e; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) throw new Exception(failure.ToString(), failure);
    }

    /// <summary>
    /// Searches all nested controls for the name; Single fails the test if there is not exactly one
    /// match.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    /// <summary>
    /// Flattens a tree node collection parent-first, at every depth.
    /// </summary>
    private static IEnumerable<TreeNode> All(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => All(n.Nodes).Prepend(n));

    [Fact]
    public void ASavedDiagnosisShowsItsMapFindingsAndNavigatesToItsNodes() => OnSta(() =>
    {
        var now = DateTimeOffset.Now;
        // The MAC is written with dashes here, unlike the colon form in the topology tests.
        var adapter = new NetworkAdapterInfo("eth0", "eth0", 2, 2, true, true, [new AdapterAddress("192.168.7.10", 24)], ["192.168.7.1"], [], Mac: "02-00-00-00-00-10");
        var local = new LocalSnapshot([adapter], [], [], [], new Dictionary<string, bool>());
        NetworkPeer Peer(string ip, string mac, string name) =>
            new(ip, "eth0", "eth0", [ip], mac, name, NeighborState.Reachable, now, now, true, "Confirmed", ["arp"]);
        // Two confirmed peers, a gateway and "printer-hall", are built into a map for host
        // "TESTPC" and turned into DTOs to store in the file.
        var nodes = new MapData(local, [Peer("192.168.7.1", "02-00-00-00-00-01", "gateway"), Peer("192.168.7.20", "02-00-00-00-00-20", "printer-hall")], [], 0, [], [])
            .Build("TESTPC").Select(TopologyNodeDto.From).ToArray();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cpsnetwork");
        // Two sources are recorded: SNMP failed with "no answer", UPnP succeeded.
        new NetworkDiagnostics(now, "TESTPC", false, [adapter], [], 2, [], new LinkCaptureDto(false, 0, 0, null, []), nodes, [], null, null,
            [new SourceStatus("snmp", "SNMP", SourceState.Failed, "no answer"), new SourceStatus("upnp", "UPnP", SourceState.Success, "")]).Save(path);
        try
        {
            using var view = new NetworkModule().CreateView("diagnostics");
            ((IRendarenDiagnosticView)view).LoadDiagnostic(path, "saved");
            // The view's tree control is named "map".
            var map = Find<TreeView>(view.Content, "map");
            Assert.Contains(All(map.Nodes), node => node.Text.Contains("printer-hall"));
            var finding = Assert.Single(((IRendarenDiagnosticFindingSource)view).Findings);
            // Only the failed source becomes a finding: its kind is "source-failed", it names the
            // source id, and its first evidence item is the stored detail.
            Assert.Equal(("source-failed", "snmp", "no answer"), (finding.Kind, finding.AffectedObject.Id, finding.Evidence[0].Observation));

            var target = All(map.Nodes).First(node => node.Text.Contains("printer-hall"));
            // Navigation uses the tree node's Name as the object id; on success the node becomes
            // the selected one.
            var opened = ((IRendarenNavigableView)view).Navigate(new RendarenNavigationRequest("diagnostics", null, new RendarenObjectReference("network-node", target.Name, "", "")));
            Assert.Equal((RendarenNavigationStatus.Opened, target), (opened.Status, map.SelectedNode));
            // An id that matches no node returns TargetNotFound instead of throwing.
            Assert.Equal(RendarenNavigationStatus.TargetNotFound, ((IRendarenNavigableView)view).Navigate(
                new RendarenNavigationRequest("diagnostics", null, new RendarenObjectReference("network-node", "nowhere", "", ""))).Status);

            Assert.True(((IRendarenDiagnosticExporter)view).ExportDiagnostic(path + ".copy"));
            Assert.Equal(nodes.Length, NetworkDiagnostics.Load(path + ".copy").Topology.Count);
            // Exporting into a folder that does not exist returns false instead of throwing.
            Assert.False(((IRendarenDiagnosticExporter)view).ExportDiagnostic(Path.Combine(path + ".none", "x.cpsnetwork")));
        }
        finally { File.Delete(path); File.Delete(path + ".copy"); }
    });

    [Fact]
    public void TheDiagnosticsCardOpensTheNetworkViewWithThisComputersMap() => OnSta(() =>
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-net-" + Guid.NewGuid().ToString("N"))).FullName;
        // Points the settings file at a new temp folder so UserSettings.Load reads and writes
        // nothing outside the test; the variable is cleared in the finally block.
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));
        try
        {
            using var form = new MainForm(UserSettings.Load());
            // Reading Handle creates the window handle before the form is registered and shown.
            _ = form.Handle;
            Program.Register(form);
            form.Show();
            form.OpenTool(new ToolEntry("diagnostics", "diagnostics", "system", "", "", ToolKind.Diagnostic, "diagnostics"));
            // Processes pending messages so the opened tab is created and selected before it is
            // inspected.
            Application.DoEvents();
            var page = Find<TabControl>(form, "tabs").SelectedTab;
            // The type is checked by name, and the map must have nodes built from this computer's
            // adapter list.
            Assert.Equal("NetworkView", page.Controls[0].GetType().Name);
            Assert.NotEmpty(Find<TreeView>(page, "map").Nodes);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
            Directory.Delete(dir, true);
        }
    });
}
