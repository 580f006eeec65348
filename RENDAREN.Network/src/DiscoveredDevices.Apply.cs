using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace RENDAREN.Network;

/// <summary>
/// Folds discovered devices into a topology. Each device is sought on the map by MAC first, address second; a node
/// that is found keeps its place and acquires the facts it was missing. A device nobody knows is placed by the
/// uplink it reported, or else under the network it answers on.
/// </summary>
internal static class DiscoveredDevices
{
    /// <summary>
    /// Every bundled language, so a fact label is recognised whatever language it was written in.
    /// </summary>
    private static readonly System.Globalization.CultureInfo[] Languages = [
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.CultureInfo.GetCultureInfo("de"),
    ];

    private static HashSet<string> Labels(params string[] keys) =>
        keys.SelectMany(k => Languages.Select(c => DiscoveryStrings.ResourceManager.GetString(k, c)))
            .OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>An IP, or null - so the address line lists each address once, whatever spelling the router used.</summary>
    internal static string? Ip(string? value) =>
        value is not null && IPAddress.TryParse(value.Split('/')[0].Trim(), out IPAddress? ip) ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString() : null;

    // A MAC as twelve hex digits, or null - the identity a find is joined on, whatever separator the
    // card wrote it with. All zeros or all ones are not addresses a device made.
    internal static string? Mac(string? value)
    {
        string hex = new([.. value?.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant) ?? []]);
        return hex.Length == 12 && value!.Trim().Length is 12 or 14 or 17 && hex is not "000000000000" and not "FFFFFFFFFFFF" ? hex : null;
    }

    internal static string? FormattedMac(string? value) => Mac(value) is { } hex ? NetworkTopology.FormatMac(hex) : null;

    /// <summary>
    /// The MACs a node stands for - its MAC facts, the MACs of the data it came from and a MAC in its id - so a device
    /// reported by several sources lands on one node.
    /// </summary>
    private static IEnumerable<string> Macs(TopologyNode node)
    {
        IEnumerable<string> labelled = node.Facts.Where(f => MacLabels.Contains(f.Label)).SelectMany(f => f.Value.Split(',', ';').Select(s => s.Trim()));
        IEnumerable<string> from = node.Source switch
        {
            NetworkPeer peer => [peer.Mac ?? ""],
            NetworkAdapterInfo adapter => [adapter.Mac ?? ""],
            LinkNeighbor neighbor => [neighbor.ChassisId!, neighbor.SourceMac!],
            SnmpDevice snmp => snmp.OwnMacs,
            _ => Array.Empty<string>(),
        };
        return labelled.Concat(from).Append(node.Id.StartsWith("mac/", StringComparison.Ordinal) ? node.Id[4..] : null).Select(Mac).OfType<string>();
    }

    /// <summary>The fact labels that carry addresses, in every bundled language.</summary>
    private static readonly HashSet<string> AddressLabels = Labels("Fact_Address", "Fact_Management");
    /// <summary>The addresses a node stands for - its address facts and the addresses of the data it came from.</summary>
    private static IEnumerable<string> Ips(TopologyNode node) =>
        node.Facts.Where(f => AddressLabels.Contains(f.Label)).SelectMany(f => f.Value.Split(',', ';').Select(s => s.Trim()))
            .Concat(node.Source switch
            {
                SnmpDevice snmp => [snmp.Address],
                NetworkPeer peer => peer.Addresses,
                LinkNeighbor neighbor => neighbor.Addresses,
                UpnpDevice upnp => [upnp.Address],
                NetworkAdapterInfo adapter => adapter.Addresses.Select(a => a.Address),
                _ => Array.Empty<string>(),
            }).Select(Ip).OfType<string>();

    private static readonly HashSet<string> MacLabels = Labels("Fact_Mac", "Fact_Chassis");
    private static readonly HashSet<string> ModelLabels = Labels("Fact_Model");
    private static readonly HashSet<string> SerialLabels = new(Labels("Fact_Serial").Append("Serial"), StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> MakerLabels = Labels("Fact_Manufacturer");
    /// <summary>Where a device belongs by its nature - a router first, then switches, access points, any other kind, and last a device of unknown kind.</summary>
    private static int Rank(TopologyKind? kind) => kind switch
    {
        TopologyKind.Gateway => 0, // the segment's own router - above the switches it interconnects
        TopologyKind.Switch => 1, TopologyKind.AccessPoint => 2, null => 4, _ => 3,
    };

    internal static IReadOnlyList<TopologyNode> Apply(IReadOnlyList<TopologyNode> roots, IReadOnlyList<DiscoveredDevice> devices)
    {
        if (devices is not { Count: > 0 }) return roots;
        List<TopologyNode> result = [.. NetworkTopology.Normalize(roots)];
        Dictionary<TopologyNode, TopologyNode> parentOf = new(ReferenceEqualityComparer.Instance);
        void Index(TopologyNode node) { foreach (TopologyNode child in node.Children) { parentOf[child] = node; Index(child); } }
        foreach (TopologyNode root in result) Index(root);
        // The member count each segment started with, so a count in its subtitle can follow its members.
        Dictionary<TopologyNode, int> segmentCounts = new(ReferenceEqualityComparer.Instance);
        foreach (TopologyNode segment in result.SelectMany(r => r.DescendantsAndSelf()).Where(n => n.Kind == TopologyKind.Segment)) segmentCounts[segment] = segment.Children.Count;
        // Everything already on the map, by every address a node is known by - a device found under
        // several of its own is one device, and MAC before address.
        Dictionary<string, TopologyNode> known = new(StringComparer.OrdinalIgnoreCase);
        void Know(TopologyNode node)
        {
            foreach (string address in Macs(node).Concat(Ips(node))) known.TryAdd(address, node);
        }
        foreach (TopologyNode node in result.SelectMany(r => r.DescendantsAndSelf()).Where(n => n.Kind is not (TopologyKind.Internet or TopologyKind.Segment))) Know(node);

        TopologyNode? Known(string? key) => key is not null && known.TryGetValue(Mac(key) ?? Ip(key) ?? key, out TopologyNode? node) ? node : null;

        // The nearest ancestor that is not a segment.
        TopologyNode? Placed(TopologyNode node)
        {
            TopologyNode? parent = parentOf.GetValueOrDefault(node);
            while (parent is { Kind: TopologyKind.Segment }) parent = parentOf.GetValueOrDefault(parent);
            return parent;
        }
        bool Under(TopologyNode ancestor, TopologyNode node)
        {
            for (TopologyNode? n = parentOf.GetValueOrDefault(node); n is not null; n = parentOf.GetValueOrDefault(n))
                if (ReferenceEquals(n, ancestor)) return true;
            return false;
        }
        void Detach(TopologyNode node)
        {
            if (parentOf.Remove(node, out TopologyNode? parent)) parent.Children.Remove(node);
            else result.Remove(node);
        }
        void Connect(TopologyNode under, TopologyNode node)
        {
            if (ReferenceEquals(under, node)) return;
            if (Under(node, under))
            {
                // The node already stands above its new parent: the cable is kept as an extra
                // connection instead of turning the tree into a loop.
                TopologyLink link = node.Uplink ?? new(null, 0, Inferred: true);
                if (!node.Connections.Any(c => c.Parent == under.Id && c.Uplink == link)) node.Connections.Add(new(under.Id, link));
                return;
            }
            if (!under.Children.Contains(node)) under.Children.Add(node);
            parentOf[node] = under;
        }
        // Where a new device goes: the top branch holding the adapter whose network it answers on,
        // else the gateway's branch, else the first root that is not the Internet.
        TopologyNode? Adoptive(DiscoveredDevice d)
        {
            TopologyNode[] lan = result.SelectMany(r => r.DescendantsAndSelf()).ToArray();
            TopologyNode? basis = lan.FirstOrDefault(n => n.Source is NetworkAdapterInfo adapter && d.Ips().Any(ip => DiscoveredDevices.OnLink(adapter, ip))) // directly on the answering interface's network
                ?? lan.FirstOrDefault(n => n.Kind == TopologyKind.Gateway); // the default for any other device: the segment's router
            TopologyNode? branch = basis;
            while (branch is not null && parentOf.GetValueOrDefault(branch) is { Kind: not TopologyKind.Internet } up) branch = up;
            return branch ?? result.FirstOrDefault(r => r.Kind != TopologyKind.Internet);
        }

        TopologyNode Segment(TopologyNode under, string id, string title, string source)
        {
            if (under.Children.FirstOrDefault(c => c.Id == id) is { } existing) return existing;
            TopologyNode segment = new(id, TopologyKind.Segment, title) { Uplink = new(null, 0, Wireless: id.StartsWith("seg/wifi/", StringComparison.Ordinal)) };
            segment.Facts.Add(new(DiscoveryStrings.Fact_Source, source));
            segmentCounts[segment] = 0;
            Connect(under, segment);
            return segment;
        }

        // Where a reported device is filed under its parent: an end device in the parent's wireless
        // or found segment, anything else straight under the parent.
        TopologyNode Branch(TopologyNode parent, TopologyNode node, bool wireless, string source) =>
            NetworkTopology.IsEndDevice(node.Kind) ? Segment(parent, (wireless ? "seg/wifi/" : "seg/found/") + parent.Id, wireless ? DiscoveryStrings.Wlan_Segment : string.Format(DiscoveryStrings.Snmp_DevicesAt, parent.Name), wireless ? DiscoveryStrings.Wlan_SegmentNote : string.Format(DiscoveryStrings.Found_ReportedBy, source)) : parent;

        // Files a device no uplink places: under its adoptive branch (an end device in that branch's
        // found segment), else a gateway under the Internet, else as a root of its own.
        void Found(TopologyNode node, DiscoveredDevice d)
        {
            TopologyNode? under = Adoptive(d);
            TopologyNode? internet = result.FirstOrDefault(r => r.Kind == TopologyKind.Internet);
            node.Uplink = new(null, 0, false, null, d.Source, Inferred: true); // the cable is unknown, the reporting source is the only hint
            if (under is null)
            {
                if (internet is not null && node.Kind == TopologyKind.Gateway) Connect(internet, node);
                else result.Add(node);
            }
            else if (NetworkTopology.IsEndDevice(node.Kind))
                Connect(Segment(under, "seg/found/" + under.Id, DiscoveryStrings.Found_Segment, string.Format(DiscoveryStrings.Found_ReportedBy, d.Source)), node);
            else Connect(under, node);
        }
        // Steps from the root; a node that is not on the map counts as infinitely deep.
        int Depth(TopologyNode node) => parentOf.ContainsKey(node) || result.Contains(node) ? Steps(node) : int.MaxValue;
        int Steps(TopologyNode node) { int n = 0; for (TopologyNode? up = parentOf.GetValueOrDefault(node); up is not null; up = parentOf.GetValueOrDefault(up)) n++; return n; }
        // Places a node under the parent its uplink names, with the port and radio details it reported.
        void LinkAlong(TopologyNode node, TopologyNode parent, DiscoveredUplink up, DiscoveredDevice d)
        {
            if (node.Kind == TopologyKind.Internet) return; // the global internet has no port to place a device on

            // A neighbour link seen from the lower end: the node ranks above its parent, so the parent
            // is placed under the node instead, with the ports swapped.
            if (up.Neighbor && (Rank(node.Kind) < Rank(parent.Kind)
                || (Rank(node.Kind) == Rank(parent.Kind) && Depth(node) < Depth(parent))))
            {
                LinkAlong(parent, node, up with { Port = up.RemotePort, RemotePort = up.Port, Neighbor = false }, d with { Mac = null });
                return;
            }

            int? quality = up.SignalDbm is { } signal ? SnmpStation.Quality(signal) : null;
            string? detail = string.Join(" · ", new[] { up.Detail, up.Wireless ? up.SignalDbm is { } dbm ? dbm + " dBm" : null : null, up.Ssid }.Where(s => !string.IsNullOrEmpty(s)));
            if (string.IsNullOrEmpty(detail)) detail = null;
            // Weak client radio under -80 dBm in infrastructure mode is below the comfortable retry
            // threshold for voice/video - notice, not warning, because the link still works.
            TopologyLevel level = up.Wireless && up.SignalDbm is { } rssi && rssi < -80 ? TopologyLevel.Notice : TopologyLevel.Normal;
            string? note = level == TopologyLevel.Notice ? string.Format(DiscoveryStrings.Wlan_WeakClient, up.SignalDbm) : null;
            if (Under(node, parent))
            {
                if (up.Confirmed && ReferenceEquals(Placed(parent), node) && (parent.Uplink?.Inferred ?? true)) // a confirmed link replaces the parent's inferred uplink
                    parent.Uplink = new(up.RemotePort, up.SpeedMbps, up.Wireless, quality ?? parent.Uplink?.Signal, detail, level, note, false, up.Port);
                return;
            }

            TopologyLink link = new(up.Port, up.SpeedMbps, up.Wireless, quality, detail, level, note, Inferred: !up.Confirmed, up.RemotePort);
            TopologyNode? found = Placed(node);
            bool onMap = parentOf.ContainsKey(node) || result.Contains(node);
            if (onMap && ReferenceEquals(found, parent))
            {
                // A cable confirmed later moves the device out of a bare segment into its own branch -
                // unconfirmed data never undoes an attributed branch.
                if (!up.Confirmed) return;
                if (node.Uplink is not { Inferred: false } || node.Uplink.Port is null) node.Uplink = link;
                if (parentOf.GetValueOrDefault(node) is { } current && Unplaced(current)) // a bare segment - found or inferred
                {
                    Detach(node);
                    Connect(Branch(parent, node, up.Wireless, d.Source), node);
                }
            }
            else
            {
                // Where the device already stands - something else reported it - stays there when this
                // report is no tighter than its own, and an unconfirmed report never moves a device
                // whose uplink is already confirmed.
                bool placed = onMap && node.Uplink is { Inferred: false } && found is not null;
                bool tighter = found is null || Under(found, parent);
                if (onMap && (placed || !up.Confirmed) && !tighter) return;
                if (onMap && !up.Confirmed && node.Uplink is { Inferred: false }) return;
                if (onMap) Detach(node);
                Connect(Branch(parent, node, up.Wireless, d.Source), node);
                node.Uplink = link;
            }
            if (note is not null) node.Raise(level, note);
            // A wireless device is listed among its parent's stations, with its signal and SSID.
            if (up.Wireless && Mac(d.Mac) is { } mac)
            {
                SnmpStation station = new(NetworkTopology.FormatMac(mac), up.SignalDbm, null, d.Source) { Ssid = up.Ssid, Ip = d.Address, Name = d.Name, Channel = up.Channel, TxMbps = up.SpeedMbps > 0 ? up.SpeedMbps : null };
                if (parent.WifiStations.All(s => s.Station.Mac != station.Mac)) parent.WifiStations.Add(new(station, node));
                if (node.Facts.All(f => f.Label != DiscoveryStrings.Fact_Signal) && SnmpWirelessText.Describe(station) is { Length: > 0 } described)
                    node.Facts.Add(new(DiscoveryStrings.Fact_Signal, described));
                if (up.Ssid is not null && node.Facts.All(f => f.Label != DiscoveryStrings.Fact_Ssid))
                    node.Facts.Add(new(DiscoveryStrings.Fact_Ssid, up.Ssid));
            }
            else if (up.Port is { } port && up.Confirmed && node.Facts.All(f => f.Label != DiscoveryStrings.Fact_Port))
                node.Facts.Add(new(DiscoveryStrings.Fact_Port, parent.Name + " · " + port));
        }

        // Devices in order of rank, so routers and switches are on the map before what hangs off them;
        // each is matched by MAC, then by address, and a device without a reported uplink is placed at once.
        List<(DiscoveredDevice Device, TopologyNode Node)> found = [];
        foreach (DiscoveredDevice d in devices.OrderBy(d => Rank(d.Kind)))
        {
            TopologyNode? node = Known(d.Mac) ?? d.Ips().Select(Known).FirstOrDefault(n => n is not null);
            if (node is null)
            {
                string key = Mac(d.Mac) is { } mac ? NetworkTopology.FormatMac(mac) : d.Address ?? d.Name ?? d.Serial ?? Guid.NewGuid().ToString("N");
                node = new("found/" + key, d.Kind ?? TopologyKind.Device, d.Name ?? d.Model ?? d.Address ?? key) { Subtitle = d.Address ?? d.Model };
                // A device whose uplink names a known node is placed by that uplink further down.
                if (d.Uplink is null || Known(d.Uplink.To) is null) Found(node, d);
            }
            Merge(node, d);
            Know(node);
            found.Add((d, node));
        }

        // Then each reported uplink places its device under the node it names; a device whose uplink
        // names nobody known is placed like any other new device.
        foreach ((DiscoveredDevice d, TopologyNode node) in found.Where(p => p.Device.Uplink is not null).OrderBy(p => Rank(p.Node.Kind)))
        {
            DiscoveredUplink up = d.Uplink!;
            TopologyNode? parent = Known(up.To);
            if (parent is null || ReferenceEquals(parent, node))
            {
                if (!parentOf.ContainsKey(node) && !result.Contains(node)) Found(node, d);
                continue;
            }
            LinkAlong(node, parent, up, d);
        }

        // Stations sharing one wired port in a found segment get a crossbar of their own, counts in
        // subtitles follow the members, empty segments go and an overlong segment is cut short.
        foreach ((TopologyNode segment, int count) in segmentCounts.ToArray())
        {
            if (!parentOf.ContainsKey(segment) && !result.Contains(segment)) continue; // dropped further up by a pass of its own
            if (segment.Id.StartsWith("seg/found/", StringComparison.Ordinal) && Placed(segment) is { } infra)
                foreach (IGrouping<string, TopologyNode> group in segment.Children.Where(c => c.Uplink?.Port is not null && !c.Uplink.Wireless).GroupBy(c => c.Uplink!.Port!).Where(g => g.Count() > 1).ToArray())
                {
                    TopologyNode crossbar = Segment(infra, "seg/found/" + infra.Id + "/" + group.Key, string.Format(DiscoveryStrings.Snmp_SharedPort, group.Key), segment.Facts.FirstOrDefault()?.Value ?? "");
                    crossbar.Uplink = new(group.Key);
                    foreach (TopologyNode station in group)
                    {
                        Detach(station);
                        Connect(crossbar, station);
                    }
                    crossbar.Subtitle = string.Format(DiscoveryStrings.Found_Count, crossbar.Children.Count);
                }

            int now = segment.Children.Count;
            if (now == 0)
            {
                Detach(segment);
                continue;
            }
            if (segment.Subtitle == string.Format(DiscoveryStrings.Topo_SegmentCount, count)) segment.Subtitle = string.Format(DiscoveryStrings.Topo_SegmentCount, now);
            else if (segment.Subtitle == string.Format(DiscoveryStrings.Snmp_Learned, count)) segment.Subtitle = string.Format(DiscoveryStrings.Snmp_Learned, now);
            else if (segment.Subtitle is null || segment.Id.StartsWith("seg/found/", StringComparison.Ordinal) || segment.Id.StartsWith("seg/wifi/", StringComparison.Ordinal)) segment.Subtitle = string.Format(DiscoveryStrings.Found_Count, now);
            if (now > NetworkTopology.SegmentLimit)
            {
                segment.Notes.Add(string.Format(DiscoveryStrings.Topo_SegmentMore, now - NetworkTopology.SegmentLimit));
                segment.Children.RemoveRange(NetworkTopology.SegmentLimit, now - NetworkTopology.SegmentLimit);
            }
        }
        return result;
    }

    internal static bool OnLink(NetworkAdapterInfo adapter, string ip)
    {
        uint Value(IPAddress i) => BinaryPrimitives.ReadUInt32BigEndian(i.GetAddressBytes());
        if (!IPAddress.TryParse(ip, out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
        foreach (AdapterAddress a in adapter.Addresses)
        {
            if (!IPAddress.TryParse(a.Address, out IPAddress? network) || network.AddressFamily != AddressFamily.InterNetwork || a.PrefixLength is < 1 or > 32) continue;
            uint mask = a.PrefixLength == 32 ? uint.MaxValue : ~(uint.MaxValue >>> a.PrefixLength);
            if ((Value(network) & mask) == (Value(address) & mask)) return true;
        }
        return false;
    }

    private static bool LooksLikeAddress(string name) => Ip(name) is not null || Mac(name) is not null;

    /// <summary>
    /// A segment that is only a label - an mDNS service, an SSID - rather than a network another device reports.
    /// </summary>
    private static bool Unplaced(TopologyNode group) => group.Kind == TopologyKind.Segment
        && (group.Facts.Any(f => f.Value == DiscoveryStrings.Topo_SegmentSource)
            || group.Id.StartsWith("mdns-segment/", StringComparison.Ordinal)
            || group.Id == "seg/unplaced"
            || group.Name == DiscoveryStrings.Found_Segment);

    /// <summary>
    /// Adds what a device report knows to its node: model, serial and maker when the node has none, a new MAC,
    /// new addresses, firmware, a better name, a more specific kind, a line for the source and the report's own facts.
    /// </summary>
    private static void Merge(TopologyNode node, DiscoveredDevice d)
    {
        bool Has(HashSet<string> labels) => node.Facts.Any(f => labels.Contains(f.Label));
        void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value) && !node.Facts.Any(f => f.Label == label && f.Value == value)) node.Facts.Add(new(label, value.Trim()));
        }

        if (!Has(ModelLabels)) Add(DiscoveryStrings.Fact_Model, d.Model);
        if (!Has(SerialLabels)) Add(DiscoveryStrings.Fact_Serial, d.Serial);
        if (!Has(MakerLabels)) Add(DiscoveryStrings.Fact_Manufacturer, d.Manufacturer);
        if (Mac(d.Mac) is { } mac && !Macs(node).Contains(mac)) Add(DiscoveryStrings.Fact_Mac, NetworkTopology.FormatMac(mac));
        HashSet<string> ips = [.. Ips(node)];
        string[] added = [.. d.Ips().Where(ip => !ips.Contains(ip))];
        if (added.Length != 0)
        {
            int index = node.Facts.FindIndex(f => f.Label == DiscoveryStrings.Fact_Address);
            if (index >= 0) node.Facts[index] = new(DiscoveryStrings.Fact_Address, node.Facts[index].Value + ", " + string.Join(", ", added));
            else node.Facts.Add(new(DiscoveryStrings.Fact_Address, string.Join(", ", added)));
        }
        Add(DiscoveryStrings.Fact_Firmware, d.Firmware);
        if (d.Name is { Length: > 0 } name && (LooksLikeAddress(node.Name) || node.Name == DiscoveryStrings.Topo_Router)) node.Name = name;
        if (d.Name is { Length: > 0 } && node.Facts.All(f => f.Label != DiscoveryStrings.Fact_Name)) Add(DiscoveryStrings.Fact_Name, d.Name);
        if (d.Kind is { } kind && (node.Kind == TopologyKind.Device || node.Kind == TopologyKind.Switch && kind == TopologyKind.AccessPoint)) node.Kind = kind;
        string summary = string.Join(" · ", new[] { d.Name, d.Model, d.Firmware }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        Add(d.Source, summary.Length > 0 ? summary : d.Address);
        foreach (TopologyFact fact in d.Facts ?? []) Add(fact.Label, fact.Value);
    }
}
