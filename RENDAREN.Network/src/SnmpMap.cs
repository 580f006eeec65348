/*
 * Builds a network map as a tree of TopologyNode objects from SNMP replies, with LLDP neighbours,
 * bridge forwarding tables, ARP, Wi-Fi station lists, local adapters, known peers and UPnP replies
 * filling in the detail. Build creates one Device per answering box, adds neighbours nobody asked
 * as extra nodes, and records each reported cable in Device.Links. It then picks a root and lays
 * the tree out breadth-first, recording placement in a parent map. Boxes no cable reaches are hung
 * where a bridge learned their MAC, or else under the root. After that, PlaceEndDevices hangs
 * learned hosts behind ports and PlaceStations moves or creates wireless clients under access
 * points; it must run second because it indexes the tree the earlier steps built. Silent devices
 * and leftover peers are added last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RENDAREN.Network;

/// <summary>
/// Turns what SNMP asked of the devices into a network map (G7).
/// 
/// Cables are what LLDP and the bridge tables report; hosts the bridges
/// learned are shown as segments below the port they were learned on.
/// </summary>
public static class SnmpMap
{
    /// <summary>
    /// Builds the map. <paramref name="upnp"/> and <paramref name="peers"/> only
    /// name what the reply of a device refers to by its address or its MAC.
    /// </summary>
    public static IReadOnlyList<TopologyNode> Build(
        IReadOnlyList<SnmpDevice> devices,
        IReadOnlyList<NetworkAdapterInfo> adapters,
        IReadOnlyList<NetworkPeer> peers,
        string? computerName = null,
        IReadOnlyList<UpnpDevice>? upnp = null)
    {
        // Maps each address to the first UPnP reply seen for it. Later replies for the same
        // address are dropped, and a null list gives an empty map.
        var upnpNames = (upnp ?? [])
            .GroupBy(u => u.Address)
            .ToDictionary(g => g.Key, g => g.First());

        // Only answering devices become nodes. When none answered, the method returns an empty
        // list, so silent devices are not shown either.
        var answered = devices.Where(d => d.Answered).ToArray();
        if (answered.Length == 0) return [];

        // These gateway addresses, taken from connected adapters only, decide both Kind (a polled
        // address here becomes a Gateway) and the choice of root further down.
        var gatewayIps = adapters.Where(a => a.Connected).SelectMany(a => a.Gateways).ToHashSet();

        // ---- nodes ------------------------------------------------------
        var all = new List<Device>();
        // Holds several aliases per Device: primary key, management address, requested chassis id,
        // own MACs and "name:"-prefixed system names. The prefix keeps names apart from MACs and
        // addresses. Lookups ignore case, so MACs match in either case.
        var byKey = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);

        // Registers a new Device under its primary key with the indexer, so it overwrites. The
        // alias registrations below use TryAdd, so the first device to claim an alias keeps it.
        Device Add(string key, TopologyNode node, SnmpDevice? polled)
        {
            var device = new Device(key, node, polled);
            all.Add(device);
            byKey[key] = device;
            return device;
        }

        foreach (var d in answered)
        {
            // The id is built from the address, so two answering devices with the same address get
            // the same node id.
            var node = new TopologyNode("snmp/" + d.Address, Kind(d, gatewayIps), d.DisplayName)
            {
                Subtitle = Model(d) ?? d.Address,
                Source = d,
            };
            DeviceFacts(node, d);
            if (upnpNames.TryGetValue(d.Address, out var u)) UpnpFacts(node, u);

            // The chassis id is the primary key, with the address as fallback. The address is then
            // always mapped to this device, overriding a neighbour or earlier device that claimed
            // it.
            var device = Add(d.ChassisId ?? d.Address, node, d);
            byKey[d.Address] = device;
            // A non-empty requested chassis id is only an alias. TryAdd leaves an earlier claim in
            // place.
            if (d.RequestedChassisId is { Length: > 0 } rid) byKey.TryAdd(rid, device);
            if (d.Name is not null) byKey.TryAdd("name:" + d.Name, device);
            foreach (var mac in d.OwnMacs) byKey.TryAdd(mac, device);
        }

        // A neighbour we did not ask is a device, not a line on a map.
        foreach (var device in all.ToArray())
        {
            // The loop runs over a snapshot (all.ToArray()) because Add appends neighbour nodes to
            // all during the loop. The snapshot holds only the answering devices added above, so
            // Polled is never null here.
            foreach (var n in device.Polled!.Neighbors)
            {
                // The neighbour is resolved by chassis id first, then by the first of its
                // management addresses that is already known, then by its system name. This lets
                // an LLDP report find a device that was polled under its IP.
                var peer = byKey.GetValueOrDefault(n.ChassisId)
                           ?? n.Addresses.Select(a => byKey.GetValueOrDefault(a)).FirstOrDefault(x => x is not null)
                           ?? (n.SystemName is not null ? byKey.GetValueOrDefault("name:" + n.SystemName) : null);

                // An unknown neighbour becomes a node of its own. Its kind follows the first
                // capability matched in the order AP, bridge, router, telephone. For example, a
                // neighbour announcing both Bridge and Router becomes a Switch.
                if (peer is null)
                {
                    var kind = n.Capabilities.HasFlag(LinkCapabilities.WlanAccessPoint) ? TopologyKind.AccessPoint
                        : n.Capabilities.HasFlag(LinkCapabilities.Bridge) ? TopologyKind.Switch
                        : n.Capabilities.HasFlag(LinkCapabilities.Router) ? TopologyKind.Gateway
                        : n.Capabilities.HasFlag(LinkCapabilities.Telephone) ? TopologyKind.Phone
                        : TopologyKind.Device;

                    var node = new TopologyNode("lldp/" + n.ChassisId, kind, n.SystemName ?? n.ChassisId)
                    {
                        Subtitle = n.Addresses.FirstOrDefault() ?? DiscoveryStrings.Snmp_NotQueried,
                        Source = n,
                    };
                    // The Source fact names the reporting device, because this node holds only
                    // what that device's LLDP table said.
                    node.Facts.Add(new(DiscoveryStrings.Fact_Source, DiscoveryStrings.Snmp_ReportedBy + " " + device.Node.Name));
                    node.Facts.Add(new(DiscoveryStrings.Fact_Chassis, n.ChassisId));
                    if (n.Addresses.Count > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Management, string.Join(", ", n.Addresses)));
                    if (NetworkTopology.CapabilityText(n.Capabilities) is { Length: > 0 } caps) node.Facts.Add(new(DiscoveryStrings.Fact_Capabilities, caps));

                    // The neighbour is keyed by chassis id with Polled null. Its addresses and
                    // name are registered so that a later report of the same box resolves to this
                    // node instead of creating a second one.
                    peer = Add(n.ChassisId, node, null);
                    foreach (var a in n.Addresses) byKey.TryAdd(a, peer);
                    if (n.SystemName is not null) byKey.TryAdd("name:" + n.SystemName, peer);
                }

                // A device that hears itself gets no link. The link stores this device's ifIndex
                // and port name, the peer, and the peer's port text.
                if (!ReferenceEquals(peer, device))
                {
                    device.Links.Add((n.IfIndex, n.LocalPortName, peer, n.PortDescription ?? n.PortId));
                    // An unpolled neighbour has no table of its own, so the reverse link is
                    // written here with a null local ifIndex. Polled peers get their reverse link
                    // only from their own LLDP report.
                    if (peer.Polled is null)
                        peer.Links.Add((null, n.PortDescription ?? n.PortId, device, n.LocalPortName));
                }
            }
        }

        // The root is chosen in this order: a polled device whose address is a local gateway, then
        // any node already of kind Gateway, then the node with the most links. First() cannot
        // fail, because at least one device answered.
        var root = all.FirstOrDefault(d => d.Polled is not null && gatewayIps.Contains(d.Polled.Address))
                   ?? all.FirstOrDefault(d => d.Node.Kind == TopologyKind.Gateway)
                   ?? all.OrderByDescending(d => d.Links.Count).First();

        // Compares Devices by reference. A Device counts as placed exactly when it has a key here,
        // and the root maps to null.
        var parent = new Dictionary<Device, Device?>(ReferenceEqualityComparer.Instance);

        // Walks the cables breadth-first from start, using a List plus an index as the queue. It
        // follows links the current device reported and also links other devices reported towards
        // it, so a cable seen from one end only still connects. A device already in parent is
        // skipped, which keeps the result a tree.
        void Attach(Device start, Device? attachedTo = null)
        {
            parent[start] = attachedTo;

            // breadth-first over cables, skipping what is already placed
            var queue = new List<Device> { start };
            for (var i = 0; i < queue.Count; i++)
            {
                var current = queue[i];
                foreach (var peer in current.Links.Select(l => l.Peer)
                             .Concat(all.Where(d => d.Links.Any(l => l.Peer == current))))
                {
                    if (parent.ContainsKey(peer)) continue;
                    parent[peer] = current;
                    queue.Add(peer);

                    // Gets the port and interface on the current side. The uplink speed comes from
                    // that interface, or 0 when there is none. Errors above zero mark it Notice;
                    // iface! holds because a null iface never compares greater than 0. The last
                    // argument is the port on the peer's side, which is null when the peer
                    // reported no link back.
                    var (port, iface) = PortOf(current, peer);
                    var bad = iface?.Errors > 0 ? TopologyLevel.Notice : TopologyLevel.Normal;
                    peer.Node.Uplink = new TopologyLink(
                        port, iface?.SpeedMbps ?? 0, false, null, null, bad,
                        bad == TopologyLevel.Notice ? string.Format(DiscoveryStrings.Snmp_InErrors, iface!.InErrors, iface.OutErrors) : null,
                        false, PortOf(peer, current).Port);

                    current.Node.Children.Add(peer.Node);
                }
            }
        }

        // Counts parent hops up to the root. A device that has not been placed, or the root
        // itself, has depth 0.
        int Depth(Device d)
        {
            var n = 0;
            while (parent.TryGetValue(d, out var p) && p is not null) { d = p; n++; }
            return n;
        }

        // The root is laid out first, so the orphan pass below can compare depths in a tree that
        // already exists.
        Attach(root, null);

        // an answering device no cable reaches hangs where a bridge learned its
        // own MAC, on the deepest port that carries no cable
        var changed = true;
        // Repeats until a whole round places nothing, because placing one orphan can make its own
        // forwarding table and cables available to the next. Each orphan goes to the deepest
        // placed device that learned one of its own MACs on a port without a cable. For example,
        // if it is learned on core port 3 (depth 0) and access port 12 (depth 1), it hangs under
        // the access switch.
        while (changed)
        {
            changed = false;
            foreach (var orphan in all.Where(d => d.Polled is not null && !parent.ContainsKey(d)).ToArray())
            {
                var macs = orphan.Polled!.OwnMacs.ToHashSet(StringComparer.OrdinalIgnoreCase);
                var seen = all.Where(d => d.Polled is not null && parent.ContainsKey(d))
                    .SelectMany(d => d.Polled!.Fdb
                        .Where(f => macs.Contains(f.Mac) && !d.Links.Any(l => l.LocalPort == f.IfIndex))
                        .Select(f => (Device: d, Port: f.IfIndex)))
                    .OrderByDescending(x => Depth(x.Device))
                    .FirstOrDefault();
                // When no placed bridge learned the MAC, the default tuple has a null Device, and
                // the orphan waits for a later round.
                if (seen.Device is null) continue;

                var iface = seen.Device.Polled!.Interfaces.FirstOrDefault(i => i.Index == seen.Port);
                // The port name comes from the interface, falling back to the ifIndex as invariant
                // text, for example "12".
                var port = iface?.Name ?? seen.Port.ToString(CultureInfo.InvariantCulture);
                // The new link marks this port as carrying a cable. PlaceEndDevices therefore no
                // longer treats it as a host port, and Attach can walk from here to the orphan.
                seen.Device.Links.Add((seen.Port, port, orphan, null));
                parent[orphan] = seen.Device;
                orphan.Node.Uplink = new TopologyLink(port, iface?.SpeedMbps ?? 0, false, null, DiscoveryStrings.Snmp_ByFdb);
                seen.Device.Node.Children.Add(orphan.Node);
                // Continues the breadth-first walk from the orphan, so the devices cabled to it
                // come along at the right depth.
                Attach(orphan, seen.Device);
                changed = true;
            }
        }

        // what answered but no cable reaches hangs below the root
        foreach (var d in all.Where(d => d.Polled is not null && !parent.ContainsKey(d)).ToArray())
        {
            // Any polled device still unplaced hangs under the root. Attach then pulls in whatever
            // is cabled to it.
            d.Node.Uplink = new TopologyLink(null, 0, false, null, DiscoveryStrings.Topo_Upstream,
                TopologyLevel.Normal, null, true);
            root.Node.Children.Add(d.Node);
            Attach(d, root);
        }

        // ---- who is behind which port -----------------------------------
        var placed = PlaceEndDevices(all, parent, adapters, peers, computerName, upnpNames);

        // ---- wireless clients (G7.6) ------------------------------------
        // A station is placed where the device that reported it sits, under
        // its *access point* when the controller reported the point itself —
        // never under a cable that was not asked.

        PlaceStations(all, byKey, root, placed, adapters, peers, computerName, upnpNames);

        // What was asked and did not answer is still worth showing, with what
        // the link cannot say by name because the device could not be asked.
        foreach (var d in devices.Where(d => !d.Answered))
        {
            // A silent device that already exists as a node, for example an LLDP neighbour with
            // that management address, is annotated in place instead of being added twice.
            var silent = byKey.GetValueOrDefault(d.Address)
                         ?? (d.RequestedChassisId is { } rid ? byKey.GetValueOrDefault(rid) : null);
            if (silent is not null)
            {
                silent.Node.Source = d;
                silent.Node.Subtitle = d.Address + " · " + DiscoveryStrings.Snmp_NoAnswerShort;
                silent.Node.Raise(TopologyLevel.Notice, string.Format(DiscoveryStrings.Snmp_DeviceSilent, d.Address, d.Error));
                continue;
            }

            // Otherwise a node of its own goes under the root, named by its UPnP label if there is
            // one, or else by its address.
            var node = new TopologyNode("snmp-silent/" + d.Address, TopologyKind.Device, upnpNames.GetValueOrDefault(d.Address)?.Label ?? d.Address)
            {
                Source = d,
                Subtitle = d.Address + " · " + DiscoveryStrings.Snmp_NoAnswerShort + " (" + d.Error + ")",
            };
            node.Raise(TopologyLevel.Notice, string.Format(DiscoveryStrings.Snmp_DeviceSilent, d.Address, d.Error));
            // what is known of the peer stays on its one node (not again under Not placed)
            if (peers.FirstOrDefault(p => p.Current && p.Mac is not null && p.Addresses.Contains(d.Address)) is { } known)
            {
                node.Facts.Add(new(DiscoveryStrings.Fact_Address, string.Join(", ", known.Addresses)));
                node.Facts.Add(new(DiscoveryStrings.Fact_Mac, NetworkTopology.FormatMac(known.Mac)));
            }
            node.Uplink = new TopologyLink(null, 0, false, null, null, TopologyLevel.Normal, null, true);
            root.Node.Children.Add(node);
        }

        // A current peer with a MAC counts as unplaced when no forwarding table or station list
        // placed its MAC, its address is not an answering or silent device, and its MAC is not a
        // device's own.
        var unplaced = peers.Where(p => p.Current && p.Mac is not null
                        && !placed.Contains(NetworkTopology.FormatMac(p.Mac))
                        && !all.Any(d => d.Polled?.Address is { } a && p.Addresses.Contains(a))
                        && !devices.Any(d => !d.Answered && p.Addresses.Contains(d.Address))
                        && !all.Any(d => d.Polled?.OwnMacs.Contains(NetworkTopology.FormatMac(p.Mac)) == true)
        ).ToArray();
        if (unplaced.Length > 0)
        {
            var seg = new TopologyNode("seg/unplaced", TopologyKind.Segment, DiscoveryStrings.Snmp_Unplaced)
            {
                Subtitle = string.Format(DiscoveryStrings.Topo_SegmentCount, unplaced.Length),
                Uplink = new TopologyLink(null, 0, false, null, null, TopologyLevel.Normal, null, true),
            };
            seg.Facts.Add(new(DiscoveryStrings.Fact_Source, DiscoveryStrings.Snmp_UnplacedNote));
            // At most SegmentLimit peers become children. The note added afterwards counts the
            // rest.
            foreach (var peer in unplaced.Take(NetworkTopology.SegmentLimit))
            {
                var u = peer.Addresses.Select(a => upnpNames.GetValueOrDefault(a)).FirstOrDefault(x => x != null);
                var node = new TopologyNode("peer/" + peer.Id, TopologyKind.Device,
                    peer.HostName is { Length: > 0 } host ? host.Split('.')[0] : u?.Label ?? peer.Addresses.FirstOrDefault() ?? peer.Id)
                {
                    Subtitle = peer.HostName is { Length: > 0 } ? peer.Addresses.FirstOrDefault() : NetworkTopology.FormatMac(peer.Mac),
                    Source = peer,
                };
                node.Facts.Add(new(DiscoveryStrings.Fact_Address, string.Join(", ", peer.Addresses)));
                node.Facts.Add(new(DiscoveryStrings.Fact_Mac, NetworkTopology.FormatMac(peer.Mac)));
                if (u is not null) UpnpFacts(node, u);
                seg.Children.Add(node);
            }

            if (unplaced.Length > NetworkTopology.SegmentLimit) seg.Notes.Add(string.Format(DiscoveryStrings.Topo_SegmentMore, unplaced.Length - NetworkTopology.SegmentLimit));
            root.Node.Children.Add(seg);
        }

        var result = new List<TopologyNode>();
        // Only a root that is or looks like a gateway is hung under a synthetic Internet node,
        // with its uplink labelled WAN. Either way the result holds one top-level node.
        if (root.Node.Kind == TopologyKind.Gateway || root.Polled is not null && gatewayIps.Contains(root.Polled.Address))
        {
            var internet = new TopologyNode("internet", TopologyKind.Internet, DiscoveryStrings.Topo_Internet)
            {
                Subtitle = DiscoveryStrings.Topo_InternetNote,
            };
            root.Node.Uplink = new TopologyLink(null, 0, false, null, "WAN", TopologyLevel.Normal, null, true);
            internet.Children.Add(root.Node);
            result.Insert(0, internet);
        }
        else
        {
            result.Insert(0, root.Node);
        }

        return result;
    }

    /// <summary>
    /// Places what the bridges learned behind their ports and returns the MACs
    /// it placed.
    /// </summary>
    private static HashSet<string> PlaceEndDevices(
        List<Device> all,
        Dictionary<Device, Device?> parent,
        IReadOnlyList<NetworkAdapterInfo> adapters,
        IReadOnlyList<NetworkPeer> peers,
        string? computerName,
        Dictionary<string, UpnpDevice> upnp)
    {
        // MACs that belong to the network itself: the devices' own MACs plus every Device key
        // (chassis ids or addresses). A forwarding entry for any of them is not treated as a host.
        var infrastructure = all.SelectMany(d => d.Polled?.OwnMacs ?? [])
            .Concat(all.Select(d => d.Key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Depth follows the same parent map that Build filled, so it measures hops from the root.
        int Depth(Device d)
        {
            var n = 0;
            while (parent.TryGetValue(d, out var p) && p is not null) { d = p; n++; }
            return n;
        }

        // Merges the ARP tables of all polled devices into one map, keeping the first IP seen for
        // each MAC regardless of case.
        var arp = all.SelectMany(d => d.Polled?.Arp ?? [])
            .GroupBy(a => a.Mac, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Ip, StringComparer.OrdinalIgnoreCase);
        // Keyed by the formatted MAC, so a forwarding entry for one of this computer's connected
        // adapters can be shown as the computer itself.
        var adapterByMac = adapters.Where(a => a.Connected && a.Mac is not null)
            .GroupBy(a => NetworkTopology.FormatMac(a.Mac!))
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Groups the end-device nodes by the Device they hang under and the port name. A null port
        // means no cable-free port was found.
        var behind = new Dictionary<(Device, string?), List<TopologyNode>>();
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Collects every forwarding entry of every polled device, drops infrastructure MACs and
        // group addresses, and groups what is left by MAC. In the IEEE MAC layout the low bit of
        // the first octet marks a group address, so "01:…" is dropped and "00:…" is kept.
        foreach (var entries in all.Where(d => d.Polled is not null)
                     .SelectMany(d => d.Polled!.Fdb.Select(f => (Device: d, f)))
                     .Where(s =>
                     {
                         // the devices themselves are no end devices, and unicast entries only
                         if (infrastructure.Contains(s.f.Mac)) return false;
                         var octet = Convert.ToByte(s.f.Mac[..2], 16);
                         return (octet & 1) == 0;
                     })
                     .GroupBy(s => s.f.Mac, StringComparer.OrdinalIgnoreCase))
        {
            // Every unicast MAC grouped here counts as placed, including this computer's own
            // adapters.
            placed.Add(entries.Key);

            // the deepest place the bridge put this source, on a port that carries no cable
            var edge = entries.Where(s => !s.Device.Links.Any(l => l.LocalPort == s.f.IfIndex))
                .OrderByDescending(s => Depth(s.Device)).FirstOrDefault();
            Device from;
            string? port;
            if (edge.Device is not null)
            {
                from = edge.Device;
                port = from.Polled!.Interfaces.FirstOrDefault(i => i.Index == edge.f.IfIndex)?.Name ?? edge.f.IfIndex.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // A source only ever attached somewhere else by what the devices
                // themselves say about a cable (4F). The cable is what it is.
                var deepest = entries.OrderByDescending(s => Depth(s.Device)).First();
                var by = deepest.Device.Links.FirstOrDefault(l => l.LocalPort == deepest.f.IfIndex).Peer;
                if (by is not null && parent.GetValueOrDefault(by) == deepest.Device) { from = by; port = null; }
                else { from = deepest.Device; port = null; }
            }
            // The IP comes from ARP, then from a peer with the same MAC. The empty string stands
            // for none, and the later checks test ip.Length.
            var ip = arp.GetValueOrDefault(entries.Key)
                     ?? peers.FirstOrDefault(p => NetworkTopology.FormatMac(p.Mac) == entries.Key)?.Addresses.FirstOrDefault()
                     ?? "";

            var peer = peers.FirstOrDefault(p => NetworkTopology.FormatMac(p.Mac) == entries.Key);

            // One of this computer's adapters hangs directly under the device as a Computer node
            // and is not grouped into a segment. Its speed comes from the matching named
            // interface, or else from the adapter.
            if (adapterByMac.TryGetValue(entries.Key, out var self))
            {
                var node = new TopologyNode("pc/" + self.Id, TopologyKind.Computer, computerName ?? DiscoveryStrings.Topo_ThisComputer)
                {
                    Subtitle = self.Name,
                    Source = self,
                };
                node.Facts.Add(new(DiscoveryStrings.Fact_Address,
                    string.Join(", ", self.Addresses.Select(a => a.Address + "/" + a.PrefixLength))));
                node.Facts.Add(new(DiscoveryStrings.Fact_Mac, entries.Key));
                node.Uplink = new TopologyLink(port, from.Polled?.Interfaces.FirstOrDefault(i => i.Name == port)?.SpeedMbps ?? self.SpeedMbps,
                    self.IsWireless, null, null,
                    TopologyLevel.Normal, null, port is null, port is not null ? self.Name : null);
                from.Node.Children.Add(node);
            }
            else
            {
                // A UPnP reply is found by IP. The label is the first label of the host name, then
                // the UPnP label, then the IP, then the MAC.
                var upnpDevice = upnp.GetValueOrDefault(ip);
                var node = new TopologyNode("mac/" + entries.Key, TopologyKind.Device,
                    peer?.HostName is { Length: > 0 } host ? host.Split('.')[0] : upnpDevice?.Label ?? (ip.Length > 0 ? ip : entries.Key))
                {
                    // The subtitle shows the port (if any), then the IP when a host name is known,
                    // or the MAC otherwise. Null parts are dropped before joining.
                    Subtitle = string.Join(" · ", new[] { port, ip.Length > 0 && peer?.HostName is not null ? ip : entries.Key }.Where(s => s is not null)),
                    Source = peer,
                };
                if (port is not null) node.Uplink = new TopologyLink(port, from.Polled?.Interfaces.FirstOrDefault(i => i.Name == port)?.SpeedMbps ?? 0);

                node.Facts.Add(new(DiscoveryStrings.Fact_Mac, entries.Key));
                if (ip.Length > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Address, ip));
                if (upnpDevice is not null) UpnpFacts(node, upnpDevice);
                if (port is not null) node.Facts.Add(new(DiscoveryStrings.Fact_Port, from.Node.Name + " · " + port));
                // Lists each device/ifIndex where the MAC was learned, with its VLAN when one was
                // given, without duplicates.
                node.Facts.Add(new(DiscoveryStrings.Fact_Source, string.Join(", ", entries
                    .Select(s => s.Device.Node.Name + "/" + s.f.IfIndex + (s.f.Vlan is { } v ? $" (FDB {v})" : "")).Distinct())));

                if (!behind.TryGetValue((from, port), out var list)) behind[(from, port)] = list = [];
                list.Add(node);
            }
        }

        // A port the devices share is shown as a segment carrying what is
        // behind it; one host that replies does not become one.
        foreach (var device in all)
        {
            // Collects the groups hanging under this device. A device with none gets no segment.
            var own = behind.Where(g => ReferenceEquals(g.Key.Item1, device)).ToArray();
            if (own.Length == 0) continue;

            // A named port with more than one host gets a segment of its own. For example, three
            // hosts on port 5 become one segment with three children.
            var sharedPorts = own.Where(g => g.Key.Item2 is not null && g.Value.Count > 1).ToArray();
            foreach (var shared in sharedPorts)
            {
                var seg = new TopologyNode("seg/" + device.Key + "/" + shared.Key.Item2, TopologyKind.Segment,
                    string.Format(DiscoveryStrings.Snmp_SharedPort, shared.Key.Item2))
                {
                    Subtitle = string.Format(DiscoveryStrings.Snmp_Learned, shared.Value.Count),
                    // a forwarding table cannot say at what speed a port runs
                    Uplink = new TopologyLink(shared.Key.Item2),
                };
                seg.Facts.Add(new(DiscoveryStrings.Fact_Source, DiscoveryStrings.Snmp_SharedPortNote));
                seg.Children.AddRange(shared.Value.Take(NetworkTopology.SegmentLimit));
                if (shared.Value.Count > NetworkTopology.SegmentLimit) seg.Notes.Add(string.Format(DiscoveryStrings.Topo_SegmentMore, shared.Value.Count - NetworkTopology.SegmentLimit));
                device.Node.Children.Add(seg);
            }

            // Single-host ports and the port-less group share one segment per device, sorted by
            // subtitle and cut at SegmentLimit.
            var rest = own.Except(sharedPorts).SelectMany(g => g.Value).ToList();
            if (rest.Count == 0) continue;

            var nd = new TopologyNode("seg/" + device.Key, TopologyKind.Segment,
                string.Format(DiscoveryStrings.Snmp_DevicesAt, device.Node.Name))
            {
                Subtitle = string.Format(DiscoveryStrings.Snmp_Learned, rest.Count),
                Uplink = new TopologyLink(),
            };
            nd.Facts.Add(new(DiscoveryStrings.Fact_Source, DiscoveryStrings.Snmp_FdbSource));
            nd.Children.AddRange(rest.OrderBy(n => n.Subtitle, StringComparer.OrdinalIgnoreCase).Take(NetworkTopology.SegmentLimit));
            if (rest.Count > NetworkTopology.SegmentLimit) nd.Notes.Add(string.Format(DiscoveryStrings.Topo_SegmentMore, rest.Count - NetworkTopology.SegmentLimit));
            device.Node.Children.Add(nd);
        }

        return placed;
    }

    /// <summary>
    /// Places the stations the devices reported: under the access point they
    /// are associated with, in a Wi-Fi segment of their own.
    /// </summary>
    private static void PlaceStations(
        List<Device> all,
        Dictionary<string, Device> byKey,
        Device root,
        HashSet<string> placed,
        IReadOnlyList<NetworkAdapterInfo> adapters,
        IReadOnlyList<NetworkPeer> peers,
        string? computerName,
        Dictionary<string, UpnpDevice> upnp)
    {
        // Only devices that reported Wi-Fi clients or networks take part. Without any of them,
        // nothing changes.
        var wifi = all.Where(d => d.Polled is { } p && (p.WifiClients.Count > 0 || p.WifiNetworks.Count > 0)).ToArray();
        if (wifi.Length == 0) return;

        foreach (var device in wifi)
        {
            var p = device.Polled!;
            foreach (var w in p.WifiNetworks)
                device.Node.Facts.Add(new(DiscoveryStrings.Fact_Ssid + (w.Ssid is not null ? " " + w.Ssid : ""), SnmpWirelessText.Describe(w)));

            // a network named without any client signal is worth saying
            if (p.WifiNetworks.Count > 0 && p.WifiClients.Count == 0)
                device.Node.Facts.Add(new(DiscoveryStrings.Fact_Signal, DiscoveryStrings.Wlan_NoClientSignal));

            // A device with its own network, or with a client that is not on another access point,
            // becomes an AccessPoint, but only if it was a Switch or Device. Gateways keep their
            // kind.
            if (p.WifiNetworks.Count > 0 || p.WifiClients.Any(c => !c.OnOtherAccessPoint))
                // a device with a radio of its own is an access point
                device.Node.Kind = device.Node.Kind is TopologyKind.Switch or TopologyKind.Device
                    ? TopologyKind.AccessPoint : device.Node.Kind;
        }

        // Networks alone add facts only. Station placement needs at least one reported client.
        if (!wifi.Any(d => d.Polled!.WifiClients.Count > 0)) return;

        // what is already on the map, and where
        var parent = new Dictionary<TopologyNode, TopologyNode?>(ReferenceEqualityComparer.Instance);
        // Records the parent of every node below the given one, recursively.
        void Index(TopologyNode node)
        {
            foreach (var c in node.Children) { parent[c] = node; Index(c); }
        }

        Index(root.Node);
        var nodes = root.Node.DescendantsAndSelf().ToArray();
        // Maps the MAC each node stands for (see Identification) to the first node found with that
        // MAC.
        var byMac = nodes.Where(n => Identification(n) is not null)
            .GroupBy(n => Identification(n)!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byIp = nodes.SelectMany(n => n.Facts.Where(f => f.Label == DiscoveryStrings.Fact_Address)
                .SelectMany(f => f.Value.Split(", ")).Select(ip => (ip: ip.Split('/')[0], n)))
            .GroupBy(x => x.ip)
            .ToDictionary(g => g.Key, g => g.First().n);

        var arp = all.SelectMany(d => d.Polled?.Arp ?? []).GroupBy(a => a.Mac, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Ip, StringComparer.OrdinalIgnoreCase);
        var adapterByMac = adapters.Where(a => a.Connected && a.Mac is not null)
            .GroupBy(a => NetworkTopology.FormatMac(a.Mac!))
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Removes a node from its parent and from the index. A node not in the index, or indexed
        // with a null parent, is left alone. A segment left empty is removed in turn, recursively;
        // one that still has children gets its count refreshed.
        void Detach(TopologyNode node)
        {
            if (!parent.Remove(node, out var p) || p is null) return;
            p.Children.Remove(node);
            // a segment whose children moved away is not a place any more
            if (p.Kind == TopologyKind.Segment && p.Id != "seg/unplaced")
            {
                if (p.Children.Count == 0) Detach(p);
                else p.Subtitle = string.Format(DiscoveryStrings.Snmp_Learned, p.Children.Count);
            }
        }

        // Adds a child and keeps the parent index in step, so a later Detach can find it.
        void Attach(TopologyNode under, TopologyNode node)
        {
            under.Children.Add(node);
            parent[node] = under;
        }

        // accessPoints caches the resolved node per AP key. groups holds one Wi-Fi segment per
        // access-point node.
        var accessPoints = new Dictionary<string, TopologyNode>(StringComparer.OrdinalIgnoreCase);
        var groups = new Dictionary<TopologyNode, TopologyNode>(ReferenceEqualityComparer.Instance);

        // Finds the node a station belongs under. A station on the reporter's own radio belongs to
        // the reporter. Otherwise the access point is looked up by MAC, IP or name, in that order,
        // first among known devices and then among map nodes. The key assumes at least one of the
        // three is set.
        TopologyNode AccessPoint(Device reporter, SnmpStation s)
        {
            if (!s.OnOtherAccessPoint) return reporter.Node;

            var key = s.ApMac ?? s.ApIp ?? s.ApName!;
            if (accessPoints.TryGetValue(key, out var existing)) return existing;

            // the point itself, as far as the map knows about it
            var point = s.ApMac is not null ? byKey.GetValueOrDefault(s.ApMac)?.Node : null;
            point ??= s.ApIp is not null ? byKey.GetValueOrDefault(s.ApIp)?.Node : null;
            point ??= s.ApName is not null ? byKey.GetValueOrDefault("name:" + s.ApName)?.Node : null;
            point ??= s.ApMac is not null ? byMac.GetValueOrDefault(s.ApMac) : null;
            point ??= s.ApIp is not null ? byIp.GetValueOrDefault(s.ApIp) : null;

            if (point is not null)
            {
                // what carries stations is an access point
                if (point.Kind is TopologyKind.Switch or TopologyKind.Device) point.Kind = TopologyKind.AccessPoint;
                // Only a node made from a learned MAC is renamed; named devices keep their own
                // name.
                if (s.ApName is not null && point.Id.StartsWith("mac/", StringComparison.Ordinal)) point.Name = s.ApName;

                // an access point does not sit inside a segment; it hangs from what is above it
                var place = parent.GetValueOrDefault(point);
                // When the access point sits in a segment, it is moved up to hang from that
                // segment's parent. If that empties the segment, Detach removes it.
                if (place is { Kind: TopologyKind.Segment })
                {
                    var anchor = parent.GetValueOrDefault(place);
                    if (anchor is not null) { Detach(point); Attach(anchor, point); }
                }
            }
            else
            {
                // An access point that the map does not know is created under the device that
                // reported it, keyed "wap/" plus the AP key.
                point = new TopologyNode("wap/" + key, TopologyKind.AccessPoint, s.ApName ?? s.ApIp ?? s.ApMac!)
                {
                    Subtitle = s.ApIp ?? s.ApMac,
                    Uplink = new TopologyLink(null, 0, false, null, DiscoveryStrings.Wlan_ViaController, TopologyLevel.Normal, null, true),
                };
                point.Facts.Add(new(DiscoveryStrings.Fact_Source, DiscoveryStrings.Snmp_ReportedBy + " " + reporter.Node.Name));
                if (s.ApMac is not null) point.Facts.Add(new(DiscoveryStrings.Fact_Mac, s.ApMac));
                if (s.ApIp is not null) point.Facts.Add(new(DiscoveryStrings.Fact_Management, s.ApIp));
                Attach(reporter.Node, point);
            }
            return accessPoints[key] = point;
        }

        // Returns the Wi-Fi segment of an access point, creating it on first use. A segment that
        // Detach removed after it emptied is attached again.
        TopologyNode Group(TopologyNode ap)
        {
            if (groups.TryGetValue(ap, out var g)) { if (!parent.ContainsKey(g)) Attach(ap, g); return g; }
            var box = new TopologyNode("seg/wifi/" + ap.Id, TopologyKind.Segment, DiscoveryStrings.Wlan_Segment)
            {
                Uplink = new TopologyLink(null, 0, true),
            };
            box.Facts.Add(new(DiscoveryStrings.Fact_Source, DiscoveryStrings.Wlan_SegmentNote));
            Attach(ap, box);
            return groups[ap] = box;
        }

        // Stations are taken per reporting device, strongest signal first, with an unknown dBm
        // sorted as -200. The final cut at SegmentLimit therefore keeps the stronger ones that
        // were added first.
        foreach (var device in wifi)
        foreach (var s in device.Polled!.WifiClients.OrderByDescending(c => c.Dbm ?? -200))
        {
            // a station that is itself one of the devices stays where the cables put it
            if (byKey.ContainsKey(s.Mac)) continue;

            var under = AccessPoint(device, s);

            // The IP comes from the station, then ARP, then a peer with the same MAC. The empty
            // string means none.
            var ip = s.Ip
                     ?? arp.GetValueOrDefault(s.Mac)
                     ?? peers.FirstOrDefault(p => NetworkTopology.FormatMac(p.Mac) == s.Mac)?.Addresses.FirstOrDefault()
                     ?? "";

            var node = byMac.GetValueOrDefault(s.Mac);
            // A station already hanging as the access point node itself is neither moved nor
            // counted.
            if (!ReferenceEquals(node, under))
            {
                // A new node is made only for a MAC the map does not show yet. An existing node,
                // for example a host learned behind a wired port, is detached and moved here
                // instead.
                if (node is null)
                {
                    // The monitor is this computer; its own Wi-Fi need not have
                    // been asked, and a client that was must not show twice.
                    var peer = peers.FirstOrDefault(p => NetworkTopology.FormatMac(p.Mac) == s.Mac);
                    // This computer's own adapter becomes its Computer node, so it is not shown
                    // twice.
                    if (adapterByMac.TryGetValue(s.Mac, out var self))
                    {
                        node = new TopologyNode("pc/" + self.Id, TopologyKind.Computer, computerName ?? DiscoveryStrings.Topo_ThisComputer)
                        {
                            Subtitle = self.Name, Source = self,
                        };
                        node.Facts.Add(new(DiscoveryStrings.Fact_Address,
                            string.Join(", ", self.Addresses.Select(a => a.Address + "/" + a.PrefixLength))));
                    }
                    else
                    {
                        var what = upnp.GetValueOrDefault(ip);
                        node = new TopologyNode("mac/" + s.Mac, TopologyKind.Device,
                            peer?.HostName is { Length: > 0 } host ? host.Split('.')[0] : s.Name ?? what?.Label ?? (ip.Length > 0 ? ip : s.Mac))
                        {
                            Subtitle = ip.Length > 0 ? ip : s.Mac,
                            Source = peer,
                        };
                        if (ip.Length > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Address, ip));
                        if (what is not null) UpnpFacts(node, what);
                    }

                    node.Facts.Add(new(DiscoveryStrings.Fact_Mac, s.Mac));
                    // Registering the MAC means a later report of the same station finds this node
                    // and moves it.
                    byMac[s.Mac] = node;
                }
                else Detach(node);

                placed.Add(s.Mac);

                // A signal below -80 dBm is a Notice, so -85 is flagged while -80 and an unknown
                // signal are not.
                var level = s.Dbm is < -80 ? TopologyLevel.Notice : TopologyLevel.Normal;
                // The link speed is the larger of the transmit and receive rates, or 0 when
                // neither is known.
                node.Uplink = new TopologyLink(s.Ssid, Math.Max(s.TxMbps ?? 0, s.RxMbps ?? 0), true,
                    s.Dbm is { } db ? SnmpStation.Quality(db) : null,
                    SnmpWirelessText.Describe(s),
                    level, level == TopologyLevel.Notice ? string.Format(DiscoveryStrings.Wlan_WeakClient, s.Dbm) : null);
                if (level == TopologyLevel.Notice) node.Raise(level, string.Format(DiscoveryStrings.Wlan_WeakClient, s.Dbm));
                // Drops the wired Port fact a moved node carried, because it now hangs by radio.
                node.Facts.RemoveAll(f => f.Label == DiscoveryStrings.Fact_Port);
                node.Facts.Add(new(DiscoveryStrings.Fact_Signal, SnmpWirelessText.Describe(s)));
                if (s.Ssid is not null) node.Facts.Add(new(DiscoveryStrings.Fact_Ssid, s.Ssid));
                if (s.Channel is { } chan) node.Facts.Add(new(DiscoveryStrings.Fact_Band, chan.ToString(System.Globalization.CultureInfo.CurrentCulture)));
                // the radio a station passed through applies to *that* access point, not the controller's own
                if (s.Interface is not null && !s.OnOtherAccessPoint) node.Facts.Add(new(DiscoveryStrings.Wlan_Radio, s.Interface));
                if (s.NoiseDbm is { } noise) node.Facts.Add(new(DiscoveryStrings.Wlan_Noise, noise + " dBm"));
                if (s.DistanceM is { } dist) node.Facts.Add(new(DiscoveryStrings.Wlan_Distance, dist + " m"));
                if (s.Connected is { } conn) node.Facts.Add(new(DiscoveryStrings.Wlan_Associated, Duration(conn)));
                if (s.User is not null) node.Facts.Add(new(DiscoveryStrings.Wlan_User, s.User));
                node.Facts.Add(new(DiscoveryStrings.Fact_Source, "SNMP · " + s.Source + " · " + device.Node.Name));

                // A Computer node hangs directly under the access point; any other station goes
                // into the access point's Wi-Fi segment.
                Attach(node.Kind == TopologyKind.Computer ? under : Group(under), node);
                under.WifiStations.Add(new(s, node));
            }
        }

        // Refreshes each segment's count, removes empty ones, and cuts the rest at SegmentLimit,
        // noting how many were removed.
        foreach (var (_, box) in groups)
        {
            box.Subtitle = string.Format(DiscoveryStrings.Snmp_Learned, box.Children.Count);
            if (box.Children.Count == 0) Detach(box);
            else if (box.Children.Count > NetworkTopology.SegmentLimit)
            {
                box.Notes.Add(string.Format(DiscoveryStrings.Topo_SegmentMore, box.Children.Count - NetworkTopology.SegmentLimit));
                box.Children.RemoveRange(NetworkTopology.SegmentLimit, box.Children.Count - NetworkTopology.SegmentLimit);
            }
        }
    }

    /// <summary>
    /// Worked examples: 1.5 days gives "1 d 12 h", 90 minutes gives "1 h 30 min", and 45 seconds
    /// gives "0 min".
    /// </summary>
    private static string Duration(TimeSpan t) =>
        t.TotalDays >= 1 ? $"{(int)t.TotalDays} d {t.Hours} h"
        : t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min"
        : $"{(int)t.TotalMinutes} min";

    /// <summary>
    /// Model and Serial are added only when the node has none yet, so SNMP values take precedence.
    /// The UPnP flags can still override the node's kind.
    /// </summary>
    private static void UpnpFacts(TopologyNode node, UpnpDevice u)
    {
        // A Model fact already on the node, such as one DeviceFacts added from SNMP, is kept, and
        // the UPnP model is not added.
        if (u.Model is not null && !node.Facts.Any(f => f.Label == DiscoveryStrings.Fact_Model))
            node.Facts.Add(new(DiscoveryStrings.Fact_Model, u.Model));
        if (u.Serial is not null && !node.Facts.Any(f => f.Label == DiscoveryStrings.Fact_Serial))
            node.Facts.Add(new(DiscoveryStrings.Fact_Serial, u.Serial));
        // The source line joins name, manufacturer and model, leaving out the ones that are null.
        node.Facts.Add(new(DiscoveryStrings.Fact_Source + " UPnP", string.Join(" · ", new[] { u.Name, u.Manufacturer, u.Model }.Where(x => x is not null))));
        if (u.DeviceType is not null) node.Facts.Add(new("UPnP deviceType", u.DeviceType));

        // Gateway wins over AccessPoint when both flags are set.
        if (u.IsGateway) node.Kind = TopologyKind.Gateway;
        else if (u.IsAccessPoint) node.Kind = TopologyKind.AccessPoint;
    }

    /// <summary>What kind of box answered.</summary>
    private static TopologyKind Kind(SnmpDevice d, HashSet<string> gateways)
    {
        // The checks run in order and the first match wins: gateway address, access-point wording,
        // signs of a bridge, signs of a router, then Device.
        if (gateways.Contains(d.Address)) return TopologyKind.Gateway;

        // A null description or name concatenates as empty. " AP" and "UAP" are matched
        // case-sensitively, and " AP" needs the leading space.
        var text = (d.Description + " " + d.Name);
        if (text.Contains("access point", StringComparison.OrdinalIgnoreCase) ||
            text.Contains(" AP", StringComparison.Ordinal) ||
            text.Contains("UAP", StringComparison.Ordinal))
            return TopologyKind.AccessPoint;

        // a bridge that sees foreign MACs behind several ports is a switch
        if (d.Fdb.Count > 0 || d.Neighbors.Count > 0 || d.Interfaces.Count(i => i.Up) > 4)
            return TopologyKind.Switch;

        // one that *is* a router, if it says so
        if (d.Arp.Count > 0 && (d.Forwarding ?? d.Arp.Select(a => a.IfIndex).Distinct().Count() > 1))
            return TopologyKind.Gateway;

        // For example, a box with no forwarding entries, no neighbours, three up ports and ARP on
        // ifIndex 1 and 2 with Forwarding unknown is a Gateway. With ARP on one ifIndex only, it
        // reaches this line and is a Device.
        return TopologyKind.Device;
    }

    /// <summary>
    /// The model comes from the explicit model first, then from NetworkHardwareIdentity, and
    /// otherwise from the description's first segment.
    /// </summary>
    private static string? Model(SnmpDevice d)
    {
        if (d.Model is { } model) return model;
        if (NetworkHardwareIdentity.ModelFromDescription(d.Description) is { } guess) return guess;

        // none of the OIDs to name a model is common; a device that calls itself
        // one thing in its description is worth believing, but only the first line
        var first = d.Description?.Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
        // The first segment before a line break or comma is trimmed and cut to 60 characters. For
        // example, "Edge switch 24, rev B" gives "Edge switch 24".
        return first is { Length: > 0 } f ? (f.Length > 60 ? f[..60] : f) : null;
    }

    private static void DeviceFacts(TopologyNode node, SnmpDevice d)
    {
        node.Facts.Add(new(DiscoveryStrings.Fact_Source, "SNMP · " + d.Address));
        if (d.Name is not null) node.Facts.Add(new(DiscoveryStrings.Fact_Name, d.Name));
        if (d.Description is not null) node.Facts.Add(new(DiscoveryStrings.Fact_System, d.Description));
        // Only an explicit or recognised model becomes a fact. The raw description fallback used
        // by Model does not.
        if ((d.Model ?? NetworkHardwareIdentity.ModelFromDescription(d.Description)) is { } guessed)
            node.Facts.Add(new(DiscoveryStrings.Fact_Model, guessed));
        if (d.Serial is not null) node.Facts.Add(new(DiscoveryStrings.Fact_Serial, d.Serial));
        if (d.Location is not null) node.Facts.Add(new(DiscoveryStrings.Snmp_Location, d.Location));
        if (d.ChassisId is not null) node.Facts.Add(new(DiscoveryStrings.Fact_Chassis, d.ChassisId));
        node.Facts.Add(new(DiscoveryStrings.Fact_Management, d.Address));

        var phys = d.Interfaces.Where(i => i.IsPhysical).ToArray();
        var virt = d.Interfaces.Count(i => i.IsVirtual && !i.IsLoopback);
        // Shows up physical ports against all physical ports, plus the count of virtual
        // non-loopback interfaces when there are any.
        node.Facts.Add(new(DiscoveryStrings.Snmp_Ports, string.Format(DiscoveryStrings.Snmp_PortsValue, phys.Count(i => i.Up), phys.Length)
                           + (virt > 0 ? " · " + string.Format(DiscoveryStrings.Snmp_VirtualCount, virt) : "")));

        // Up to three physical ports with the most errors raise a Notice, each shown with its
        // in/out error counts.
        var errs = phys.Where(i => i.Errors > 0).OrderByDescending(i => i.Errors).Take(3).ToArray();
        if (errs is { Length: > 0 })
            node.Raise(TopologyLevel.Notice, string.Format(DiscoveryStrings.Snmp_ErrorPorts,
                string.Join(", ", errs.Select(i => i.Name + " (" + i.InErrors + "/" + i.OutErrors + ")"))));

        if (d.Neighbors.Count > 0)
            node.Facts.Add(new("LLDP", string.Join("; ", d.Neighbors.Select(n =>
                n.LocalPortName + " → " + (n.SystemName ?? n.ChassisId)))));

        // The forwarding-table entry count is always added, even when it is zero.
        node.Facts.Add(new(DiscoveryStrings.Snmp_Fdb, d.Fdb.Count.ToString(CultureInfo.CurrentCulture)));
        foreach (var s in d.Steps)
            node.Facts.Add(new(DiscoveryStrings.Snmp_Log, s));
    }

    /// <summary>The MAC a node stands for, if any.</summary>
    internal static string? Identification(TopologyNode n)
    {
        // A "mac/" node stands for the MAC after the prefix. Otherwise only a node whose Source is
        // an adapter with a MAC stands for one, formatted the same way; any other node gives null.
        if (!n.Id.StartsWith("mac/", StringComparison.Ordinal))
        {
            return n.Source is NetworkAdapterInfo a && a.Mac is { } m ? NetworkTopology.FormatMac(m) : null;
        }

        return n.Id[4..];
    }

    /// <summary>
    /// Returns the port name and interface of the first link from device towards the given peer. A
    /// link without an ifIndex gives the name with no interface, and a missing link gives two
    /// nulls.
    /// </summary>
    private static (string? Port, SnmpInterface? Iface) PortOf(Device device, Device? towards)
    {
        foreach (var (localPort, name, to, _) in device.Links.Where(l => ReferenceEquals(l.Peer, towards)))
        {
            var i = localPort is { } idx ? device.Polled?.Interfaces.FirstOrDefault(x => x.Index == idx) : null;
            return (name, i);
        }

        return (null, null);
    }

    /// <summary>
    /// A map entry for one box. Polled is null for a neighbour known only from LLDP. Links store
    /// the local ifIndex (null when not known), the local port name, the peer and the remote port
    /// text, and the same peer may appear in more than one link.
    /// </summary>
    private sealed class Device(string key, TopologyNode node, SnmpDevice? polled)
    {
        public string Key { get; } = key;
        public TopologyNode Node { get; } = node;
        public SnmpDevice? Polled { get; } = polled;
        public List<(int? LocalPort, string LocalPortName, Device Peer, string? PortDescription)> Links { get; } = [];
    }
}
