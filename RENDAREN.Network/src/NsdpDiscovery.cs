/*
 * Builds Netgear Switch Discovery Protocol read requests, parses the replies into switch records,
 * and runs a broadcast search on each LAN. SearchAsync picks adapter networks that have a MAC. On
 * each network it binds two client ports and broadcasts a Request built from that adapter's MAC.
 * It passes replies from local senders through Parse into one map keyed by device MAC. A static
 * semaphore runs whole searches one at a time, because every search binds the same fixed ports.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RENDAREN.Network;

/// <summary>Unmanaged Netgear switches answer Netgear Switch Discovery Protocol requests broadcast from UDP ports 63321–63324.</summary>
public static class NsdpDiscovery
{
    /// <summary>
    /// These are TLV type codes, and the order of Requested sets the order of the empty TLVs in
    /// each request.
    /// </summary>
    private const ushort Model = 0x0001;
    private const ushort Name = 0x0003;
    private const ushort MacTlv = 0x0004;
    private const ushort Location = 0x0005;
    private const ushort Ip = 0x0006;
    private const ushort Netmask = 0x0007;
    private const ushort Router = 0x0008;
    private const ushort Dhcp = 0x000B;
    private const ushort Firmware = 0x000D;
    private const ushort PortStatus = 0x0C00;
    private const ushort End = 0xFFFF;
    private static readonly ushort[] Requested =
    [
        Model, Name, MacTlv, Location, Ip, Netmask, Router, Dhcp, Firmware, PortStatus
    ];

    /// <summary>Builds a read request that asks for every requested TLV, closed by the end marker.</summary>
    public static byte[] Request(byte[] hostMac, ushort sequence)
    {
        // The frame is a 32-byte header, then 4 bytes per requested TLV (type plus a zero length),
        // then 4 bytes for the end marker. With 10 types that is 32 + 40 + 4 = 76 bytes.
        var frame = new byte[32 + Requested.Length * 4 + 4];
        frame[0] = 1;           // read request
        frame[1] = 1;           // NSDP version 1
        // The host MAC goes at offset 8, and hostMac must hold at least 6 bytes or AsSpan throws.
        hostMac.AsSpan(0, 6).CopyTo(frame.AsSpan(8));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(22), sequence);
        Encoding.ASCII.GetBytes("NSDP").CopyTo(frame, 24);
        var at = 32;
        foreach (var tlv in Requested)
        {
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(at), tlv);
            at += 4;   // TLV with length 0 is an empty request
        }
        // With 10 types the end marker lands at offset 72, and its length bytes stay zero.
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(at), End);
        return frame;
    }

    /// <summary>Reads a reply datagram; null when it is not NSDP or carries no model.</summary>
    public static DiscoveredDevice? Parse(string address, ReadOnlySpan<byte> packet)
    {
        // A reply must hold at least a 32-byte header plus one 4-byte TLV header, be at most 8192
        // bytes, have byte 0 = 1 and byte 1 = 2, and carry the signature at offset 24.
        if (packet.Length < 36 || packet.Length > 8192 || packet[0] != 1 || packet[1] != 2
            || !packet.Slice(24, 4).SequenceEqual("NSDP"u8))
            return null;

        string? name = null, model = null, location = null;
        string? ip = null, mask = null, gateway = null, firmware = null;
        bool? dhcp = null;
        // The MAC defaults to header bytes 14–19, and a MAC TLV of exactly 6 bytes replaces it.
        var mac = LinkLayerDiscovery.Mac(packet.Slice(14, 6));
        // A sorted map lists the ports in ascending order in the fact text, and a repeated port
        // keeps its last status.
        var ports = new SortedDictionary<int, int>();
        var at = 32;
        // Parsing stops at the end marker or when fewer than 4 bytes remain. For example, a TLV at
        // 32 of type 1 and length 5 yields bytes 36–40 and moves on to 41.
        while (at + 4 <= packet.Length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[at..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(at + 2));
            if (type == End)
                break;
            at += 4;
            // Running past the end rejects the whole reply, while a truncated TLV header only ends
            // the loop.
            if (at + length > packet.Length)
                return null;   // TLV length runs past the datagram
            var value = packet.Slice(at, length);
            at += length;
            switch (type)
            {
                case Model: model = DiscoveryProtocols.Text(value); break;
                case Name: name = DiscoveryProtocols.Text(value); break;
                case MacTlv when length == 6: mac = LinkLayerDiscovery.Mac(value); break;
                case Location: location = DiscoveryProtocols.Text(value); break;
                // Guarded cases with any other length fall through and leave the field unset.
                case Ip when length == 4: ip = new IPAddress(value.ToArray()).ToString(); break;
                case Netmask when length == 4: mask = new IPAddress(value.ToArray()).ToString(); break;
                case Router when length == 4: gateway = new IPAddress(value.ToArray()).ToString(); break;
                case Dhcp when length >= 1: dhcp = value[0] != 0; break;
                case Firmware: firmware = DiscoveryProtocols.Text(value); break;
                // Byte 0 is the port number, and port 0 is skipped. Byte 1 is the status code, and
                // byte 2 is ignored.
                case PortStatus when length == 3 && value[0] > 0: ports[value[0]] = value[1]; break;
            }
        }
        // A reply without a model TLV is not reported at all.
        if (model is null)
            return null;

        var facts = new List<TopologyFact>();
        if (location is not null) facts.Add(new TopologyFact(DiscoveryStrings.Snmp_Location, location));
        // A zero gateway is dropped, and the netmask is appended only when one was received.
        if (gateway is { } g and not "0.0.0.0") facts.Add(new TopologyFact(DiscoveryStrings.Fact_Gateway, g + (mask is null ? "" : " · " + mask)));
        if (dhcp is { } on) facts.Add(new TopologyFact(DiscoveryStrings.Fact_Dhcp, on ? DiscoveryStrings.Value_On : DiscoveryStrings.Value_Off));
        if (ports.Count > 0) facts.Add(new TopologyFact(DiscoveryStrings.Fact_Ports, string.Join(", ", ports.Select(p => p.Key + ": " + PortText(p.Value)))));

        return new DiscoveredDevice("Netgear NSDP", ip is not null and not "0.0.0.0" ? ip : address, name, model,
            firmware, null, mac, [address], TopologyKind.Switch, "NETGEAR", facts);
    }

    /// <summary>NSDP link state code: 0 down · 1–5 half/full duplex at 10/100/1000 Mbps.</summary>
    private static string PortText(int status) => status switch
    {
        0 => "—",
        1 => NetworkTopology.SpeedText(10) + " " + DiscoveryStrings.Value_Half,
        2 => NetworkTopology.SpeedText(10),
        3 => NetworkTopology.SpeedText(100) + " " + DiscoveryStrings.Value_Half,
        4 => NetworkTopology.SpeedText(100),
        5 => NetworkTopology.SpeedText(1000),
        _ => "0x" + status.ToString("X2")
    };

    // All NSDP traffic uses ports 63321–63324, so only one search may listen at a time.
    private static readonly SemaphoreSlim Listener = new(1, 1);

    /// <summary>Broadcasts a read request on each LAN and collects replies for the listen period; a query that fails on one LAN never hides another.</summary>
    public static async Task<IReadOnlyList<DiscoveredDevice>> SearchAsync(
        IReadOnlyList<NetworkAdapterInfo> adapters, TimeSpan listen, CancellationToken token)
    {
        // Networks are deduplicated by local address and capped at 16, so up to 32 listeners run
        // at once.
        var networks = DiscoveryProtocols.Networks(adapters).Where(n => n.Adapter.Mac is not null)
            .GroupBy(n => n.Address).Select(g => g.First()).Take(16).ToArray();
        // Returns before waiting on the semaphore, so an empty search never blocks another.
        if (networks.Length == 0) return [];
        // Queue whole searches rather than sending two sets of broadcast requests into the same LAN.
        await Listener.WaitAsync(token);
        try
        {
            var found = new ConcurrentDictionary<string, DiscoveredDevice>(StringComparer.OrdinalIgnoreCase);
            // Every LAN binds both client ports and sends to the matching switch port on its own address.
            await Task.WhenAll(networks.SelectMany(n => new[] { (63321, 63322), (63323, 63324) }.Select(async ports =>
            {
                // Each listener stops after the listen period, or earlier if the caller cancels.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(listen);
                try
                {
                    // Binds the client port on this LAN's address and broadcasts to the paired
                    // switch port (63321 to 63322, 63323 to 63324).
                    using var udp = DiscoveryProtocols.Shared(new IPEndPoint(n.Address, ports.Item1));
                    var mac = Convert.FromHexString(DiscoveredDevices.Mac(n.Adapter.Mac));
                    // Random.Next excludes its upper bound, so the sequence falls between 1 and
                    // 65534.
                    await udp.SendAsync(Request(mac, (ushort)Random.Shared.Next(1, 65535)),
                        new IPEndPoint(IPAddress.Broadcast, ports.Item2), deadline.Token);
                    // The loop ends when the deadline cancels the receive, or once 256 devices are
                    // shared across all listeners.
                    while (found.Count < 256)
                    {
                        var reply = await udp.ReceiveAsync(deadline.Token);
                        if (!SnmpInventory.IsLocal(reply.RemoteEndPoint.Address))
                            continue;
                        var device = Parse(reply.RemoteEndPoint.Address.ToString(), reply.Buffer);
                        // Entries are keyed case-insensitively by MAC, so a later reply for the
                        // same switch replaces an earlier one.
                        if (device is not null) found[device.Mac] = device;
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                catch (SocketException) { }
            })));
            // Deadline cancellations and socket errors end only their own listener. Caller
            // cancellation surfaces here after every task is done, and finally then frees the
            // semaphore.
            token.ThrowIfCancellationRequested();
            return found.Values.ToArray();
        }
        finally { Listener.Release(); }
    }
}
