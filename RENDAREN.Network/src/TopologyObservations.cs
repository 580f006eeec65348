using System.Security.Cryptography;
using System.Text;

namespace RENDAREN.Network;

/// <summary>One thing somebody said about the network. By the time one is written down
/// it is past tense: the switch answered, the ARP table said so, somebody announced on
/// this segment. Nothing observed here changes anything until the apply step.</summary>
public sealed record TopologyObservation(
    string Id,

    // device | interface | link | fdb | neighbor | service
    string Kind,

    // l1 | l2 | l3 | app
    string Layer,

    // lldp | cdp | snmp | snmp-lldp | snmp-fdb | snmp-arp | upnp
    string Source,

    // confirmed | reported | suspected
    string Confidence,

    DateTimeOffset ObservedAt,

    // A reading ages. An observation on disk is yesterday's news until it is looked at.
    int TtlSeconds,

    ObservationScope Scope,
    ObservedEndpoint Subject,
    ObservedEndpoint Peer,

    // Where the reading came from and what someone might recognise it by: the flags on
    // the port, the string on the box, the OUI in the table.
    string Evidence,

    // What was written on the port rather than the measured rate: working speed, duplex.
    ObservedLink? Link = null);

/// <summary>What readings are used for.</summary>
public static class TopologyObservations
{
    /// <summary>What a reading of the network is worth for. An hour is short enough that
    /// an unplugged cable shows, long enough that a box which went quiet for a minute
    /// does not vanish from the map.</summary>
    public const int FreshSeconds = 3600;

    /// <summary>Bridging-table entries taken in one pass over the devices. A switch's
    /// table runs to thousands and every row is a connection drawn; the busy devices do
    /// not need a thousand connections to be understood, they need someone to group them.</summary>
    public const int MaxFdbEntries = 4096;

