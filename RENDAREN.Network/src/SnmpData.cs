using System.Text.RegularExpressions;

namespace RENDAREN.Network;

/// <summary>One interface as read over SNMP: speed, oper state, MAC, interface-level error counters,
/// the port description (ifAlias) and the interface kind (ifType).</summary>
/// <param name="Type">The standard IANAifType value - used to classify SFP / virtual / loopback.</param>
/// <param name="OutErrors">Outbound error counter (ifOutErrors).</param>
public sealed record SnmpInterface(
    int Index, string Name, string Alias, long SpeedMbps, bool Up, string Mac, long InErrors, int Type = 0,
    long OutErrors = 0, string? Description = null)
{
    /// <summary>Total error counter (InErrors + OutErrors).</summary>
    public long Errors
    {
        get
        {
            return InErrors + OutErrors;
        }
    }

    /// <summary>True for fibre / SFP optics - IANAifType 56 (fibreChannel), or a fibre/SFP token in the
    /// interface name or description.</summary>
    public bool IsSfp => (Type == 56) || ((Name, Description) is var (n, d)
        && ((!string.IsNullOrEmpty(n) && Regex.IsMatch(n, PortKindPattern, RegexOptions.IgnoreCase))
            || (!string.IsNullOrEmpty(d) && Regex.IsMatch(d, PortKindPattern, RegexOptions.IgnoreCase))));

    /// <summary>A physical port: not virtual, and either an Ethernet ifType (ethernetCsmacd, fastEther,
    /// fastEtherFX, gigabitEthernet) or an untyped interface whose name is not a virtual or housekeeping
    /// device (br*/lo/vlan*/cpu/bond/Po/tun/wlan...).</summary>
    public bool IsPhysical => !IsVirtual
        && (Type is 6 or 62 or 69 or 117 // ethernetCsmacd / fastEther / fastEtherFX / gigabitEthernet
            || (Type == 0 && Name.Length > 0
                && !Regex.IsMatch(Name, NonPhysicalPattern, RegexOptions.IgnoreCase)));

    /// <summary>True for the virtual ifType set, or for an interface whose name marks it as virtual
    /// (loopback, bridges, VLANs, radios, tunnels, container bridges, sub-interfaces).</summary>
    public bool IsVirtual => (Type) switch
    {
        24 or 53 or 71 or 131 or 135 or 136 or 150 or 161 or 166 or 209 => true, // softwareLoopback / propVirtual / ieee80211 / tunnel / l2vlan / l3ipvlan / mplsTunnel / ieee8023adLag / mpls / bridge
        _ => Regex.IsMatch(Name, VirtualNamePattern, RegexOptions.IgnoreCase)
    };

    /// <summary>Loopback by type or by name.</summary>
    public bool IsLoopback => Type == 24 || Regex.IsMatch(Name, LoopbackNamePattern, RegexOptions.IgnoreCase);

    /// <summary>Fibre/SFP-optic tokens and the ten-gigabit-and-up port name prefixes.</summary>
    private const string PortKindPattern =
        @"q?sfp|xfp|fib(er|re)|optic|^(te|tengig|tengigabit|twentyfivegig|fortygig|hundredgig)|^(xe|et)-|^xg|\bxg\d";

    /// <summary>Housekeeping/virtual names a physical-port filter must reject (br*/lo/vlan*/cpu/bond/
    /// Po/tun/wlan, radios and sub-interfaces).</summary>
    private const string NonPhysicalPattern =
        @"^(lo\d*$|loopback|vlan|br\d|br-|bridge|cpu|null|tun|bond|po\d|port-channel|switch|mgmt|stack|ifb|veth|docker|wlan|ath\d|rai?\d|eth\d+\.\d+)";

    /// <summary>Virtual interface name prefixes (loopback, bridges, wlan and wifi radios, tunnels,
    /// container bridges) and sub-interface suffixes.</summary>
    private const string VirtualNamePattern =
        @"^(lo\d*$|loopback|br\d|br-|br_|bridge|vlan|bond|team|ath\d|wifi\d|wlan|wips|wfd|rai?\d|apcli|wds|mon[\d.]|vwire|gre|erspan|ip6tnl|ip6gre|sit\d|tun|tap\d|teql|imq|ifb|dummy|veth|docker|virbr|vnet|ppp|wg\d|zt|tailscale|bat\d|ovs|switch\d|usb\d)|\.\d+$";

    /// <summary>Loopback names only - lo*, loopback*.</summary>
    private const string LoopbackNamePattern = @"^(lo\d*|loopback.*)$";
}

/// <summary>One LLDP neighbor (IEEE 802.1AB, LLDP-MIB): which local port it is on plus the partner's
/// identity, advertised capabilities and management addresses.</summary>
/// <param name="LocalPort">lldpLocPortNum - the local port number the neighbor is attached to.</param>
/// <param name="IfIndex">The matching standard IF-MIB ifIndex, when known.</param>
/// <param name="LocalPortName">The local port's name.</param>
/// <param name="Capabilities">The neighbor's advertised ability bits (lldpRemSysCapEnabled).</param>
/// <param name="Addresses">Management addresses (lldpRemManAddrTable).</param>
public sealed record SnmpLldpNeighbor(
    int LocalPort, int? IfIndex, string LocalPortName, string ChassisId, string PortId,
    string PortDescription, string SystemName, LinkCapabilities Capabilities, IReadOnlyList<string> Addresses);

/// <summary>One MAC-table entry: which bridge-port a device MAC was last seen on, with its VLAN when known.</summary>
public sealed record SnmpFdbEntry(string Mac, int IfIndex, int? Vlan);

/// <summary>One IPv4 ARP-cache entry (RFC 1213 ipNetToMediaTable): the IP-to-MAC binding plus the
/// interface it was learned on.</summary>
public sealed record SnmpArpEntry(string Ip, string Mac, int IfIndex);
