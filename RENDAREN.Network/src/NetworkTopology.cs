/*
 * Builds a tree of network infrastructure nodes from discovery results (adapters, neighbor tables,
 * link-layer neighbor announcements, Wi-Fi links, UPnP devices and routes), attaches diagnostic
 * facts and notes to each node, and offers helpers to prune or normalize the result. Build walks
 * each usable adapter and chains nodes from an Internet root through its gateway, reported link
 * neighbors and an access point down to a computer node. It then hangs a segment of visible end
 * devices under the topmost infrastructure node. Nodes are deduplicated across adapters through
 * one keyed dictionary, so adapters sharing a router, switch or access point share those nodes.
 * Normalize and InfrastructureOnly both change the Children lists of the nodes they receive.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RENDAREN.Network
{
    /// <summary>
    /// Verdrahtet die Ergebnisse der Entdeckung zu einem Infrastrukturbild: Internet → Router →
    /// Switch → AP → Rechner → Endgeräte. Dargestellt wird nur, was auch gemessen wurde.
    /// </summary>
    public static class NetworkTopology
    {
        /// <summary>Höchstzahl der Endgeräte, die unter einem Segment einzeln aufgeführt werden.</summary>
        public const int SegmentLimit = 48;

        // == Normalisierung =======================================================================

        /// <summary>
        /// Jeder Knoten erscheint <b>genau einmal</b>, unter dem ersten Eltern-Kind-Weg, der zu ihm
        /// führt. Ein weiterer Weg zu einem schon platzierten Knoten wird <b>nicht</b> als zweite
        /// Kante in den Baum gelegt, sondern als Verbindung am Knoten festgehalten
        /// (<see cref="TopologyNode.Connections"/>). Zyklen enden am schon besuchten Knoten.
        /// </summary>
        public static IReadOnlyList<TopologyNode> Normalize(IReadOnlyList<TopologyNode> roots)
        {
            // The walk is iterative depth-first. Each popped node is re-attached under the parent
            // it was reached from, so placement follows preorder: the first path found wins.
            List<TopologyNode> result = [];
            // Besuchte Knoten nach Referenz verfolgen, damit gleich aussehende Knoten nicht
            // zusammenfallen.
            HashSet<TopologyNode> visited = new(ReferenceEqualityComparer.Instance);
            // Records the parent each node was placed under. A later visit via that same parent is
            // then ignored rather than recorded as a connection.
            Dictionary<TopologyNode, TopologyNode> placedUnder =
                new(ReferenceEqualityComparer.Instance);
            // Roots are pushed in reverse so they pop, and land in result, in their original
            // order.
            Stack<(TopologyNode? Parent, TopologyNode Child)> work = [];
            for (int i = roots.Count - 1; i >= 0; i--)
                work.Push((null, roots[i]));
            // A root reached a second time (parent null) is simply skipped, since it already sits
            // in result.
            while (work.TryPop(out (TopologyNode? parent, TopologyNode node) item))
            {
                (TopologyNode? parent, TopologyNode node) = item;
                // HashSet.Add returns false for a node already placed. That ends the walk at
                // cycles and repeated references.
                if (!visited.Add(node))
                {
                    // Schon platziert: als weitere Verbindung festhalten —
                    // außer es ist derselbe Weg, unter dem der Knoten schon hängt.
                    if (parent is not null && !ReferenceEquals(parent, node)
                        && !ReferenceEquals(placedUnder.GetValueOrDefault(node), parent))
                    {
                        // The connection reuses the node's own uplink description. A node without
                        // one gets a plain default link.
                        TopologyLink link = node.Uplink ?? new TopologyLink(null, 0, false, null, null, TopologyLevel.Normal, null, true, null);
                        // Duplicate connections from the same parent with an equal link are not
                        // added twice.
                        if (!node.Connections.Any(c => c.Parent == parent.Id && c.Uplink == link))
                            node.Connections.Add(new(parent.Id, link));
                    }
                    continue;
                }
                // A node that was originally a child but is first reached as a root stays a root.
                if (parent is null) result.Add(node);
                else { parent.Children.Add(node); placedUnder[node] = parent; }
                // Children are pushed in reverse so they are re-added in their original order.
                // Each child carries this node as its parent.
                for (int i = node.Children.Count - 1; i >= 0; i--)
                    work.Push((node, node.Children[i]));
                // Clearing here is required: the popped children are appended back one by one, and
                // without the clear each would appear twice.
                node.Children.Clear(); // Kinder werden über den Stapel neu eingehängt
            }
            // Example: roots [A, B], where A has child C and B also has child C. C is placed under
            // A, and B keeps no child C. Instead C gains a connection to B's id.
            return result;
        }

        // == Aufbau ==============================================================================

        /// <summary>
        /// Baut je verbundenem Adapter den Weg Internet → Gateway → Nachbarn am Anschluss →
        /// Access Point → dieser Rechner und hängt die sichtbaren Endgeräte als Segment darunter.
        /// </summary>
        public static IReadOnlyList<TopologyNode> Build(TopologyInput input)
        {
            // Roots collects top-level nodes: the Internet node, plus any chain that has no
            // gateway above it.
            List<TopologyNode> roots = [];
            TopologyNode? internet = null;
            // Keyed node cache shared by gateways ("gw/…"), link neighbors ("lldp/…") and access
            // points ("ap/…"). Adapters that reach the same device therefore reuse one node.
            Dictionary<string, TopologyNode> gateways = new(StringComparer.OrdinalIgnoreCase);

            // Only connected, non-tunnel adapters with at least one address are used. Adapters
            // with a gateway come first, then wired ones, then by name. The first gateway adapter
            // therefore creates the Internet node.
            foreach (NetworkAdapterInfo adapter in input.Adapters
                .Where(a => a.Connected && a.Type != NetworkInterfaceType.Tunnel && a.Addresses.Count > 0)
                .OrderByDescending(a => a.Gateways.Count > 0)
                .ThenByDescending(a => a.IsWired)
                .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Tracks the current bottom of the chain; each stage below hangs under it and then
                // becomes it.
                TopologyNode? uplink = null;

                // == Gateway ======================================================================
                string? gatewayIp = adapter.Gateways.FirstOrDefault(g =>
                    IPAddress.TryParse(g, out IPAddress? a) && a.AddressFamily == AddressFamily.InterNetwork)
                    ?? adapter.Gateways.FirstOrDefault();
                // The gateway MAC comes from the neighbor-table entry with the gateway address on
                // this adapter's interface index; it stays null if none is found.
                string? gatewayMac = gatewayIp is null ? null
                    : input.Neighbors.FirstOrDefault(n => n.Address == gatewayIp && OnAdapter(n.InterfaceIndex, adapter))?.Mac;
                // An adapter without any gateway gets no Internet or gateway node; its chain
                // starts at the first link neighbor, access point or the computer itself.
                if (gatewayIp != null)
                {
                    if (internet == null)
                    {
                        // Created once for all adapters and placed at the front of roots.
                        internet = new TopologyNode("internet", TopologyKind.Internet, DiscoveryStrings.Topo_Internet)
                        { Subtitle = DiscoveryStrings.Topo_InternetNote };
                        roots.Insert(0, internet);
                    }
                    // Schlüssel aus Adresse und MAC des Gateways (ohne MAC: der Adapter).
                    string gwKey = "gw/" + gatewayIp + "/" + (gatewayMac ?? adapter.Id);
                    // Two adapters seeing the same router address and MAC share one gateway node.
                    // Without a MAC, each adapter gets its own.
                    if (!gateways.TryGetValue(gwKey, out TopologyNode? gateway))
                    {
                        // The gateway's peer entry must belong to this adapter. The UPnP match
                        // goes by address alone.
                        NetworkPeer? gatewayPeer = input.Peers.FirstOrDefault(p =>
                            p.AdapterId == adapter.Id && p.Addresses.Contains(gatewayIp));
                        UpnpDevice? gatewayUpnp = input.Upnp?.FirstOrDefault(u => u.Address == gatewayIp);
                        // The name is the short host name if one is known, otherwise the UPnP
                        // label, otherwise the generic router text.
                        gateway = gateways[gwKey] = new(gwKey, TopologyKind.Gateway,
                            gatewayPeer?.HostName is { Length: > 0 } gh ? ShortName(gh)
                            : gatewayUpnp?.Label ?? DiscoveryStrings.Topo_Router)
                        { Subtitle = gatewayIp, Source = gatewayPeer,
                          Uplink = new TopologyLink(null, 0, false, null, "WAN", TopologyLevel.Normal, null, true, null) };
                        gateway.Facts.Add(new(DiscoveryStrings.Fact_Address, gatewayIp));
                        if (gatewayUpnp?.Model != null) gateway.Facts.Add(new(DiscoveryStrings.Fact_Model, gatewayUpnp.Model));
                        if (gatewayUpnp?.Serial != null) gateway.Facts.Add(new(DiscoveryStrings.Fact_Serial, gatewayUpnp.Serial));
                        if (gatewayMac != null) gateway.Facts.Add(new(DiscoveryStrings.Fact_Mac, FormatMac(gatewayMac)));
                        if (gatewayPeer?.HostName is { Length: > 0 } h) gateway.Facts.Add(new(DiscoveryStrings.Fact_Name, h));
                        if (input.Routes?.FirstOrDefault(r => OnAdapter(r.InterfaceIndex, adapter)
                            && r.Prefix is "0.0.0.0/0" or "::/0") is { } route)
                            gateway.Facts.Add(new(DiscoveryStrings.Fact_Route, route.Prefix + " → " + route.NextHop + " (" + DiscoveryStrings.Fact_Metric + " " + route.Metric + ")"));
                        // A gateway without a resolved MAC is flagged at notice level.
                        if (gatewayMac == null) gateway.Raise(TopologyLevel.Notice, DiscoveryStrings.Topo_GatewayNoMac);
                        // The gateway hangs under the Internet node, which always exists at this
                        // point.
                        AddChild(roots, internet, gateway);
                    }
                    uplink = gateway;
                }

                // == Computer (dieser Rechner) ====================================================
                TopologyNode pc = new("pc/" + adapter.Id, TopologyKind.Computer,
                    input.ComputerName ?? DiscoveryStrings.Topo_ThisComputer)
                { Subtitle = adapter.Name, Source = adapter };
                // The duplex table is keyed by the adapter id without braces in upper case, e.g.
                // "{ab12}" looks up "AB12". The result is null when there is no table or no entry.
                bool? fullDuplex = input.FullDuplex?.TryGetValue(
                    adapter.Id.Trim('{', '}').ToUpperInvariant(), out bool fd) == true ? fd : null;
                AdapterFacts(pc, adapter, fullDuplex);

                // == Übertragungsmedium ===========================================================
                // Nachbarn am Anschluss, Telefone zuletzt; meldet sich der Router selbst, wird nur
                // sein Knoten ergänzt.
                LinkNeighbor? port = null;
                // Only neighbors that LinkAdapters.AdapterOf maps to this exact adapter instance
                // are used. Phones that are not switches come last, so a switch reported alongside
                // a phone sits above it.
                foreach (LinkNeighbor neighbor in input.LinkNeighbors
                    .Where(n => ReferenceEquals(LinkAdapters.AdapterOf(n, input.Adapters), adapter))
                    .OrderBy(n => n.IsPhone && !n.IsSwitch ? 1 : 0)
                    .ThenBy(n => n.Protocol))
                {
                    // After the loop, port holds the last neighbor processed, including one that
                    // turned out to be the gateway.
                    port = neighbor;
                    // A neighbor that is the router itself only enriches the gateway node. Uplink
                    // stays unchanged, so the router is not added a second time below itself.
                    if (uplink?.Kind == TopologyKind.Gateway && IsGateway(neighbor, gatewayIp, gatewayMac))
                    {
                        NeighborFacts(uplink, neighbor);
                        uplink.Name = neighbor.DisplayName;
                        uplink.Source ??= neighbor;
                        continue;
                    }

                    // Neighbors are keyed by chassis id, so the same device seen from several
                    // adapters or protocols maps to one node.
                    string id = "lldp/" + neighbor.ChassisId;
                    if (!gateways.TryGetValue(id, out TopologyNode? switch_))
                    {
                        // Precedence matters: a device announcing both switch and phone or
                        // access-point capabilities is shown as a switch. Router comes after
                        // switch, and anything else becomes a plain device.
                        TopologyKind kind = neighbor.IsPhone && !neighbor.IsSwitch ? TopologyKind.Phone
                            : neighbor.IsAccessPoint && !neighbor.IsSwitch ? TopologyKind.AccessPoint
                            : neighbor.IsSwitch ? TopologyKind.Switch
                            : neighbor.IsRouter ? TopologyKind.Gateway
                            : TopologyKind.Device;
                        // The subtitle prefers the model, then the platform, then the kind text.
                        // The link is labelled upstream only when something sits above it.
                        switch_ = gateways[id] = new(id, kind, neighbor.DisplayName)
                        { Subtitle = neighbor.Model ?? neighbor.Platform ?? KindText(kind), Source = neighbor,
                          Uplink = new TopologyLink(null, 0, false, null, uplink == null ? null : DiscoveryStrings.Topo_Upstream, TopologyLevel.Normal, null, true, null) };
                        NeighborFacts(switch_, neighbor);
                        // With no uplink yet the node becomes a root. Several neighbors on one
                        // adapter are chained one under the other in sort order.
                        AddChild(roots, uplink, switch_);
                    }
                    // The next neighbor, the access point or the computer hangs below this node.
                    uplink = switch_;
                }

                // Only the first Wi-Fi link on this adapter is used. Its presence makes the
                // computer's link wireless, and the wired assessment is skipped.
                WifiLink? wifi = input.Wifi.FirstOrDefault(w => w.IsOn(adapter));
                if (wifi != null)
                {
                    // Access points are keyed by BSSID, so clients of one radio share a node while
                    // separate radios of one SSID do not.
                    string id = "ap/" + wifi.Bssid;
                    if (!gateways.TryGetValue(id, out TopologyNode? ap))
                    {
                        // The subtitle reads like "Access point · 5 GHz · Ch 36"; the channel part
                        // is left out when the channel is 0.
                        ap = gateways[id] = new(id, TopologyKind.AccessPoint, wifi.Ssid)
                        { Subtitle = DiscoveryStrings.Topo_AccessPoint + " · " + wifi.Band
                            + (wifi.Channel > 0 ? " · " + DiscoveryStrings.Fact_ChannelShort + " " + wifi.Channel : ""),
                          Source = wifi,
                          Uplink = new TopologyLink(null, 0, false, null, uplink == null ? null : DiscoveryStrings.Topo_Upstream, TopologyLevel.Normal, null, true, null) };
                        WifiFacts(ap, wifi);
                        AddChild(roots, uplink, ap);
                    }
                    uplink = ap;
                    (TopologyLevel level, IReadOnlyList<string> notes) = AssessWireless(wifi);
                    foreach (string note in notes) pc.Raise(level, note);
                    // The speed is the faster of receive and transmit, in whole Mbit/s. For
                    // example, 866700 kbps becomes 866.
                    pc.Uplink = new TopologyLink(
                        null,
                        Math.Max(wifi.RxRateKbps, wifi.TxRateKbps) / 1000,
                        true,
                        wifi.SignalQuality,
                        wifi.SignalQuality + " %"
                            + (wifi.Rssi is { } r ? " · " + r + " dBm" : ""),
                        level,
                        notes.FirstOrDefault(),
                        false,
                        null);
                }
                else
                {
                    (TopologyLevel level, IReadOnlyList<string> notes) = AssessWired(adapter, port, fullDuplex);
                    foreach (string note in notes) pc.Raise(level, note);
                    // Detail joins whatever is present, e.g. "VLAN 10 · PoE 15.4 W". PoE with no
                    // allocated watts shows as "PoE", and with no VLAN and no PoE it becomes empty
                    // and then null.
                    string? detail = port is null ? null
                        : string.Join(" · ", new[] { port.PortVlan is { } v ? "VLAN " + v : null,
                            port.Power is { Enabled: true } p
                                ? "PoE" + (p.AllocatedWatts is > 0 and var w ? " " + w.ToString("0.#", CultureInfo.CurrentCulture) + " W" : "") : null }
                            .Where(s => s != null));
                    // The port label is "PortId · Description" when a different description
                    // exists, otherwise the port id alone. It is null when no neighbor reported a
                    // port.
                    pc.Uplink = new TopologyLink(
                        port is null ? null
                            : port.PortDescription is { Length: > 0 } d && d != port.PortId
                                ? port.PortId + " · " + d : port.PortId,
                        adapter.SpeedMbps,
                        false,
                        null,
                        string.IsNullOrEmpty(detail) ? null : detail,
                        level,
                        notes.FirstOrDefault(),
                        port == null && uplink != null,
                        port != null ? adapter.Name : null);
                }
                // The computer node is created per adapter, so a machine with two adapters appears
                // twice. It is a root when no gateway, neighbor or access point was found.
                AddChild(roots, uplink, pc);

                // == Eigene (hinter diesem Anschluss sichtbare) Endgeräte =========================
                // Das Gateway und per Nachbarprotokoll gemeldete Geräte sind schon Knoten und
                // werden nicht noch einmal als Endgerät aufgeführt.
                NetworkPeer[] ownPeers = input.Peers.Where(p => p.AdapterId == adapter.Id && p.Current
                    && p.State is NeighborState.Reachable or NeighborState.Stale or NeighborState.Delay
                                  or NeighborState.Probe or NeighborState.Unknown
                    && (gatewayIp == null || !p.Addresses.Contains(gatewayIp))
                    && !input.LinkNeighbors.Any(n => n.Addresses.Intersect(p.Addresses).Any()
                                                     || n.SourceMac == FormatMac(p.Mac))).ToArray();
                if (ownPeers.Length > 0)
                {
                    // Walks up from the current uplink to the highest node below the Internet
                    // node. For Internet → Router → Switch → PC, the segment lands under Router.
                    TopologyNode? under = uplink;
                    while (under != null)
                    {
                        TopologyNode? parent = ParentOf(roots, under);
                        if (parent == null || parent.Kind == TopologyKind.Internet) break;
                        under = parent;
                    }
                    // Without any uplink the segment hangs under the computer node.
                    under ??= pc;
                    string segmentKey = adapter.Addresses
                        .Select(a => (Ip: IPAddress.Parse(a.Address), a.PrefixLength))
                        .Where(a => a.Ip.AddressFamily == AddressFamily.InterNetwork)
                        .Select(a => Network(a.Ip, a.PrefixLength)).FirstOrDefault()
                        ?? adapter.Name;
                    TopologyNode segment = new("seg/" + adapter.Id, TopologyKind.Segment,
                        string.Format(DiscoveryStrings.Topo_Segment, segmentKey))
                    { Subtitle = string.Format(DiscoveryStrings.Topo_SegmentCount, ownPeers.Length),
                      Uplink = new TopologyLink(null, 0, false, null, null, TopologyLevel.Normal, null, true, null) };
                    segment.Facts.Add(new(DiscoveryStrings.Fact_Source, DiscoveryStrings.Topo_SegmentSource));
                    // Sorting by SortKey puts IPv4 before IPv6 in numeric byte order, so .9
                    // precedes .10. Only the first SegmentLimit peers become leaves.
                    foreach (NetworkPeer peer in ownPeers.OrderBy(p => SortKey(p.Addresses.FirstOrDefault())).Take(SegmentLimit))
                    {
                        UpnpDevice? device = input.Upnp?.FirstOrDefault(u => peer.Addresses.Contains(u.Address));
                        // The leaf name falls back from the short host name, to the UPnP label, to
                        // the first address, to the peer id.
                        TopologyNode leaf = new("peer/" + peer.Id, TopologyKind.Device,
                            peer.HostName is { Length: > 0 } hn ? ShortName(hn)
                            : device?.Label ?? peer.Addresses.FirstOrDefault() ?? peer.Id)
                        { Subtitle = peer.HostName is not { Length: > 0 } && device is null
                            ? (peer.Mac is { } m ? FormatMac(m) : null)
                            : peer.Addresses.FirstOrDefault(),
                          Source = peer };
                        leaf.Facts.Add(new(DiscoveryStrings.Fact_Address, string.Join(", ", peer.Addresses)));
                        if (peer.Mac != null) leaf.Facts.Add(new(DiscoveryStrings.Fact_Mac, FormatMac(peer.Mac)));
                        if (peer.HostName != null) leaf.Facts.Add(new(DiscoveryStrings.Fact_Name, peer.HostName));
                        if (device != null)
                        {
                            if (device.Model != null) leaf.Facts.Add(new(DiscoveryStrings.Fact_Model, device.Model));
                            if (device.Serial != null) leaf.Facts.Add(new(DiscoveryStrings.Fact_Serial, device.Serial));
                            leaf.Facts.Add(new("UPnP", string.Join(" · ", new[] { device.Name, device.Manufacturer, device.Model }.Where(x => x != null))));
                            // A UPnP device that reports itself as an access point changes the
                            // leaf's kind after creation.
                            if (device.IsAccessPoint) leaf.Kind = TopologyKind.AccessPoint;
                        }
                        leaf.Facts.Add(new(DiscoveryStrings.Fact_State, peer.State.ToString()));
                        leaf.Facts.Add(new(DiscoveryStrings.Fact_Seen, peer.FirstSeen.LocalDateTime.ToString("g") + " – " + peer.LastSeen.LocalDateTime.ToString("g")));
                        segment.Children.Add(leaf);
                    }
                    // Example: 60 peers show 48 leaves plus a note for the remaining 12.
                    if (ownPeers.Length > SegmentLimit)
                        segment.Notes.Add(string.Format(DiscoveryStrings.Topo_SegmentMore, ownPeers.Length - SegmentLimit));
                    // A segment is added once per adapter; AddChild skips it if this parent
                    // already holds it.
                    AddChild(roots, under, segment);
                }
            }
            return roots;
        }

        /// <summary>Nur das Infrastruktur-Bild: ohne Segmente und ohne Endgeräte unter dem Switch.</summary>
        public static IReadOnlyList<TopologyNode> InfrastructureOnly(IReadOnlyList<TopologyNode> roots)
        {
            // Keep removes children from the nodes passed in, so the caller's tree is pruned in
            // place as well as filtered.
            return roots.Where(Keep).ToArray();
        }

        /// <summary>
        /// Adds child under parent, or as a root when parent is null, unless it is already there.
        /// Shared cached nodes are therefore not attached twice to the same place.
        /// </summary>
        private static void AddChild(List<TopologyNode> roots, TopologyNode? parent, TopologyNode child)
        {
            if (parent == null)
            {
                if (!roots.Contains(child)) roots.Add(child);
            }
            else if (!parent.Children.Contains(child))
            {
                parent.Children.Add(child);
            }
        }

        /// <summary>
        /// Linear search of the whole tree; it returns the first node whose Children contain child,
        /// or null for roots and unattached nodes.
        /// </summary>
        private static TopologyNode? ParentOf(IEnumerable<TopologyNode> roots, TopologyNode child)
        {
            foreach (TopologyNode root in roots)
                foreach (TopologyNode node in root.DescendantsAndSelf())
                    if (node.Children.Contains(child)) return node;
            return null;
        }

        /// <summary>
        /// Liegt der Schnittstellenindex an diesem Adapter? Der Index 0 steht für „nicht angegeben"
        /// und passt zu keinem Adapter.
        /// </summary>
        private static bool OnAdapter(int index, NetworkAdapterInfo adapter)
            => index != 0 && (index == adapter.Ipv4Index || index == adapter.Ipv6Index);

        /// <summary>Ist dieser Eintrag der Router hinter diesem Anschluss?</summary>
        private static bool IsGateway(LinkNeighbor n, string? ip, string? mac) =>
            (ip != null && n.Addresses.Contains(ip))
                || (mac != null && (FormatMac(mac) == n.SourceMac || FormatMac(mac) == n.ChassisId));

        // == Beobachtungen =======================================================================

        /// <summary>
        /// Auffälligkeiten des kabelgebundenen Anschlusses: Duplex, Geschwindigkeit und
        /// Autonegotiation.
        /// </summary>
        public static (TopologyLevel level, IReadOnlyList<string> notes) AssessWired(
            NetworkAdapterInfo adapter, LinkNeighbor? port, bool? fullDuplex)
        {
            // The level only ever rises to the most severe note added; it stays Normal when there
            // are no notes.
            List<string> notes = [];
            TopologyLevel level = TopologyLevel.Normal;
            void Add(TopologyLevel l, string note) { if (l > level) level = l; notes.Add(note); }

            // Half duplex is reported when the adapter runs half duplex and the port does not also
            // report half. A port that reports full duplex instead triggers the mismatch below as
            // well.
            if (fullDuplex == false && port?.ReportedFullDuplex is not false)
                Add(TopologyLevel.Problem, DiscoveryStrings.Link_HalfDuplex);
            // Only compared when both sides know their duplex. For example, the port reports full
            // and the adapter half: the mismatch text names the port, then the port's value, then
            // the adapter's.
            if (fullDuplex is { } ad && port?.ReportedFullDuplex is { } r && ad != r)
                Add(TopologyLevel.Problem, string.Format(DiscoveryStrings.Link_DuplexMismatch, port.DisplayName,
                    r ? DiscoveryStrings.Value_Full : DiscoveryStrings.Value_Half,
                    ad ? DiscoveryStrings.Value_Full : DiscoveryStrings.Value_Half));
            // An adapter speed of 0 counts as unknown and skips the comparison. Port 1000 against
            // adapter 100 gives a Problem here and also the slow-link notice below.
            if (port?.SpeedMbps is { } ps && adapter.SpeedMbps > 0 && ps != adapter.SpeedMbps)
                Add(TopologyLevel.Problem, string.Format(DiscoveryStrings.Link_SpeedMismatch, port.DisplayName,
                    SpeedText(ps), SpeedText(adapter.SpeedMbps)));
            // Wired links from 1 to 100 Mbit/s inclusive get a notice; 0 means unknown.
            if (adapter.IsWired && adapter.SpeedMbps is > 0 and <= 100)
                Add(TopologyLevel.Notice, string.Format(DiscoveryStrings.Link_Slow, SpeedText(adapter.SpeedMbps)));
            // Only an explicit false triggers this; a null autonegotiation value does not.
            if (port is { AutoNegotiation: false })
                Add(TopologyLevel.Notice, DiscoveryStrings.Link_NoAutoneg);
            return (level, notes);
        }

        /// <summary>Auffälligkeiten der WLAN-Verbindung (schwaches Signal, Gleichkanal-Last, besseres Band).</summary>
        public static (TopologyLevel level, IReadOnlyList<string> notes) AssessWireless(WifiLink link)
        {
            List<string> notes = [];
            TopologyLevel level = TopologyLevel.Normal;
            void Add(TopologyLevel l, string note) { if (l > level) level = l; notes.Add(note); }

            // Quality below 25 is a problem, 25 to 44 a notice, and 45 and above passes.
            if (link.SignalQuality < 25)
                Add(TopologyLevel.Problem, string.Format(DiscoveryStrings.Wifi_VeryWeakSignal, link.SignalQuality));
            else if (link.SignalQuality < 45)
                Add(TopologyLevel.Notice, string.Format(DiscoveryStrings.Wifi_WeakSignal, link.SignalQuality));
            // Five or more other networks on the same channel raise a notice.
            if (link.CoChannel >= 5)
                Add(TopologyLevel.Notice, string.Format(DiscoveryStrings.Wifi_CoChannel, link.CoChannel, link.Channel));
            if (link.BetterBand is { } b)
                Add(TopologyLevel.Notice, string.Format(DiscoveryStrings.Wifi_BetterBand, link.Ssid, b.Quality));
            return (level, notes);
        }

        // == Knoten-Inhalte ======================================================================

        private static void AdapterFacts(TopologyNode node, NetworkAdapterInfo adapter, bool? fullDuplex)
        {
            // Facts are added in a fixed order. Optional ones are skipped when empty, zero or
            // null, while DHCP always appears.
            node.Facts.Add(new(DiscoveryStrings.Fact_Adapter, adapter.Name));
            if (adapter.Description.Length > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Description, adapter.Description));
            node.Facts.Add(new(DiscoveryStrings.Fact_Address, string.Join(", ",
                adapter.Addresses.Select(a => a.Address + "/" + a.PrefixLength))));
            if (adapter.Mac != null) node.Facts.Add(new(DiscoveryStrings.Fact_Mac, adapter.Mac));
            if (adapter.SpeedMbps > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Speed, SpeedText(adapter.SpeedMbps)));
            if (fullDuplex != null) node.Facts.Add(new(DiscoveryStrings.Fact_Duplex, fullDuplex.Value ? DiscoveryStrings.Value_Full : DiscoveryStrings.Value_Half));
            if (adapter.Mtu > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Mtu, adapter.Mtu.ToString(CultureInfo.CurrentCulture)));
            node.Facts.Add(new(DiscoveryStrings.Fact_Dhcp, adapter.Dhcp ? DiscoveryStrings.Value_On : DiscoveryStrings.Value_Off));
            if (adapter.Gateways.Count > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Gateway, string.Join(", ", adapter.Gateways)));
            if (adapter.DnsServers.Count > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Dns, string.Join(", ", adapter.DnsServers)));
        }

        /// <summary>
        /// Collects what a link-layer neighbor announced, in display order, into the node's facts.
        /// </summary>
        private static void NeighborFacts(TopologyNode node, LinkNeighbor n)
        {
            // Any protocol value other than the four listed is labelled CDP.
            node.Facts.Add(new(DiscoveryStrings.Fact_Source, n.Protocol switch
            {
                LinkProtocol.Lldp => "LLDP (IEEE 802.1AB)",
                LinkProtocol.Fdp => "FDP (Foundry/Ruckus)",
                LinkProtocol.Edp => "EDP (Extreme)",
                LinkProtocol.Sonmp => "SONMP (Nortel/Avaya)",
                _ => "CDP"
            }));
            if (n.SystemName != null) node.Facts.Add(new(DiscoveryStrings.Fact_Name, n.SystemName));
            if (n.Model != null) node.Facts.Add(new(DiscoveryStrings.Fact_Model, n.Model));
            if (n.SystemDescription != null) node.Facts.Add(new(DiscoveryStrings.Fact_System, n.SystemDescription));
            node.Facts.Add(new(DiscoveryStrings.Fact_Chassis, n.ChassisId));
            if (n.Addresses.Count > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Management, string.Join(", ", n.Addresses)));
            // Enabled and supported capabilities are merged, so a capability is listed if either
            // set contains it.
            if (CapabilityText(n.EnabledCapabilities | n.Capabilities) is { Length: > 0 } caps)
                node.Facts.Add(new(DiscoveryStrings.Fact_Capabilities, caps));
            node.Facts.Add(new(DiscoveryStrings.Fact_Port, n.PortId + (n.PortDescription is { Length: > 0 } d && d != n.PortId ? " (" + d + ")" : "")));
            // The port speed fact carries the duplex if known, e.g. "1 Gbit/s · Full-Duplex". With
            // no speed, duplex appears as its own fact.
            if (n.SpeedMbps is { } sp)
                node.Facts.Add(new(DiscoveryStrings.Fact_PortSpeed, SpeedText(sp) + (n.ReportedFullDuplex is { } rd ? " · " + (rd ? DiscoveryStrings.Value_Full : DiscoveryStrings.Value_Half) + "-Duplex" : "")));
            else if (n.ReportedFullDuplex is { } fullDuplex)
                node.Facts.Add(new(DiscoveryStrings.Fact_Duplex, fullDuplex ? DiscoveryStrings.Value_Full : DiscoveryStrings.Value_Half));
            if (n.AutoNegotiation is { } an) node.Facts.Add(new(DiscoveryStrings.Fact_Autoneg, an ? DiscoveryStrings.Value_On : DiscoveryStrings.Value_Off));
            if (n.PortVlan is { } v) node.Facts.Add(new(DiscoveryStrings.Fact_Vlan, v.ToString(CultureInfo.InvariantCulture)));
            if (n.VoiceVlan is { } vv) node.Facts.Add(new(DiscoveryStrings.Fact_VoiceVlan, vv.ToString(CultureInfo.InvariantCulture)));
            if (n.VlanNames.Count > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Vlans, string.Join(", ",
                n.VlanNames.Select(v => v.Id + (v.Name != null ? " " + v.Name : "")))));
            if (n.MaxFrameSize is { } mf) node.Facts.Add(new(DiscoveryStrings.Fact_MaxFrame, mf.ToString(CultureInfo.CurrentCulture)));
            if (n.Power is { } pw)
                node.Facts.Add(new(DiscoveryStrings.Fact_Power,
                    string.Join(" · ", new[]
                    {
                        pw.Enabled ? DiscoveryStrings.Value_On : DiscoveryStrings.Value_Off,
                        pw.PowerClass is { } cls ? DiscoveryStrings.Fact_PowerClass + " " + cls : null,
                        pw.AllocatedWatts is > 0 and var pwa ? pwa.ToString("0.0", CultureInfo.CurrentCulture) + " W" : null
                    }.Where(x => x != null))));
            // Shows when the announcement arrived and how long it stays valid, e.g. "… · TTL 120
            // s".
            node.Facts.Add(new(DiscoveryStrings.Fact_Seen, n.ReceivedAt.LocalDateTime.ToString("g") + " · TTL " + n.TimeToLive + " s"));
        }

        /// <summary>
        /// Fills the access point node from the Wi-Fi link; the band fact only appears when a
        /// frequency is known.
        /// </summary>
        private static void WifiFacts(TopologyNode node, WifiLink w)
        {
            node.Facts.Add(new(DiscoveryStrings.Fact_Ssid, w.Ssid));
            node.Facts.Add(new(DiscoveryStrings.Fact_Bssid, w.Bssid));
            if (w.FrequencyMHz > 0) node.Facts.Add(new(DiscoveryStrings.Fact_Band, w.Band + " · " + DiscoveryStrings.Fact_ChannelShort + " " + w.Channel + " (" + w.FrequencyMHz + " MHz)"));
            node.Facts.Add(new(DiscoveryStrings.Fact_Phy, w.Phy));
            node.Facts.Add(new(DiscoveryStrings.Fact_Signal, w.SignalQuality + " %" + (w.Rssi is { } r ? " · " + r + " dBm" : "")));
            // Rates are converted from kbps to whole Mbit/s by integer division before formatting.
            node.Facts.Add(new(DiscoveryStrings.Fact_Rate, "↓ " + SpeedText(w.RxRateKbps / 1000) + " · ↑ " + SpeedText(w.TxRateKbps / 1000)));
            node.Facts.Add(new(DiscoveryStrings.Fact_Security, w.Authentication + " · " + w.Cipher));
            node.Facts.Add(new(DiscoveryStrings.Fact_CoChannel, w.CoChannel.ToString(CultureInfo.CurrentCulture)));
            node.Facts.Add(new(DiscoveryStrings.Fact_Visible, w.Visible.Count.ToString(CultureInfo.CurrentCulture)));
        }

        /// <summary>Geschwindigkeit für Menschen.</summary>
        public static string SpeedText(long mbps) => mbps < 1000
            ? mbps.ToString(CultureInfo.CurrentCulture) + " Mbit/s"
            : (mbps / 1000.0).ToString("0.#", CultureInfo.CurrentCulture) + " Gbit/s";

        /// <summary>Ein Endgerät, auf das man mit den Geräte-Werkzeugen zugreifen kann.</summary>
        public static bool IsEndDevice(TopologyKind kind) => kind is TopologyKind.Device
            or TopologyKind.Printer or TopologyKind.Camera
            or TopologyKind.Storage or TopologyKind.Mobile or TopologyKind.IoT
            or TopologyKind.VirtualMachine or TopologyKind.Ups or TopologyKind.Pdu;

        /// <summary>
        /// Maps a kind to its display text; any kind not listed falls back to the generic device
        /// text.
        /// </summary>
        public static string KindText(TopologyKind kind) => kind switch
        {
            TopologyKind.Switch => DiscoveryStrings.Topo_Switch,
            TopologyKind.AccessPoint => DiscoveryStrings.Topo_AccessPoint,
            TopologyKind.Phone => DiscoveryStrings.Topo_Phone,
            TopologyKind.Gateway => DiscoveryStrings.Topo_Router,
            TopologyKind.Internet => DiscoveryStrings.Topo_Internet,
            TopologyKind.Computer => DiscoveryStrings.Topo_ThisComputer,
            TopologyKind.Printer => DiscoveryStrings.Topo_Printer,
            TopologyKind.Camera => DiscoveryStrings.Topo_Camera,
            TopologyKind.Storage => DiscoveryStrings.Topo_Storage,
            TopologyKind.Mobile => DiscoveryStrings.Topo_Mobile,
            TopologyKind.IoT => DiscoveryStrings.Topo_IoT,
            TopologyKind.VirtualMachine => DiscoveryStrings.Topo_VirtualMachine,
            TopologyKind.Ups => DiscoveryStrings.Topo_Ups,
            TopologyKind.Pdu => DiscoveryStrings.Topo_Pdu,
            _ => DiscoveryStrings.Topo_Device
        };

        /// <summary>
        /// The output follows the fixed table order, not the flag order. For example, Router|Bridge
        /// gives the switch text, then the router text.
        /// </summary>
        public static string CapabilityText(LinkCapabilities caps) =>
            string.Join(", ", new (LinkCapabilities Bit, string Text)[]
            {
                (LinkCapabilities.Bridge, DiscoveryStrings.Topo_Switch), (LinkCapabilities.Router, DiscoveryStrings.Topo_Router),
                (LinkCapabilities.WlanAccessPoint, DiscoveryStrings.Topo_AccessPoint), (LinkCapabilities.Telephone, DiscoveryStrings.Topo_Phone),
                (LinkCapabilities.Repeater, "Repeater"), (LinkCapabilities.DocsisCable, "DOCSIS"), (LinkCapabilities.Station, DiscoveryStrings.Topo_Station)
            }.Where(c => caps.HasFlag(c.Bit)).Select(c => c.Text));

        /// <summary>MAC-Adresse in Doppelpunktschreibweise (Vergleich ohne Rücksicht auf Schreibweise/Trenner).</summary>
        public static string FormatMac(string? mac)
        {
            // Null yields an empty string. That never equals a formatted MAC, so comparisons with
            // missing MACs fail.
            if (mac == null) return "";
            // Keeps only hex digits in upper case, so "aa-bb-cc-dd-ee-ff", "aabb.ccdd.eeff" and
            // "AA:BB:CC:DD:EE:FF" all normalize alike.
            string hex = new(mac.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
            // Anything not exactly 12 hex digits is returned unchanged.
            return hex.Length == 12 ? string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2))) : mac;
        }

        private static string ShortName(string host)
        {
            // "nas.example.lan" becomes "nas". A name starting with a dot would give an empty
            // part, so the full name is kept.
            string s = host.Split('.')[0];
            return s is { Length: > 0 } ? s : host;
        }

        private static string Network(IPAddress address, int prefix)
        {
            byte[] b = address.GetAddressBytes();
            for (int i = prefix; i < b.Length * 8; i++) b[i / 8] &= (byte)~(1 << (7 - i % 8));
            return new IPAddress(b) + "/" + prefix;
        }

        /// <summary>
        /// The prefix digit orders IPv4 before IPv6 before unparseable or missing addresses.
        /// Fixed-width hex keeps byte order, so string order matches numeric order.
        /// </summary>
        private static string SortKey(string? address) =>
            IPAddress.TryParse(address, out IPAddress? ip)
                ? (ip.AddressFamily == AddressFamily.InterNetwork ? "4" : "6") + Convert.ToHexString(ip.GetAddressBytes())
                : "9" + address;

        /// <summary>
        /// Prunes bottom-up. Infrastructure kinds always stay, segments never do, and other nodes
        /// stay only if a kept descendant remains under them.
        /// </summary>
        private static bool Keep(TopologyNode node)
        {
            node.Children.RemoveAll(child => !Keep(child));
            return node.Kind is TopologyKind.Internet or TopologyKind.Gateway or TopologyKind.Switch
                or TopologyKind.AccessPoint or TopologyKind.Computer
                || (node.Kind != TopologyKind.Segment && node.Children.Count > 0);
        }
    }
}
