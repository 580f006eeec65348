using System.Drawing;

namespace RENDAREN.Network;

/// <summary>One port on a device's faceplate — enough to draw it and to say what's on the other side.</summary>
public sealed record SwitchPort(
    int Index,
    string Name,
    bool Up,
    long SpeedMbps,
    long InErrors,
    long OutErrors,
    bool Sfp,
    bool IsUplink,
    IReadOnlyList<TopologyNode> Attached)
{
    public long Errors => InErrors + OutErrors;

    /// <summary>A short port number for the silkscreen ("Gi0/7" → "7", "Port 7" → "7").</summary>
    public string Label
    {
        get
        {
            var digits = System.Text.RegularExpressions.Regex.Match(Name, @"(\d+)\D*$");
            return digits.Success ? digits.Groups[1].Value : Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>
/// Which ports a switch has and what's plugged into each one — from the device's own interface
/// list and the neighbour data we already have, so drawing a faceplate costs no more SNMP.
/// </summary>
public static class SwitchPorts
{
    // Port geometry: a small jack, a label above it, a breath of space, and banding between rows.
    // Fixed here (not in the Panel) so the faceplate and what it needs to say agree.
    public const int Socket = 26, Gap = 4, Pad = 12, Header = 26, Label = 13, RowGap = 28, Band = 86, BlockGap = 14;

    public static IReadOnlyList<SwitchPort> For(TopologyNode node, TopologyNode parent, bool virtualPorts = false)
    {
        if (node.Source is not SnmpDevice d || node.Kind is not (TopologyKind.Switch or TopologyKind.AccessPoint or TopologyKind.Gateway))
            return Array.Empty<SwitchPort>();

        // Who's attached where: children come in already matched to ports and segments to their
        // member's port, so this is a lookup rather than another matching pass.
        var attached = new Dictionary<string, List<TopologyNode>>(StringComparer.OrdinalIgnoreCase);

        void AttachSource(string port, TopologyNode target)
        {
            if (port == null)
                return;
            if (!attached.TryGetValue(port, out var list))
                attached[port] = list = new List<TopologyNode>();
            if (!list.Contains(target))
                list.Add(target);
        }
        foreach (var c in node.Children)
        {
            if (c.Kind != TopologyKind.Segment)
                AttachSource(c.Uplink?.Port, c);
            else if (c.Uplink?.Port is { } sp)
                AttachSource(sp, c);            // a segment its member accounts for
            else
                foreach (var m in c.Children)   // a segment of several
                    AttachSource(m.Uplink?.Port, m);
        }
        var uplink = node.Uplink?.RemotePort;
        if (uplink != null && parent != null)
            AttachSource(uplink, parent);

        bool visible(SnmpInterface i) => virtualPorts
            ? !i.IsLoopback
            : i.IsPhysical || (!i.IsVirtual && attached.ContainsKey(i.Name));

        // A switch can have hundreds of interfaces; the ones worth drawing are the ones something
        // is plugged into (plus any spares), in port order, up to what fits on a card.
        return d.Interfaces
            .Where(visible)
            .OrderBy(i => i.Index)
            .Take(96)
            .Select(i => new SwitchPort(i.Index, i.Name, i.Up, i.SpeedMbps, i.InErrors, i.OutErrors,
                i.IsSfp, string.Equals(i.Name, uplink, StringComparison.OrdinalIgnoreCase),
                attached.TryGetValue(i.Name, out var a) ? a : new List<TopologyNode>()))
            .ToArray();
    }

    /// <summary>Arranges the ports onto a faceplate, numbered the way the devices are: down the
    /// columns, two rows abreast, SFP cages after the jacks. Returns each port's square and
    /// whether it sits in the second row.</summary>
    public static IReadOnlyList<(SwitchPort Port, Rectangle Square, bool Upper)> Layout(IReadOnlyList<SwitchPort> ports, int width)
    {
        var result = new List<(SwitchPort, Rectangle, bool)>();
        var perBand = Math.Max(4, (width - 24 - Pad) / (Socket + Gap));
        int band = 0, column = 0, x = 18;

        void Place(IReadOnlyList<SwitchPort> block, bool groups)
        {
            for (var i = 0; i < block.Count; i += 2)
            {
                if (column >= perBand)
                    (band, column, x) = (band + 1, 0, 18);
                for (var row = 0; row < 2 && i + row < block.Count; row++)
                {
                    var y = Header + 4 + band * Band + row * (Socket + RowGap - 4);
                    result.Add((block[i + row], new Rectangle(x, y, Socket, Socket - 4), row == 1));
                }
                column++;
                x += Socket + Gap;
                if (groups && (i / 2 + 1) % 6 == 0)
                    x += 6;             // a breath every six ports — a switch is read in sixes
            }
        }

        var copper = ports.Where(p => !p.Sfp).ToArray();
        var sfp = ports.Where(p => p.Sfp).ToArray();
        Place(copper, true);
        if (copper.Length > 0 && sfp.Length > 0 && column > 0)
            (x, column) = (x + BlockGap, column + 1);
        Place(sfp, false);

        return result;
    }

    public static string Describe(SwitchPort port) =>
        string.Join(" · ", new[]
        {
            port.Name,
            port.Sfp ? DiscoveryStrings.Panel_Sfp : null,
            port.Up ? (port.SpeedMbps > 0 ? NetworkTopology.SpeedText(port.SpeedMbps) : DiscoveryStrings.Panel_Up) : DiscoveryStrings.Panel_Down,
            port.IsUplink ? DiscoveryStrings.Panel_Uplink : null,
        }.Where(s => s != null)) +
        (port.Errors > 0 ? $"\n{string.Format(DiscoveryStrings.Snmp_InErrors, port.InErrors, port.OutErrors)}" : "") +
        (port.Attached.Count > 0
            ? "\n" + string.Join("\n", port.Attached.Take(8).Select(a => a.Name + (a.Kind == TopologyKind.Segment ? $" ({a.Children.Count})" : "")))
            : "");
}
