/*
 * Finds MikroTik devices on local networks by sending empty four-byte solicitations to UDP port
 * 5678 and parsing the replies. SearchAsync sends to each distinct adapter target and then to the
 * limited broadcast address. It collects replies from local addresses until the listen time ends,
 * keying devices by MAC so that a device answering twice is kept once. Parse walks the
 * type-length-value entries after the header, keeps the fields it recognises and builds a
 * DiscoveredDevice whose kind comes from Kind and whose uptime fact comes from Uptime.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace RENDAREN.Network;

/// <summary>
/// MikroTik Neighbour Discovery over local UDP/5678. TLV entries are read within a bounded packet.
/// </summary>
public static class MndpDiscovery
{
    public const Int32 Port = 5678;

    public static DiscoveredDevice? Parse(String address, ReadOnlySpan<Byte> packet)
    {
        // Eight bytes is the header plus one entry header, so anything shorter cannot hold an
        // entry; replies over 4096 bytes are rejected outright.
        if (packet.Length < 8 || packet.Length > 4096) return null;
        String? mac = null, identity = null, version = null, platform = null,
            board = null, iface = null;
        TimeSpan? uptime = null;
        var addresses = new List<String>();
        var offset = 4;   // four-byte header
        while (offset < packet.Length)
        {
            // A truncated entry header, or a value running past the end, makes the whole packet
            // invalid instead of partially parsed.
            if (offset + 4 > packet.Length) return null;
            // Type and length are big-endian 16-bit fields; for example bytes 00 05 00 03 mean
            // type 5 with a three-byte value.
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            offset += 4;
            if (offset + length > packet.Length) return null;
            var value = packet.Slice(offset, length);
            offset += length;
            // Fixed-size fields are accepted only at their exact length: six bytes for the MAC,
            // four for the uptime (little-endian seconds, unlike the header), and 16 or 4 bytes
            // for addresses. Other sizes, and unknown types, are skipped without failing the
            // packet.
            switch (type)
            {
                case 1: if (length == 6) mac = LinkLayerDiscovery.Mac(value); break;
                case 5: identity = DiscoveryProtocols.Text(value); break;
                case 7: version = DiscoveryProtocols.Text(value); break;
                case 8: platform = DiscoveryProtocols.Text(value); break;
                case 10: if (length == 4) uptime = TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32LittleEndian(value)); break;
                case 12: board = DiscoveryProtocols.Text(value); break;
                case 15: if (length == 16) addresses.Add(new IPAddress(value.ToArray()).ToString()); break;
                case 16: iface = DiscoveryProtocols.Text(value); break;
                case 17: if (length == 4) addresses.Add(new IPAddress(value.ToArray()).ToString()); break;
            }
        }
        // Because && binds tighter than ||, a device needs a MAC plus at least one of identity or
        // board.
        if (mac is null || identity is null && board is null) return null;
        var facts = new List<TopologyFact>();
        if (iface is not null) facts.Add(new(DiscoveryStrings.Found_Interface, iface));
        if (uptime is { } time) facts.Add(new(DiscoveryStrings.Fact_Uptime, Uptime(time)));
        // The main address is the first reported IPv4 address, falling back to the packet source.
        // The source is also appended to the address list, and Distinct drops it when it was
        // already reported. Version text is prefixed with the platform, or RouterOS when no
        // platform was sent.
        return new("MikroTik MNDP", addresses.FirstOrDefault(addressText =>
            IPAddress.Parse(addressText).AddressFamily == AddressFamily.InterNetwork) ?? address,
            identity, board, version is null ? null : (platform ?? "RouterOS") + " " + version,
            null, mac, addresses.Append(address).Distinct().ToArray(), Kind(board),
            platform == "MikroTik" ? "MikroTik" : null, facts, null);
    }

    /// <summary>
    /// Boards starting CRS or CSS in any case map to Switch, cAP, wAP or Audience in exact case to
    /// AccessPoint, and any other named board to Gateway; no board yields null.
    /// </summary>
    internal static TopologyKind? Kind(String? board) =>
        board is null ? null
        : board.StartsWith("CRS", StringComparison.OrdinalIgnoreCase)
          || board.StartsWith("CSS", StringComparison.OrdinalIgnoreCase) ? TopologyKind.Switch
        : board.StartsWith("cAP", StringComparison.Ordinal)
          || board.StartsWith("wAP", StringComparison.Ordinal)
          || board.StartsWith("Audience", StringComparison.Ordinal) ? TopologyKind.AccessPoint
        : TopologyKind.Gateway;

    /// <summary>
    /// From one day upward this shows days and hours, otherwise hours and minutes; for example
    /// 90061 seconds gives 1 d 1 h and 5400 seconds gives 1 h 30 min.
    /// </summary>
    internal static String Uptime(TimeSpan t) => t.TotalDays >= 1
        ? String.Format(CultureInfo.CurrentCulture, "{0} d {1} h", (Int32)t.TotalDays, t.Hours)
        : String.Format(CultureInfo.CurrentCulture, "{0} h {1} min", (Int32)t.TotalHours, t.Minutes);

    /// <summary>
    /// Serialises SearchAsync calls so only one at a time binds port 5678 here.
    /// </summary>
    private static readonly SemaphoreSlim Listener = new(1, 1);

    public static async Task<IReadOnlyList<DiscoveredDevice>> SearchAsync(
        IReadOnlyList<NetworkAdapterInfo> adapters, TimeSpan listen, CancellationToken token)
    {
        // A four-byte empty MNDP packet is the solicitation.
        var targets = DiscoveryProtocols.Networks(adapters)
            .Select(n => n.Item3).Distinct().Take(32).ToArray();
        // With no targets nothing is sent or bound and the semaphore is never taken.
        if (targets.Length == 0) return Array.Empty<DiscoveredDevice>();
        await Listener.WaitAsync(token);
        try
        {
            using var udp = DiscoveryProtocols.Shared(new IPEndPoint(IPAddress.Any, Port));
            // The linked source ends the receive loop after the listen time while still honouring
            // the caller's token.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(listen);
            var found = new Dictionary<String, DiscoveredDevice>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Directed subnet broadcasts first; 255.255.255.255 remains a fallback.
                foreach (var target in targets.Append(IPAddress.Broadcast))
                    await udp.SendAsync(new Byte[4], new IPEndPoint(target, Port), deadline.Token);
                // Stops early once 256 distinct MACs are known; otherwise the loop only ends
                // through cancellation.
                while (found.Count < 256)
                {
                    var packet = await udp.ReceiveAsync(deadline.Token);
                    // Replies from non-local source addresses are dropped before parsing.
                    if (!SnmpInventory.IsLocal(packet.RemoteEndPoint.Address)) continue;
                    if (Parse(packet.RemoteEndPoint.Address.ToString(), packet.Buffer) is { } device)
                        found[device.Mac] = device;
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            // The catch above swallows only the listen timeout, so caller cancellation is rethrown
            // here and partial results are returned only on timeout or at the 256-device cap.
            token.ThrowIfCancellationRequested();
            return found.Values.ToArray();
        }
        finally { Listener.Release(); }
    }
}
