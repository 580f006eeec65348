/*
 * Takes snapshots of the host's network adapters as immutable records. The public Capture reads
 * the system's interfaces and passes them to the internal overload. That overload drops loopback,
 * reads IPv4 and IPv6 properties where supported, and builds one record per remaining interface
 * with its addresses, gateways, DNS servers, speed, MAC and MTU. Exceptions from the per-family
 * property calls are swallowed, so a missing family leaves its index at 0 instead of aborting the
 * whole capture. PrefixLength supplies prefix lengths on runtimes that throw for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
namespace RENDAREN.Network;
/// <summary>A network adapter snapshot.</summary>
public sealed record NetworkAdapterInfo(
    string Id,
    string Name,
    int Ipv4Index,
    int Ipv6Index,
    bool Connected,
    bool Dhcp,
    IReadOnlyList<AdapterAddress> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers,
    string Description = "",
    NetworkInterfaceType Type = NetworkInterfaceType.Unknown,
    long SpeedBps = 0,
    string? Mac = null,
    int Mtu = 0)
{
    public bool IsWireless    => Type == NetworkInterfaceType.Wireless80211;
    public bool IsWired         => Type is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet;
    /// <summary>
    /// Integer division truncates, so 1_500_000 bps gives 1 Mbps; zero or negative speeds report 0.
    /// </summary>
    public long SpeedMbps       => SpeedBps <= 0 ? 0 : SpeedBps / 1_000_000;

    /// <summary>Snapshots every usable adapter on the host. Loopback is excluded; disconnected adapters are kept (<see cref="Connected"/>).</summary>
    public static IReadOnlyList<NetworkAdapterInfo> Capture()
        => Capture(NetworkInterface.GetAllNetworkInterfaces());

    /// <summary>Testable seam over the snapshot logic.</summary>
    internal static IReadOnlyList<NetworkAdapterInfo> Capture(IEnumerable<NetworkInterface> interfaces)
        => interfaces.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n =>
        {
            IPInterfaceProperties p = n.GetIPProperties();
            IPv4InterfaceProperties? v4 = null;
            IPv6InterfaceProperties? v6 = null;
            // If this throws, v4 stays null, so Ipv4Index becomes 0 and Dhcp false.
            try { if (n.Supports(NetworkInterfaceComponent.IPv4)) v4 = p.GetIPv4Properties(); }
            catch (NetworkInformationException) { }
            try { if (n.Supports(NetworkInterfaceComponent.IPv6)) v6 = p.GetIPv6Properties(); }
            catch (Exception e) when (e is NetworkInformationException or NotImplementedException) { } // Mono has no IPv6 properties
            // Only a 6-byte hardware address becomes a MAC string; any other length, including
            // empty, yields null.
            byte[] hw = n.GetPhysicalAddress().GetAddressBytes();
            int mtu = 0;
            // The IPv4 MTU wins; the IPv6 MTU is read only when v4 is null.
            try { mtu = v4?.Mtu ?? v6?.Mtu ?? 0; } catch (NetworkInformationException) { }
            // Also gates speed: adapters that are not Up get SpeedBps 0, and negative speeds clamp
            // to 0.
            bool up = n.OperationalStatus == OperationalStatus.Up;
            return new NetworkAdapterInfo(
                n.Id, n.Name, v4?.Index ?? 0, v6?.Index ?? 0,
                Connected: up,
                Dhcp: OperatingSystem.IsWindows() && (v4?.IsDhcpEnabled ?? false),
                Addresses: [.. p.UnicastAddresses.Select(a => new AdapterAddress(a.Address.ToString(), PrefixLength(a)))],
                Gateways: [.. p.GatewayAddresses.Select(a => a.Address.ToString()).Where(a => a != "0.0.0.0" && a != "::")],
                DnsServers: [.. p.DnsAddresses.Select(a => a.ToString())],
                Description: n.Description,
                Type: n.NetworkInterfaceType,
                SpeedBps: up ? Math.Max(0, n.Speed) : 0,
                Mac: hw.Length == 6 ? LinkLayerDiscovery.Mac(hw) : null,
                Mtu: mtu);
        }).ToArray();

    /// <summary>Mono has no PrefixLength: IPv4 takes it from the mask; an IPv6 prefix stays unknown (0).</summary>
    private static int PrefixLength(UnicastIPAddressInformation address)
    {
        try { return address.PrefixLength; }
        catch (NotImplementedException)
        {
            return address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? address.IPv4Mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1')) : 0;
        }
    }
}
