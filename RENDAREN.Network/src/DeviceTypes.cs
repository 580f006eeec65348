/*
 * Walks every node under the given roots, gives each one a manufacturer fact taken from its MAC
 * addresses, and narrows plain devices to a more specific kind. Apply drives the walk and changes
 * nodes in place, so the list it returns is the one it was given. Macs gathers a node's addresses,
 * and Kind runs an ordered chain of tests over those addresses, the node's facts and the
 * manufacturer, where the first test that passes decides. The pattern and prefix tables are built
 * once and shared by every call.
 */
using System.Text.RegularExpressions;

namespace RENDAREN.Network;

/// <summary>
/// Turns what the probe leaves behind into a device type.
///
/// Every node that is neither unknown nor a segment gets a manufacturer fact from
/// its MAC addresses when it has none yet. A plain <see cref="TopologyKind.Device"/>
/// is then upgraded to a more specific kind when the evidence is unambiguous: a
/// hypervisor's adapter prefix, an announced service, a system description, a UPN
/// device type or the manufacturer's name.
/// </summary>
static class DeviceTypes
{
    internal static IReadOnlyList<TopologyNode> Apply(IReadOnlyList<TopologyNode> roots)
    {
        // Unknown and segment nodes are skipped entirely, so they get neither a manufacturer fact
        // nor a new kind.
        foreach (var node in roots.SelectMany(r => r.DescendantsAndSelf())
                                  .Where(n => n.Kind is not (TopologyKind.Unknown or TopologyKind.Segment)))
        {
            // Materialized once because both the vendor lookup and Kind enumerate the addresses.
            var macs = Macs(node).ToArray();
            // The first address with a known vendor decides, so the order in which the facts list
            // addresses matters.
            var maker = macs.Select(MacVendors.Name).FirstOrDefault(n => n != null);
            // An existing manufacturer fact is never overwritten, but maker is still computed from
            // the addresses and passed to Kind either way.
            if (node.Facts.All(f => f.Label != DiscoveryStrings.Fact_Manufacturer))
            {
                // With no known vendor but a locally administered address, a local marker is
                // recorded instead; with neither, no fact is added.
                if (maker != null)
                    node.Facts.Add(new TopologyFact(DiscoveryStrings.Fact_Manufacturer, maker));
                else if (macs.Any(MacVendors.IsLocal))
                    node.Facts.Add(new TopologyFact(DiscoveryStrings.Fact_Manufacturer,
                                                   DiscoveryStrings.Fact_ManufacturerLocal));
            }

            // Only a plain Device is reclassified, so a node that already has a specific kind
            // keeps it, though it still received a manufacturer fact above.
            if (node.Kind != TopologyKind.Device)
                continue;
            // A null result leaves the node as a Device.
            if (Kind(node, macs, maker) is { } kind)
                node.Kind = kind;
        }

        return roots;
    }

    /// <summary>
    /// Example of the first test: "00:15:5D:01:02:03" keeps only its hex digits, "00155D010203",
    /// which is twelve long and whose first six, "00155D", are in the prefix table; an address with
    /// any other digit count is ignored.
    /// </summary>
    private static TopologyKind? Kind(TopologyNode node, string[] macs, string? maker)
    {
        // A virtual machine's adapter carries a hypervisor's prefix, so it is settled
        // before anything else is asked.
        if (macs.Any(m => new string(m.Where(Uri.IsHexDigit).ToArray()) is { Length: 12 } hex
                          && VirtualMachinePrefixes.Contains(hex.Substring(0, 6).ToUpperInvariant())))
            return TopologyKind.VirtualMachine;

        // What the device says of itself, before what it is made of.
        var services = node.Facts.Where(f => f.Label == "DNS-SD")
            .Select(f => f.Value.Split(" · ") is [_, { } t, ..] ? t : "").ToArray();
        // Compares by case-insensitive prefix against the second " · " part of each DNS-SD fact; a
        // fact without that part yields an empty string, which matches no listed type.
        bool Announces(string[] types) => services.Any(s => types.Any(
            t => s.StartsWith(t, StringComparison.OrdinalIgnoreCase)));
        bool Describes(Regex pattern) => node.Facts.Any(f =>
            f.Label == DiscoveryStrings.Fact_System && pattern.IsMatch(f.Value));
        // The type is wrapped in ":device:" and ":", so "Printer" matches a "...:device:Printer:1"
        // value but not a longer type name that merely contains it.
        bool Upnp(string type) => node.Facts.Any(f =>
            f.Label == "UPnP deviceType" && f.Value.Contains($":device:{type}:", StringComparison.OrdinalIgnoreCase));

        // && binds tighter than ||, so only the service test is vetoed by a computer service; the
        // description and UPnP tests stand on their own.
        if (Announces(PrintServices) && !Announces(ComputerServices)
            || Describes(PrinterSystem) || Upnp("Printer"))
            return TopologyKind.Printer;

        if (Announces(["_axis-video._tcp"])
            || Upnp("DigitalSecurityCamera"))
            return TopologyKind.Camera;

        if (Describes(StorageSystem))
            return TopologyKind.Storage;

        if (Describes(PduSystem))
            return TopologyKind.Pdu;

        // An SNMP source that reports UPS data is enough, even without a matching description.
        if (node.Source is SnmpDevice meter && meter.Ups is not null || Describes(UpsSystem))
            return TopologyKind.Ups;

        // Matches the whole fact value rather than the extracted service type, so a model entry
        // later in the record also counts.
        if (node.Facts.Any(f => f.Label == "DNS-SD" && MobileAnnouncement.IsMatch(f.Value)))
            return TopologyKind.Mobile;

        if (Announces(IoTServices) && !Announces(ComputerServices))
            return TopologyKind.IoT;

        // Rows are tried in table order, and the first name that matches wins.
        foreach (var (pattern, by) in Makers)
            if (maker != null && pattern.IsMatch(maker))
                return by;

        return null;
    }

