using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Network;

/// <summary>What this box uplinks to, as announced by the device itself. CDP fills
/// <see cref="SpeedMbps"/>, LLDP fills <see cref="Detail"/>; both carry the <see cref="Port"/>
/// (the device's <em>local</em> port). Fields a source cannot know stay null.
/// <para/>
/// Equality is value-based over every field, <see cref="Neighbor"/> included.
/// </summary>
public sealed record DiscoveredUplink(
    string To,
    string? Port = null,
    long SpeedMbps = 0,
    bool Wireless = false,
    int? SignalDbm = null,
    string? Ssid = null,
    string? Detail = null,
    bool Confirmed = true,
    string? RemotePort = null,
    int? Channel = null,
    bool Neighbor = false,
    bool PortActive = false);

/// <summary>A device as seen by one discovery source.</summary>
public sealed record DiscoveredDevice(
    string Source,
    string Address,
    string Name,
    string? Model = null,
    string? Firmware = null,
    string? Serial = null,
    string? Mac = null,
    IReadOnlyList<string>? Addresses = null,
    TopologyKind? Kind = null,
    string? Manufacturer = null,
    IReadOnlyList<TopologyFact>? Facts = null,
    DiscoveredUplink? Uplink = null)
{
    /// <summary>Every address this device was seen at.</summary>
    internal IEnumerable<string> Ips() => (Addresses ?? Array.Empty<string>())
        .Prepend(Address)
        .OfType<string>()
        .Select(DiscoveredDevices.Ip)
        .OfType<string>()
        .Distinct();
}
