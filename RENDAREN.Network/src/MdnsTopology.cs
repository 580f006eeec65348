/*
 * Grafts mDNS/DNS-SD services onto an existing topology tree. Services are grouped per adapter and
 * host. Each group is matched by address to a node on the same adapter, or else placed as a new
 * device node under a per-adapter mDNS segment near the top of that adapter's branch. The node's
 * address fact is merged and one fact per service is added. Segments that reach the size limit get
 * a note counting the hosts left out, and the roots list is changed in place and returned.
 */
using System.Net;

namespace RENDAREN.Network;

internal static class MdnsTopology {
  internal static IReadOnlyList<TopologyNode> Apply(IReadOnlyList<TopologyNode> roots, IReadOnlyList<MdnsService>? services) {
    if (services is null) {
      return roots;
    }
    var nodes = roots.SelectMany(r => r.DescendantsAndSelf()).ToList();
    Dictionary<TopologyNode, int> omitted = [];
    // Host names are upper-cased in the key, so case variants of one host on one adapter form a
    // single node.
    foreach (var host in services.GroupBy(s => (s.AdapterId, Host: s.Host.ToUpperInvariant()))) {
      // Groups whose adapter is not in the tree are dropped.
      if (nodes.FirstOrDefault(n => n.Source is NetworkAdapterInfo u && u.Id == host.Key.AdapterId) is not { } adapter) {
        continue;
      }
      var addresses = host.SelectMany(s => s.Addresses).Distinct().ToArray();
      // Match an existing node of the same adapter by address.
      if (nodes.FirstOrDefault(n => n.Kind != TopologyKind.Segment
          && (n.Source is not NetworkPeer peer || peer.AdapterId == host.Key.AdapterId)
          && (n.Source is not MdnsService mdns || mdns.AdapterId == host.Key.AdapterId)
          && (n.Source is not NetworkAdapterInfo own || own.Id == host.Key.AdapterId)
          && Addresses(n).Any(value => addresses.Any(ip => SameAddress(value, ip)))) is not { } node) {
        // No L2 node for this host: common Windows case without SNMP/NDP.
        var top = adapter;
        // Climbs until the parent is missing or of Root kind, so the segment hangs under the
        // adapter's top-level node.
        while (Parent(roots, top) is { Kind: not TopologyKind.Root } parent) {
          top = parent;
        }
        // There is one segment per adapter, found by id, so later groups reuse it.
        var segmentId = "mdns-segment/" + host.Key.AdapterId;
        var segment = top.Children.FirstOrDefault(n => n.Id == segmentId)!;
        if (segment is null) {
          segment = new(segmentId, TopologyKind.Segment, "mDNS/DNS-SD") {
            Uplink = new TopologyLink(null, 0, false, null, null, TopologyLevel.Normal, null, true, null)
          };
          top.Children.Add(segment);
        }
        // Once the segment holds SegmentLimit children, further hosts are only counted for the
        // note.
        if (segment.Children.Count >= NetworkTopology.SegmentLimit) {
          omitted[segment] = omitted.GetValueOrDefault(segment) + 1;
          continue;
        }
        node = new(
          "mdns/" + host.Key.AdapterId + "/" + host.Key.Host,
          TopologyKind.Device,
          host.First().Instance
        ) {
          Subtitle = string.Join(", ", addresses), // RFC 6762 A/AAAA records
          Source = host.First(),
          Uplink = new TopologyLink(null, 0, false, null, "mDNS/DNS-SD", TopologyLevel.Normal, null, true, null)
        };
        node.Facts.Add(new(DiscoveryStrings.Fact_Address, string.Join(", ", addresses)));
        segment.Children.Add(node);
        // The new node joins the flattened list, so a later group with an overlapping address
        // matches it instead of creating another.
        nodes.Add(node);
      } else if (IPAddress.TryParse(node.Name, out _)) {
        node.Name = host.First().Instance;
      }
      // L3 and mDNS sources for the same host must surface together (RFC 6763).
      var allAddresses = Addresses(node).Concat(addresses).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      var index = node.Facts.FindIndex(f => f.Label == DiscoveryStrings.Fact_Address);
      var merged = new TopologyFact(DiscoveryStrings.Fact_Address, string.Join(", ", allAddresses));
      // An existing Address fact is replaced, so a new node's fact becomes the merged list. No
      // fact is added when there are no addresses.
      if (index >= 0) {
        node.Facts[index] = merged;
      } else if (allAddresses.Length > 0) {
        node.Facts.Add(merged);
      }
      node.Facts.Add(new("mDNS", host.First().Host)); // RFC 6763: separate host object
      // Each service gets its own fact, and Clean turns control characters from names or TXT
      // strings into spaces.
      foreach (var service in host) {
        // RFC 6763: human-readable name, service type, hostname and port.
        node.Facts.Add(new("DNS-SD", Clean($"{service.Instance} · {service.Type} · {service.Host}:{service.Port}" + (service.Text.Count > 0 ? " · " + string.Join("; ", service.Text) : ""))));
      }
    }
    // Notes are added after the loop, so each full segment gets one note with its total.
    foreach (var segment in omitted) {
      segment.Key.Notes.Add(string.Format(DiscoveryStrings.Topo_SegmentMore, segment.Value));
    }
    return roots;
  }
  private static string Clean(string value) =>
    new(value.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
  private static IEnumerable<string> Addresses(TopologyNode node) => node.Facts
    .Where(f => f.Label == DiscoveryStrings.Fact_Address || f.Label == DiscoveryStrings.Fact_Management)
    .SelectMany(f => f.Value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0))
    .Select(ip => ip.Split('/')[0])
    .Concat<string>(node.Source switch {
      SnmpDevice snmp => [snmp.Address],            // RFC 1213/2863 management address
      LinkNeighbor neighbor => neighbor.Addresses,  // RFC 2922 chassis ID
      UpnpDevice upnp => [upnp.Address],            // UPnP Device Architecture
      NetworkPeer peer => peer.Addresses,           // neutral L3 neighbor
      NetworkAdapterInfo adapter => adapter.Addresses.Select(a => a.Address), // local interface
      _ => []
    })
    .Where(ip => IPAddress.TryParse(ip, out _));
  private static bool SameAddress(string a, string b) =>
    IPAddress.TryParse(a, out var left) && IPAddress.TryParse(b, out var right) &&
    (left.IsIPv4MappedToIPv6 ? left.MapToIPv4() : left).Equals(right.IsIPv4MappedToIPv6 ? right.MapToIPv4() : right);
  /// <summary>
  /// Scans the whole tree for the node listing this one as a child; returns null for a root.
  /// </summary>
  private static TopologyNode? Parent(IReadOnlyList<TopologyNode> roots, TopologyNode node) =>
    roots.SelectMany(r => r.DescendantsAndSelf()).FirstOrDefault(n => n.Children.Contains(node));
}
