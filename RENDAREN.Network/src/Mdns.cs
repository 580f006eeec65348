/*
 * Discovers mDNS/DNS-SD services on the local links of the given adapters. SearchAsync picks one
 * non-loopback address per connected, non-tunnel adapter and address family, and runs a Browse
 * round for each at the same time. Each round sends PTR questions to the mDNS multicast group,
 * then keeps receiving until the listen time ends. Replies go into an MdnsRecords cache, and any
 * follow-up questions the cache yields are asked on the same socket. The found services are
 * limited to the adapter's link, and Merge combines duplicates across rounds into one entry with
 * all of its addresses.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;


namespace RENDAREN.Network;

/// <summary>One mDNS service instance found on an adapter.</summary>
public sealed record MdnsService(string AdapterId, string Instance, string Type, string Host, int Port, IReadOnlyList<string> Addresses, IReadOnlyList<string> Text);

/// <summary>
/// Service discovery per RFC 6762 and RFC 6763: the service enumeration lists the instances, each SRV, TXT and
/// address record is read in the same listening frame.
/// </summary>
public static class MdnsDiscovery
{
    /// <summary>DNS-SD service type enumeration.</summary>
    internal const string Enumeration = "_services._dns-sd._udp.local.";

    /// <summary>Service types which are looked for right away, besides the announced enumeration.</summary>
    internal static readonly string[] Common = ["_http._tcp.local.", "_https._tcp.local.", "_ipp._tcp.local.", "_ipps._tcp.local.", "_airplay._tcp.local.", "_raop._tcp.local.", "_googlecast._tcp.local.", "_smb._tcp.local."];

    public static async Task<IReadOnlyList<MdnsService>> SearchAsync(IReadOnlyList<NetworkAdapterInfo> adapters, TimeSpan listen, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Grouping by adapter id and address family gives at most one IPv4 and one IPv6 round per
        // adapter, each bound to the first parsed address of its group.
        var frames = adapters.Where(p => p.Connected && p.Type != NetworkInterfaceType.Tunnel)
                             .SelectMany(a => a.Addresses.Select(v => (Adapter: a, Address: IPAddress.TryParse(v.Address, out var ip) ? ip : null)))
                             .Where(v => v.Address is not null && !IPAddress.IsLoopback(v.Address))
                             .GroupBy(v => (v.Adapter.Id, v.Address!.AddressFamily))
                             .Select(g => Browse(g.First().Adapter, g.First().Address!, listen, token));
        // The rounds run concurrently; a caller cancellation thrown by any of them fails the whole
        // await.
        var found = await Task.WhenAll(frames);
        return Merge(found.SelectMany(r => r));
    }

    /// <summary>One service instance in all of its announced A, AAAA, SRV and TXT items.</summary>
    internal static IReadOnlyList<MdnsService> Merge(IEnumerable<MdnsService> services) =>
        services.GroupBy(s => (s.AdapterId, Kind: s.Type.ToUpperInvariant(), Name: s.Instance.ToUpperInvariant(), Target: s.Host.ToUpperInvariant(), s.Port))
                .Select(g => g.First() with { Addresses = g.SelectMany(s => s.Addresses).Distinct().ToArray() }).ToArray();

    /// <summary>One request round on one adapter.</summary>
    private static async Task<IReadOnlyList<MdnsService>> Browse(NetworkAdapterInfo adapter, IPAddress address, TimeSpan listen, CancellationToken token)
    {
        // The linked source fires either when the listen time ends or when the caller cancels. The
        // catch filter below uses the caller's token to tell these apart, so only the normal end
        // of listening is swallowed.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(listen);
        var cache = new MdnsRecords();
        try
        {
            using var udp = new UdpClient(address.AddressFamily);
            udp.Client.Bind(new IPEndPoint(address, 0));
            IPAddress endpoint;
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                // IPv4 picks the outgoing interface by its address bytes, and mDNS requires a TTL
                // of 255.
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, address.GetAddressBytes());
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
                endpoint = IPAddress.Parse("224.0.0.251");
            }
            else
            {
                // IPv6 picks the interface by index instead, and ff02::fb gets that index as its
                // scope so link-local multicast leaves on this adapter.
                udp.Client.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastInterface, adapter.Ipv6Index);
                udp.Client.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastTimeToLive, 255);
                endpoint = new IPAddress(IPAddress.Parse("ff02::fb").GetAddressBytes(), adapter.Ipv6Index);
            }
            var destination = new IPEndPoint(endpoint, 5353);
            // Gives a transaction id from 1 to 65535; it is passed to the cache along with each
            // received packet.
            ushort id = (ushort)Random.Shared.Next(1, 65536);

            // Questions are deduplicated case-insensitively by name and type and capped at 256, so
            // announcements cannot drive an endless stream of queries.
            var asked = new HashSet<(string Name, ushort Type)>();
            async Task Ask(string name, ushort type)
            {
                if (asked.Count < 256 && asked.Add((name.ToUpperInvariant(), type)))
                {
                    await udp.SendAsync(Query(name, type, id), destination, timeout.Token);
                }
            }

            // Type 12 is PTR: the enumeration lists service types, and the common types list their
            // instances.
            await Ask(Enumeration, 12);
            foreach (var type in Common)
            {
                await Ask(type, 12);
            }

            // Capped at 1024 packets. When the listen time expires, ReceiveAsync throws a
            // cancellation that the filtered catch ends quietly.
            for (int packets = 0; packets < 1024 && !timeout.IsCancellationRequested; packets++)
            {
                var result = await udp.ReceiveAsync(timeout.Token);
                // Skips packets not sent from port 5353, senders outside this adapter's link, and
                // packets the cache rejects.
                if (result.RemoteEndPoint.Port != 5353 || !OnLink(result.RemoteEndPoint.Address, adapter) || !cache.Add(result.Buffer, id, DateTimeOffset.UtcNow))
                {
                    continue;
                }
                foreach (var (name, type) in cache.Questions(DateTimeOffset.UtcNow))
                {
                    await Ask(name, type);
                }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
        }
        catch (SocketException)
        {
            // A socket error ends the round with whatever was collected, unless the caller has
            // cancelled.
            token.ThrowIfCancellationRequested();
        }
        token.ThrowIfCancellationRequested();
        // Link-local addresses get the adapter's scope, and only addresses on this link are kept.
        return cache.Services(adapter.Id, DateTimeOffset.UtcNow).Select(s => OnAdapter(s, adapter)).ToArray();
    }

    /// <summary>Link-local addresses get the adapter's scope; only addresses on the adapter's link are kept.</summary>
    internal static MdnsService OnAdapter(MdnsService service, NetworkAdapterInfo adapter) => service with { Addresses = service.Addresses.Select(IPAddress.Parse)
        .Select(ip => ip.IsIPv6LinkLocal ? new IPAddress(ip.GetAddressBytes(), adapter.Ipv6Index) : ip).Where(ip => OnLink(ip, adapter)).Select(ip => ip.ToString()).ToArray() };

    /// <summary>A target answers on this adapter when it is directly on its subnet or is this adapter itself.</summary>
    private static bool OnLink(IPAddress ip, NetworkAdapterInfo adapter) => NetworkDiscovery.IsDirectlyConnected(ip, adapter)
        || adapter.Addresses.Any(a => IPAddress.TryParse(a.Address, out var address) && address.Equals(ip));

    /// <summary>One DNS question for a name and record type.</summary>
    internal static byte[] Query(string name, ushort type, ushort id)
    {
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer);
        // Writes 16-bit values big-endian, in network byte order.
        void U16(ushort n) { writer.Write((byte)(n >> 8)); writer.Write((byte)n); }
        // Header: id, flags 0 for a standard query, one question, and no answer, authority or
        // additional records.
        U16(id); U16(0); U16(1); U16(0); U16(0); U16(0);
        // The trailing dot is dropped so it yields no empty label. Labels are percent-unescaped,
        // so "My%2EBox" becomes the single label "My.Box". An empty label, as in "a..b", or one
        // longer than 63 bytes throws.
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(label));
            if (bytes.Length is > 63 or 0)
            {
                throw new InvalidDataException("Invalid DNS label.");
            }
            writer.Write((byte)bytes.Length);
            writer.Write(bytes);
        }
        // A zero byte ends the name, followed by QTYPE and class 1 (IN).
        writer.Write((byte)0);
        U16(type); U16(1);
        return buffer.ToArray();
    }
}