    /// <summary>Every MAC a node wears, as the probe recorded it - an address may
    /// carry several, one per chassis fact, and an SNMP device knows its own
    /// interfaces as well.</summary>
    private static IEnumerable<string> Macs(TopologyNode node) =>
        node.Facts.Where(f => f.Label == DiscoveryStrings.Fact_Mac || f.Label == DiscoveryStrings.Fact_Chassis)
            .SelectMany(f => f.Value.Split([','], StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0))
            .Concat((node.Source as SnmpDevice)?.OwnMacs ?? []);

    /// <summary>
    /// The negative lookahead in the first row rejects that name when it is followed by "
    /// wireless".
    /// </summary>
    private static readonly (Regex Find, TopologyKind As)[] Makers =
    [
        (Words("kyocera(?! wireless)|lexmark|xerox|konica minolta|ricoh|brother industries|oki data|toshiba tec"),
            TopologyKind.Printer),
        (Words("yealink|snom|polycom|gigaset|fanvil"), TopologyKind.Phone),
        (Words("axis communications|hikvision|zhejiang dahua|hanwha vision|mobotix|vivotek|reolink|uniview"),
            TopologyKind.Camera),
        (Words("synology|qnap|asustor"), TopologyKind.Storage),
        (Words("espressif|shelly|tuya"), TopologyKind.IoT),
        (Words("american power conversion|cyberpower systems"), TopologyKind.Ups),
    ];

    /// <summary>
    /// Both IPP types are listed because a prefix test for "_ipp._tcp" does not match "_ipps._tcp".
    /// </summary>
    private static readonly string[] PrintServices =
        ["_ipp._tcp", "_ipps._tcp", "_printer._tcp", "_pdl-datastream._tcp"];
    private static readonly string[] ComputerServices =
        ["_smb._tcp", "_ssh._tcp", "_sftp-ssh._tcp", "_workstation._tcp", "_device-info._tcp",
         "_rfb._tcp", "_companion-link._tcp", "_afpovertcp._tcp"];
    private static readonly string[] IoTServices = ["_hap._tcp", "_shelly._tcp", "_esphomelib._tcp"];

    // Words, not substrings: "print" is in "Blueprint".
    private static Regex Words(string alternatives) =>
        new($@"\b({alternatives})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The boundaries also work at the end: "Printing" matches, but "Printers" does not, because
    /// the "s" leaves no word boundary after "printer".
    /// </summary>
    private static readonly Regex PrinterSystem =
        Words("print(er|ing)|laserjet|officejet|pagewide|designjet|imagerunner|bizhub|workcentre|versalink|altalink|ecosys|taskalfa");
    private static readonly Regex StorageSystem = Words("diskstation|rackstation|truenas|freenas|readynas");
    // Apple's mobile devices announce the mobile device service or name their model
    // ("iPhone15,3", "iPad13,1") in their records.
    private static readonly Regex MobileAnnouncement =
        new(@"·\s*_apple-mobdev2\._tcp|\bmodel=(iPhone|iPad|iPod)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>IEEE OUI prefixes the hypervisors stamp on their guests' adapters,
    /// as the first six hex digits of a MAC in upper case.</summary>
    private static readonly string[] VirtualMachinePrefixes =
        ["00155D" /* Hyper-V */, "005056", "000C29", "000569" /* VMware */,
         "001C14" /* VirtualBox */, "080027" /* VirtualBox */,
         "00163E" /* Xen */, "525400" /* QEMU/KVM */,
         "001C42" /* Parallels */, "506B8D" /* Nutanix AHV */];

    /// <summary>A rack PDU's system description: the word itself, or model codes
    /// such as "rPDU" and "ePDU" that carry it inside a longer token.</summary>
    private static readonly Regex PduSystem = new(@"\bpdu\b|rpdu|epdu",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A UPS's system description: the word itself, the common product
    /// lines, or an APC model token.</summary>
    private static readonly Regex UpsSystem = Words("ups|smart-ups|back-ups|symmetra|apc_hw\\d+_sumx\\w*");
}