    /// <param name="link">What was written on the port rather than measured on it — the
    /// speed and duplex it is configured for. Empty is taken as unread.</param>
    public static TopologyObservation Make(string kind, string layer, string source,
        string confidence, ObservationScope scope,
        ObservedEndpoint subject, ObservedEndpoint? peer,
        string evidence, DateTimeOffset at, ObservedLink? link = null)
    {
        var id = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join('|',
                kind, source, Key(subject), Key(peer), scope.Interface, scope.Vlan))))[..16]
            .ToLowerInvariant();
        return new TopologyObservation(id, kind, layer, source, confidence, at, FreshSeconds,
            scope, subject, peer, evidence, link is { IsEmpty: false } l ? l : null);
    }

    public static TopologyObservation Link(LinkNeighbor neighbor, ObservationScope scope,
        ObservedEndpoint self, DateTimeOffset now, ObservedLink? link = null)
    {
        // Scope to the VLAN the neighbor reported for its port (802.1Q PVID), if any.
        var portScope = scope with { Vlan = neighbor.PortVlan };

        var peer = new ObservedEndpoint(false, neighbor.ChassisId, neighbor.PortId,
            neighbor.PortDescription, Mac(neighbor.SourceMac), neighbor.Addresses,
            neighbor.SystemName, Model: neighbor.Model);
        return Make("link", "l2", neighbor.Protocol.ToString().ToLowerInvariant(),
            "confirmed", portScope, self, peer,
            neighbor.SystemDescription ?? neighbor.Platform ?? "Reported by the neighbor",
            neighbor.ReceivedAt == default ? now : neighbor.ReceivedAt,
            link ?? new ObservedLink(neighbor.SpeedMbps, neighbor.ReportedFullDuplex));
    }

    /// <summary>Everything a switch answers for: devices at L3 and L2, the links its
    /// neighbor tables reveal, and the MACs and ARP bindings hanging off its ports.</summary>
    public static IEnumerable<TopologyObservation> Snmp(IEnumerable<SnmpDevice> devices, DateTimeOffset now)
    {
        // Capped: a busy switch's bridging table runs to tens of thousands of entries.
        // Grouping is what keeps these useful, not being more thorough.
        var fdbTaken = 0;
        foreach (var device in devices.Where(d => d.Answered))
        {
            var subject = new ObservedEndpoint(false, device.ChassisId, Name: device.Name,
                Serial: device.Serial, Model: device.Model, Addresses: [device.Address]);

            SnmpInterface? InterfaceAt(int? index) =>
                index is { } i ? device.Interfaces.FirstOrDefault(p => p.Index == i) : null;

            yield return Make("device", "l3", "snmp", "confirmed",
                new ObservationScope(), subject, null,
                device.Description ?? "Answered over SNMP", now);

            foreach (var neighbor in device.Neighbors)
                yield return Make("link", "l2", "snmp-lldp", "confirmed",
                    new ObservationScope(neighbor.LocalPortName), subject with { PortId = neighbor.LocalPortName },
                    new ObservedEndpoint(false, neighbor.ChassisId, neighbor.PortId, neighbor.PortDescription,
                        Addresses: neighbor.Addresses, Name: neighbor.SystemName),
                    "LLDP table of the device", now,
                    Port(InterfaceAt(neighbor.IfIndex)));

            foreach (var fdb in device.Fdb)
            {
                if (fdbTaken++ >= MaxFdbEntries)
                    continue;
                var mac = Mac(fdb.Mac);
                if (mac is null)
                    continue;
                var port = InterfaceAt(fdb.IfIndex);
                yield return Make("fdb", "l2", "snmp-fdb", "suspected",
                    new ObservationScope(port?.Name, Vlan: fdb.Vlan), subject with { PortId = port?.Name },
                    new ObservedEndpoint(false, Mac: mac),
                    "Seen behind this port; other switches may lie between", now, Port(port));
            }

            foreach (var arp in device.Arp)
            {
                var mac = Mac(arp.Mac);
                if (mac is null)
                    continue;
                yield return Make("neighbor", "l2", "snmp-arp", "suspected",
                    new ObservationScope(InterfaceAt(arp.IfIndex)?.Name), subject,
                    new ObservedEndpoint(false, Mac: mac, Addresses: [arp.Ip]),
                    "ARP table of the device", now);
            }
        }
    }

    public static IEnumerable<TopologyObservation> Upnp(IEnumerable<UpnpDevice> devices, DateTimeOffset now) =>
        devices.Select(device => Make("device", "app", "upnp", "suspected", new ObservationScope(),
            new ObservedEndpoint(false, Name: device.Name, Addresses: [device.Address],
                Serial: device.Serial, Model: device.Model, Vendor: device.Manufacturer),
            null, device.DeviceType ?? "UPnP", now));

    private static string Key(ObservedEndpoint? end) =>
        end is null ? ""
        : string.Join('/', end.Self, end.ChassisId, end.PortId, end.Mac, end.Name,
            end.Addresses is null ? null : string.Join(',', end.Addresses));

    public static string? Mac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
            return null;
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        // A table with no address in it registers as zeros rather than going missing.
        return hex.Length == 12 && hex.Any(c => c != '0')
            ? string.Join(':', hex.ToLowerInvariant().Chunk(2).Select(p => new string(p)))
            : null;
    }

    /// <summary>Whether the group bit of the first octet is set: a multicast or broadcast
    /// address rather than one belonging to a single device.</summary>
    public static bool IsGroupAddress(string mac) =>
        (Convert.ToByte(mac[..2], 16) & 0x01) != 0;

    /// <summary>What a measurement of the port amounts to, without the bits that measure
    /// only the far end. Nothing off the port and nothing up yields nothing, rather than
    /// an empty link that would later read as a finding.</summary>
    internal static ObservedLink? Port(SnmpInterface? port) =>
        port is null || !port.Up || port.SpeedMbps <= 0
            ? null
            : new ObservedLink(port.SpeedMbps);
}
