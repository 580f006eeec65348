/*
 * Turns topology nodes and links into mxGraph cell styles and XML for a diagram export. Kind picks
 * a tile key per node, Style and Icon build the node's cell and its embedded icon child from that
 * key and the theme palette, Properties adds identity attributes, and LinkStyle builds edge
 * styles. Style strings are semicolon-terminated key=value pairs, so each fragment appended must
 * end with a semicolon.
 */
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RENDAREN.Theming;

namespace RENDAREN.Network;

internal static class DrawbridgeExport
{
    internal const string Zone = "zone";

    /// <summary>
    /// Yields null when node.Kind does not parse, or for a Segment that TopologyExportLayout.Group
    /// rejects; gateways are refined by text matching in Router.
    /// </summary>
    internal static string? Kind(TopologyNodeDto node) => Enum.TryParse<TopologyKind>(node.Kind, out var kind) ? kind switch
    {
        TopologyKind.Internet => "internet",
        TopologyKind.Gateway => Router(node),
        TopologyKind.Switch => "switch",
        TopologyKind.AccessPoint => "wifi-ap",
        TopologyKind.Phone => "voice-pbx",
        TopologyKind.Computer => "desktop",
        TopologyKind.Printer => "printer",
        TopologyKind.Camera => "camera",
        TopologyKind.Storage => "nas",
        TopologyKind.Mobile => "mobile",
        TopologyKind.IoT => "iot-sensor",
        TopologyKind.VirtualMachine => "vm",
        TopologyKind.Ups => "ups",
        TopologyKind.Pdu => "pdu",
        TopologyKind.Device => "endpoint",
        TopologyKind.Segment when TopologyExportLayout.Group(node) => Zone,
        _ => null,
    } : null;

    /// <summary>
    /// Checked before Cellular, so text matching both patterns (say a FortiGate naming LTE) becomes
    /// a firewall.
    /// </summary>
    private static readonly Regex Firewall = new(@"\b(pfsense|opnsense|forti(gate|os|wifi)|sonic(wall|os)|sophos|watchguard|fireware|pan-os|palo alto networks|check ?point|securepoint|untangle|firepower|adaptive security appliance|srx\d+|zywall|usg flex)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Cellular = new(@"\b(lte|4g|5g|umts|teltonika|rutx?\d{2,3})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string Router(TopologyNodeDto node)
    {
        // Null facts are skipped before joining; the manufacturer fact is looked up under an
        // English or a German label.
        var text = string.Join(" ", new[]
        {
            NetworkNodeIdentity.Fact(node, "System"),
            NetworkNodeIdentity.Model(node),
            NetworkNodeIdentity.Fact(node, "Manufacturer", "Hersteller"),
        }.Where(s => s != null));
        return Firewall.IsMatch(text) ? "firewall" : Cellular.IsMatch(text) ? "cellular-router" : "router";
    }

    private static string Hex(System.Drawing.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    internal static string Style(TopologyNodeDto node, string? kind, ThemePalette p)
    {
        if (kind == Zone) return $"rounded=1;whiteSpace=wrap;html=0;dashed=1;fillColor=none;strokeColor={Hex(p.Border)};fontColor={Hex(p.Muted)};fontSize=12;drawbridge={Zone};verticalAlign=top;spacingTop=8;";
        // Enum.Parse cannot fail when kind came from Kind for this node, since a non-null kind
        // means node.Kind already parsed; zones returned above.
        var accent = kind is null ? p.Border : TopologyColors.KindColor(p, Enum.Parse<TopologyKind>(node.Kind));
        // Tiles put their label at the bottom to leave the top for the icon cell; untyped boxes
        // label at the top.
        return $"rounded=1;whiteSpace=wrap;html=0;fillColor={Hex(p.Raised)};strokeColor={Hex(accent)};fontColor={Hex(p.Text)};fontSize=12;" + (kind is null ? "verticalAlign=top;spacingTop=8;" : $"drawbridge={kind};verticalAlign=bottom;spacingBottom=4;");
    }

    /// <summary>Discovered hardware identity for Drawbridge's tile detail.</summary>
    internal static void Properties(XElement obj, TopologyNodeDto node)
    {
        var model = NetworkNodeIdentity.Model(node);
        if (model is not null) obj.SetAttributeValue("model", model);
        // Each attribute is written only when its fact is non-blank, so absent data leaves no
        // empty attribute.
        foreach (var (attribute, labels) in new[] { ("location", new[] { "Location", "Standort" }), ("serial", new[] { "Serial", "Serial number", "Seriennummer" }) })
        {
            var value = NetworkNodeIdentity.Fact(node, labels);
            if (!string.IsNullOrWhiteSpace(value)) obj.SetAttributeValue(attribute, value);
        }
    }

    internal static string LinkStyle(TopologyLink? link, bool wan)
    {
        var style = "drawbridge-edge=1;drawbridge-router=direct;exitX=0.5;exitY=1;exitDx=0;exitDy=0;entryX=0.5;entryY=0;entryDx=0;entryDy=0;";
        if (link?.Wireless == true) style += "drawbridge-link=wireless;";
        else if (wan) style += "drawbridge-link=wan;";
        // Speeds of 1000 and up become gigabits, trimmed to three decimals: 2500 gives 2.5G, 1000
        // gives 1G, while 100 gives 100M; invariant culture keeps the dot separator.
        if (link?.SpeedMbps > 0) style += "drawbridge-speed=" + (link.SpeedMbps >= 1000 ? ((decimal)link.SpeedMbps / 1000).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "G" : link.SpeedMbps.ToString(System.Globalization.CultureInfo.InvariantCulture) + "M") + ";";
        // Dash patterns take priority inferred, then wireless, then WAN, while the link tag added
        // above stays.
        if (link?.Inferred == true) return style + "rendaren-inferred=1;dashed=1;dashPattern=1 4;";
        if (link?.Wireless == true) return style + "dashed=1;dashPattern=8 4 1 4;";
        return wan ? style + "dashed=1;dashPattern=10 5;" : style;
    }

    internal static XElement Icon(string key, TopologyNodeDto node, System.Drawing.Size box, ThemePalette p)
    {
        // node.Kind must parse as a TopologyKind, or Enum.Parse throws.
        var svg = TopologyIcons.Svg(TopologyIcons.Id(Enum.Parse<TopologyKind>(node.Kind)), Hex(TopologyColors.KindColor(p, Enum.Parse<TopologyKind>(node.Kind))));
        // Capped at 36 and shrunk to keep 28 units for the label; a 60-high, 120-wide box gets a
        // 32 icon at x 44.
        var size = Math.Min(36, box.Height - 28);
        return new("mxCell", new XAttribute("id", key + ".icon"), new XAttribute("vertex", "1"), new XAttribute("connectable", "0"), new XAttribute("parent", key),
            new XAttribute("style", "shape=image;imageAspect=0;image=data:image/svg+xml," + Uri.EscapeDataString(svg) + ";drawbridge=tileicon;"),
            new XElement("mxGeometry", new XAttribute("x", (box.Width - size) / 2), new XAttribute("y", 4), new XAttribute("width", size), new XAttribute("height", size), new XAttribute("as", "geometry")));
    }
}
