using System;
using System.Collections.Generic;

namespace RENDAREN.Network;

/// <summary>
/// One neighbour a «switch» learned over LLDP / CDP — a device plugged into one of its
/// ports.
/// </summary>
/// <remarks>
/// <para>
/// Scanning answers «what is on this network», which is a guess: ICMP says something is
/// there, TCP says it runs something, SNMP says it is a switch. It cannot say which port a
/// host is behind, because no host knows that — the switch does. The link layer protocols
/// the switch already speaks say it plainly: <b>this port has this device on it</b>, and
/// what the device is called.
/// </para>
/// <para>
/// One record is one <i>adjacency</i> — a port and whatever is visible from it — not a
/// device, so a chassis with several neighbours appears several times; reading them as a
/// device list would count one switch once per port.
/// </para>
/// </remarks>
/// <param name="Protocol">The protocol that announced it: LLDP (IEEE 802.1AB) or CDP
/// (Cisco's own). Both can be on the same segment, so it travels with the record.</param>
/// <param name="SourceMac">The MAC address the frame was sent from.</param>
/// <param name="ChassisId">Who the other end says it is; the neighbour's own strongest id.</param>
/// <param name="PortId">Its port — which is the whole point of reading this from a switch.</param>
/// <param name="PortDescription">The neighbour's port description, when it has one.</param>
/// <param name="SystemName">The neighbour's configured hostname. Preferred as a display name.</param>
/// <param name="SystemDescription">Its operating system / IOS string, when it sends one.</param>
/// <param name="Capabilities">What it says it is (bridge, router, phone, …), as announced.</param>
/// <param name="EnabledCapabilities">What it currently acts as.</param>
/// <param name="ManagementAddresses">
/// Addresses it can be reached and managed at, IPv4 and IPv6.
/// </param>
/// <param name="TimeToLive">How long the neighbour asked to be remembered, in seconds.</param>
/// <param name="PortVlan">The VLAN the port runs as — IEEE 802.1 PVID.</param>
/// <param name="Vlans">VLANs configured on the port, named.</param>
/// <param name="AutoNegotiation">
/// Whether the port negotiated its speed and duplex. <see langword="null"/> when the
/// neighbour says nothing — distinct from <i>says no</i>.
/// </param>
/// <param name="MauType">
/// The port's physical layer as an IEEE 802.3 <i>MAU type</i>, which is what encodes both
/// speed and duplex in one number.
/// </param>
/// <param name="MaxFrameSize">
/// Largest frame the port accepts, bytes — 1,518 for ordinary Ethernet, more for anything
/// jumbo-capable.
/// </param>
/// <param name="Power">Power over Ethernet the port is drawing, when it is one.</param>
/// <param name="VoiceVlan">The auxiliary (voice) VLAN — how a switch tells a phone on the
/// port from a computer behind one.</param>
/// <param name="Platform">CDP's platform string, e.g. <c>cisco WS-C2960-24TT-L</c>.</param>
/// <param name="Model">The neighbour's model/SKU, from CDP or LLDP-MED.</param>
/// <param name="InterfaceHint">
/// Where this record came from, for display: <c>192.0.2.1/GigabitEthernet1/0/3</c> for a
/// CDP neighbour. Empty when it is not known.
/// </param>
/// <param name="ReceivedAt">When it was learned, so a neighbour from last year can be told
/// from one heard a moment ago.</param>
public sealed record LinkNeighbor(
	LinkProtocol Protocol,
	string SourceMac,
	string ChassisId,
	string PortId,
	string? PortDescription = null,
	string? SystemName = null,
	string? SystemDescription = null,
	LinkCapabilities Capabilities = LinkCapabilities.None,
	LinkCapabilities EnabledCapabilities = LinkCapabilities.None,
	IReadOnlyList<string>? ManagementAddresses = null,
	int TimeToLive = 0,
	int? PortVlan = null,
	IReadOnlyList<LinkVlan>? Vlans = null,
	bool? AutoNegotiation = null,
	int? MauType = null,
	int? MaxFrameSize = null,
	LinkPower? Power = null,
	int? VoiceVlan = null,
	string? Platform = null,
	string? Model = null,
	string? InterfaceHint = null,
	DateTimeOffset ReceivedAt = default)
{
	/// <summary>The addresses it announced; never <see langword="null"/>.</summary>
	public IReadOnlyList<string> Addresses => ManagementAddresses ?? [];

	/// <summary>The VLANs configured on the port; never <see langword="null"/>.</summary>
	public IReadOnlyList<LinkVlan> VlanNames => Vlans ?? [];

	/// <summary>
	/// A stable identity - protocol, chassis and port — so one adjacency re-heard on a
	/// later visit is recognised as itself rather than added a second time.
	/// </summary>
	public string Id => $"{Protocol}/{ChassisId}/{PortId}";

	/// <summary>
	/// What to show for this neighbour: <see cref="SystemName"/> when the device named
	/// itself, otherwise the chassis id. Devices without a name are common (cheap APs,
	/// phones) and "unnamed" helps nobody.
	/// </summary>
	public string DisplayName => SystemName is { Length: > 0 } name ? name : ChassisId;

	/// <summary>
	/// Negotiated speed, Mbps, from the MAU type. <see langword="null"/> when the port did
	/// not report one.
	/// </summary>
	public long? SpeedMbps =>
		MauType is { } t ? LinkLayerDiscovery.MauSpeed(t) : null;

	/// <summary>
	/// Whether the port runs full duplex, when that was given directly.
	/// </summary>
	public bool? FullDuplex { get; init; }

	/// <summary>
	/// Whether the port runs full duplex: <see cref="FullDuplex"/> when it is set, otherwise
	/// read from the MAU type. <see langword="null"/> when neither answers.
	/// </summary>
	public bool? ReportedFullDuplex =>
		FullDuplex ?? (MauType is { } t ? LinkLayerDiscovery.MauFullDuplex(t) : null);

	/// <summary>
	/// Whether the device says it is a <b>switch</b> — LLDP's Bridge or CDP's Switch capability.
	/// </summary>
	/// <remarks>
	/// Reads <see cref="EnabledCapabilities"/> <i>or</i> <see cref="Capabilities"/>, not the
	/// enabled set alone, so a device that announces the Bridge capability without listing it
	/// as enabled still counts as a switch.
	/// </remarks>
	public bool IsSwitch =>
		(EnabledCapabilities | Capabilities).HasFlag(LinkCapabilities.Bridge);

	/// <summary>
	/// Whether the device says it is a <b>router</b> — LLDP's Router or CDP's Router flag.
	/// </summary>
	/// <remarks>
	/// Read off <see cref="EnabledCapabilities"/> alone, unlike <see cref="IsSwitch"/>: a device
	/// announcing the Router bit without having enabled it is not counted.
	/// </remarks>
	public bool IsRouter =>
		EnabledCapabilities.HasFlag(LinkCapabilities.Router);

	/// <summary>
	/// Whether the device says it is a <b>wireless access point</b> — CDP's own Wireless Access
	/// Point flag, or LLDP's WLAN Access Point capability.
	/// </summary>
	public bool IsAccessPoint =>
		(EnabledCapabilities | Capabilities).HasFlag(LinkCapabilities.WlanAccessPoint);

	/// <summary>
	/// Whether the device says it is a <b>phone or other telephone</b> — LLDP's Telephone
	/// capability or CDP's VoIP Phone flag.
	/// </summary>
	public bool IsPhone =>
		(EnabledCapabilities | Capabilities).HasFlag(LinkCapabilities.Telephone);
}
