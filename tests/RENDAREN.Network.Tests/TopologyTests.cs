/*
 * Tests turn a fixed network snapshot into a topology tree and follow it through HTML rendering,
 * JSON round trips, SNMP and Wi-Fi station merging, and discovered-device enrichment. Most tests
 * start from Snapshot(), vary it with a `with` expression, pass it to NetworkMap.Build, and search
 * the flattened tree from DescendantsAndSelf. DiagnosticsTests instead captures this computer's
 * real network state and checks that a saved diagnosis loads back the same.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using RENDAREN.Network;
using Xunit;

namespace RENDAREN.Network.Tests;

public class TopologyTests
{
    private static MapSnapshot Snapshot()
    {
        var adapter = new NetworkAdapterInfo("eth0", "eth0", 2, 2, true, true, [new AdapterAddress("192.168.1.10", 24)], ["192.168.1.1"], ["192.168.1.1"],
            "Wired", NetworkInterfaceType.Ethernet, 1_000_000_000, "02:00:00:00:00:10", 1500);
        // A fixed instant, not the clock, so the first-seen and last-seen times are the same on
        // every call and two builds of Snapshot() get identical input.
        var now = new DateTimeOffset(2026, 12, 18, 3, 0, 0, TimeSpan.Zero);
        var gateway = new NetworkPeer("peer/1", "eth0", "eth0", ["192.168.1.1"], "00:11:22:33:44:01", "router", NeighborState.Reachable, now, now, true, "arp", []);
        var printer = new NetworkPeer("peer/2", "eth0", "eth0", ["192.168.1.50"], "00:11:22:33:44:50", "printer", NeighborState.Reachable, now, now, true, "arp", []);
        var sw = new LinkNeighbor(LinkProtocol.Lldp, "00:11:22:33:44:55", "00:11:22:33:44:55", "ge-0/0/1", SystemName: "core-sw",
            Capabilities: LinkCapabilities.Bridge, EnabledCapabilities: LinkCapabilities.Bridge, ManagementAddresses: ["192.168.1.2"], TimeToLive: 120,
            InterfaceHint: "eth0", ReceivedAt: now);
        // The adapter is the only local data; the routes, neighbours, Wi-Fi list, SNMP list and
        // last list are all empty.
        return new MapSnapshot(new LocalSnapshot([adapter], [], [], [], new Dictionary<string, bool>()), [gateway, printer], [sw], [], []);
    }

    [Fact]
    public void ObservationsBecomeHtmlAndJsonTopology()
    {
        // Build returns the roots of the tree; "workstation" is the name given to the local
        // computer's node, which the test later looks for.
        var roots = NetworkMap.Build(Snapshot(), "workstation");
        // The report has one successful source and the roots turned into DTOs; only the root level
        // goes into Topology.
        var report = new TopologyReport(DateTimeOffset.UtcNow, "workstation", [new SourceStatus("local", "Local network", SourceState.Success, "")],
            roots.Select(TopologyNodeDto.From).ToArray());

        var html = NetworkTopologyHtml.Render(report, RENDAREN.Theming.ThemePalette.Light);
        var json = JsonSerializer.Serialize(report.Topology, NetworkMap.Json);

        // Flattens every root with all its descendants so the names can be checked at any depth.
        var names = roots.SelectMany(r => r.DescendantsAndSelf()).Select(n => n.Name).ToArray();
        Assert.Contains("core-sw", names);
        Assert.Contains("workstation", names);
        // TrimStart lets the rendered page begin with whitespace before the doctype.
        Assert.StartsWith("<!DOCTYPE html>", html.TrimStart(), StringComparison.OrdinalIgnoreCase);
        Assert.Contains("core-sw", html);
        Assert.Contains("Network map", html);
        // Deserializes with the same NetworkMap.Json options used to serialize, then compares root
        // Ids in order, which checks that ordering and ids survive the round trip.
        var back = JsonSerializer.Deserialize<TopologyNodeDto[]>(json, NetworkMap.Json)!;
        Assert.Equal(report.Topology.Select(n => n.Id), back.Select(n => n.Id));
    }

    [Fact]
    public void SnapshotSurvivesJsonRoundTrip()
    {
        // ToJson returns a JSON node, so the schema field can be read by indexer.
        var json = NetworkMap.ToJson(Snapshot());

        // Reparsing from the serialized text, not reusing the node, makes FromJson work from the
        // text alone.
        var back = NetworkMap.FromJson(JsonNode(json.ToJsonString()))!;

        Assert.Equal(1, (int)json["schema"]!);
        Assert.Equal("core-sw", Assert.Single(back.LinkNeighbors).SystemName);
        // The restored snapshot must build the same root ids as the original, which covers peers
        // and LLDP data together.
        Assert.Equal(NetworkMap.Build(Snapshot(), "pc").Select(TopologyNodeDto.From).Select(n => n.Id), NetworkMap.Build(back, "pc").Select(TopologyNodeDto.From).Select(n => n.Id));
        // A schema number other than 1 gives null instead of a snapshot.
        Assert.Null(NetworkMap.FromJson(JsonNode("{\"schema\":2}")));
    }

    [Fact]
    public void ADeviceThatDidNotAnswerSnmpIsOneNodeOfTheMap()
    {
        var snapshot = Snapshot();
        // A device that was asked over SNMP and returned only its address; a non-null error marks
        // it as not answering.
        SnmpDevice Asked(string address, string? error) => new(address, address, null, null, null, null, [], [], [], [], error);
        // The gateway at .1 answered and the printer at .50 timed out, while .50 is also an ARP
        // peer in the snapshot.
        var roots = NetworkMap.Build(snapshot with { Snmp = [Asked("192.168.1.1", null), Asked("192.168.1.50", "timeout")] }, "pc");

        Assert.Single(roots.SelectMany(r => r.DescendantsAndSelf()),
            n => n.Source is SnmpDevice { Address: "192.168.1.50" } || n.Source is NetworkPeer p && p.Addresses.Contains("192.168.1.50"));
    }

    [Fact]
    public void AStationReportedTwiceForItsAccessPointStaysOnTheMap()
    {
        // A wireless client that names its access point by MAC and by name.
        var station = new SnmpStation("AA:BB:CC:00:00:09", -60, null, "test") { ApMac = "F0:9F:C2:00:00:02", ApName = "ap-1" };
        // The same station object appears twice in the controller's list.
        var controller = new SnmpDevice("192.168.1.1", "controller", null, null, null, null, [], [], [], [], Stations: [station, station]);

        var roots = NetworkMap.Build(Snapshot() with { Snmp = [controller] }, "pc");

        // The station's node id is "mac/" followed by its MAC as given, and the duplicate must
        // still give only one node.
        var node = Assert.Single(roots.SelectMany(r => r.DescendantsAndSelf()), n => n.Id == "mac/AA:BB:CC:00:00:09");
        // The station has to sit under the node named after its access point, "ap-1".
        Assert.Contains(roots.SelectMany(r => r.DescendantsAndSelf()), n => n.Name == "ap-1" && n.DescendantsAndSelf().Contains(node));
    }

    [Fact]
    public void ADeviceThatDidNotAnswerSnmpKeepsItsAddressMacAndMaker()
    {
        var snapshot = Snapshot();
        var now = DateTimeOffset.UtcNow;
        // A peer with no name and its own MAC, added next to the snapshot's peers; its SNMP query
        // below times out.
        var nas = new NetworkPeer("peer/5", "eth0", "eth0", ["192.168.1.5"], "00:11:32:00:00:05", null, NeighborState.Reachable, now, now, true, "arp", []);
        SnmpDevice Asked(string address, string? error) => new(address, address, null, null, null, null, [], [], [], [], error);
        var roots = NetworkMap.Build(snapshot with { Peers = [.. snapshot.Peers, nas], Snmp = [Asked("192.168.1.1", null), Asked("192.168.1.5", "timeout")] }, "pc");

        // Exactly one node in the tree may carry this MAC as a fact.
        var node = Assert.Single(roots.SelectMany(r => r.DescendantsAndSelf()), n => n.Facts.Any(f => f.Label == DiscoveryStrings.Fact_Mac && f.Value == "00:11:32:00:00:05"));
        Assert.Contains(node.Facts, f => f.Label == DiscoveryStrings.Fact_Address && f.Value == "192.168.1.5");
        // The manufacturer is matched by prefix only; the peer gives no name, so this value is not
        // taken from a name.
        Assert.Contains(node.Facts, f => f.Label == DiscoveryStrings.Fact_Manufacturer && f.Value.StartsWith("Synology"));
    }

    [Fact]
    public void ANodeWithASerialFactTakesTheModelAndMakerOfItsReport()
    {
        // A node built directly, outside NetworkMap, with an address fact and a fact labelled with
        // the literal "Serial".
        var nas = new TopologyNode("found/nas", TopologyKind.Device, "nas");
        nas.Facts.Add(new(DiscoveryStrings.Fact_Address, "192.168.1.5"));
        nas.Facts.Add(new("Serial", "2040QWR8HJ7"));

        // The report's address and serial both match the node's facts; it also brings a model and
        // a manufacturer.
        var roots = DiscoveredDevices.Apply([nas], [new DiscoveredDevice("test", "192.168.1.5", "nas", Model: "DS220+", Serial: "2040QWR8HJ7", Manufacturer: "Synology")]);

        var node = Assert.Single(roots.SelectMany(r => r.DescendantsAndSelf()), n => n.Id == "found/nas");
        Assert.Contains(node.Facts, f => f.Label == DiscoveryStrings.Fact_Model && f.Value == "DS220+");
        Assert.Contains(node.Facts, f => f.Label == DiscoveryStrings.Fact_Manufacturer && f.Value == "Synology");
        // After Apply, no fact with the DiscoveryStrings.Fact_Serial label remains on the node.
        Assert.DoesNotContain(node.Facts, f => f.Label == DiscoveryStrings.Fact_Serial);
    }

    /// <summary>
    /// Parses JSON text; the null-forgiving operator assumes the text is a JSON value.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode JsonNode(string text) => System.Text.Json.Nodes.JsonNode.Parse(text)!;
}

public class DiagnosticsTests
{
    [Fact]
    public void LocalDiagnosisSavesAndLoads()
    {
        // Reads the real adapters, routes, neighbours and Wi-Fi of the computer running the test,
        // so the content varies by machine and only the round trip is compared.
        var local = WindowsCapture.Local(new WindowsWifiLinks());
        var map = new MapData(local, [], [], 0, [], []);
        var saved = new NetworkDiagnostics(DateTimeOffset.UtcNow, "pc", false, local.Adapters, local.Routes, local.Neighbors.Count, local.Wifi,
            new LinkCaptureDto(false, 0, 0, null, []), map.Build("pc").Select(TopologyNodeDto.From).ToArray(), [], null, null,
            [new SourceStatus("local", "Local network", SourceState.Success, "Adapters")]);
        // GetTempFileName creates an empty file, which Save then writes over.
        var path = Path.GetTempFileName();

        saved.Save(path);
        var loaded = NetworkDiagnostics.Load(path);
        // Deleting before the asserts means a failed assertion does not leave the file behind.
        File.Delete(path);

        Assert.Equal(saved.Adapters.Select(a => a.Name), loaded.Adapters.Select(a => a.Name));
        Assert.Equal(saved.Topology.Select(n => n.Id), loaded.Topology.Select(n => n.Id));
        Assert.Equal(SourceState.Success, Assert.Single(loaded.Sources).State);
    }
}
