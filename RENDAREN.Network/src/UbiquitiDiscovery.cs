/*
 * Finds Ubiquiti devices on local IPv4 networks by sending discovery probes over UDP port 10001
 * and turning each reply into a DiscoveredDevice. SearchAsync picks directed broadcast addresses
 * and local IPv4 gateways as targets, sends two probe variants to each, and passes every reply
 * from a local address to Parse. Parse checks the header, walks the type-length-value records and
 * keeps a device only when it carries identifying text; Kind and Text map that text to a device
 * kind and decode values.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace RENDAREN.Network;

/// <summary>
/// **Ubiquiti UDP discovery** on port 10001: a device answers a `0x01 0x00 0x00 0x00` probe with its
/// identity in TLVs: MAC, firmware, addresses and model text.
/// </summary>
public static class UbiquitiDiscovery
{
    // Only one search binds the discovery port at a time.
    private static readonly SemaphoreSlim Listener = new(1, 1);

    /// <summary>
    /// Returns null for any malformed packet instead of throwing; the header length must equal the
    /// remaining bytes, so a 20-byte packet needs a length field of 16.
    /// </summary>
    public static DiscoveredDevice? Parse(string address, ReadOnlySpan<byte> packet)
    {
        // A 4-byte header whose length field matches the payload; at most 16 KiB.
        if (packet.Length < 4 || packet.Length > 16384 || !((packet[0] == 1 && packet[1] == 0)
            || (packet[0] == 2 && packet[1] is 0x06 or 0x09 or 0x0B))
            || BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) != packet.Length - 4)
        { return null; }

        string? model = null, firmware = null, board = null, info = null, chassis = null, mac = null;
        List<string> addresses = [];
        var offset = 4;
        while (offset < packet.Length)
        {
            // Each record is one type byte plus a big-endian two-byte length; a truncated record
            // header or value rejects the whole packet, not just that record.
            if (offset + 3 > packet.Length) { return null; }
            var type = packet[offset];
            var length = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 1)..]);
            offset += 3;
            if (offset + length > packet.Length) { return null; }
            var value = packet.Slice(offset, length); offset += length;
            switch (type)
            {
                case 1 when length == 6: mac = LinkLayerDiscovery.Mac(value); break;
                // Of the ten value bytes the first six are skipped and the last four are read as
                // an IPv4 address.
                case 2 when length == 10: addresses.Add(new IPAddress(value[6..].ToArray()).ToString()); break;
                case 3: firmware = Text(value); break;
                case 11: model = Text(value); break;
                case 12: board = Text(value); break;
                // A six-byte value counts only if the low bit of its first byte is clear and not
                // every byte is zero; it is then kept as hex, while longer values up to 64 bytes
                // are read as text.
                case 19 when length == 6 && (value[0] & 1) == 0 && value.ContainsAnyExcept((byte)0): chassis = Convert.ToHexString(value); break;
                case 19 when length is > 6 and <= 64: chassis = Text(value); break;
                case 20 when packet[0] == 1: info = Text(value); break; // sysinfo on a response
                case 21 when packet[0] == 2: info = Text(value); break; // sysinfo on an announce
            }
        }

        // A device needs at least one identifying text.
        if ((info ?? board ?? chassis) is null) { return null; }
        // Prefers sysinfo over board text; when only a chassis value was found the name stays null
        // and Kind(name) ?? Kind(board) yields null.
        var name = info ?? board;

        var facts = new List<TopologyFact>();
        if (chassis is not null)
        {
            facts.Add(new TopologyFact(DiscoveryStrings.Fact_Chassis, chassis));
            facts.Add(new TopologyFact("Ubiquiti identity source", "UDP/10001, board MAC ID (TLV 0x13)"));
        }
        return new DiscoveredDevice(
            "Ubiquiti discovery",
            address,
            model,
            name,
            firmware,
            chassis,
            mac,
            addresses.Distinct().ToArray(),
            Kind(name) ?? Kind(board),
            "Ubiquiti",
            facts,
            null);
    }

    /// <summary>
    /// Prefix order decides the result: "UDM-Pro" maps to Gateway, "USW-24" to Switch, "U6-Lite" to
    /// AccessPoint, and null or unmatched text to null.
    /// </summary>
    internal static TopologyKind? Kind(string? model) => model switch
    {
        not null when model.StartsWith("UDM", StringComparison.OrdinalIgnoreCase)
                   || model.StartsWith("UCG", StringComparison.OrdinalIgnoreCase)
                   || model.StartsWith("UXG", StringComparison.OrdinalIgnoreCase) => TopologyKind.Gateway,
        not null when model.StartsWith("US", StringComparison.OrdinalIgnoreCase) => TopologyKind.Switch,
        not null when model.Contains("UAP", StringComparison.OrdinalIgnoreCase)
                   || model.StartsWith("U6", StringComparison.OrdinalIgnoreCase)
                   || model.StartsWith("U7", StringComparison.OrdinalIgnoreCase) => TopologyKind.AccessPoint,
        _ => null
    };

    /// <summary>
    /// Invalid UTF-8 decodes to U+FFFD, so such values, empty text after trimming, text over 255
    /// characters and text with control characters all give null.
    /// </summary>
    internal static string? Text(ReadOnlySpan<byte> value)
    {
        var text = System.Text.Encoding.UTF8.GetString(value).TrimEnd('\0').Trim();
        return text is { Length: > 0 and <= 255 } && !text.Any(char.IsControl) && !text.Contains('\uFFFD') ? text : null;
    }

    /// <summary>Broadcasts on every connected IPv4 network plus default gateways, then reads until the listen time elapses.</summary>
    public static async Task<IReadOnlyList<DiscoveredDevice>> SearchAsync(
        IReadOnlyList<NetworkAdapterInfo> adapters, TimeSpan listen, CancellationToken token)
    {
        // The set removes duplicate broadcast addresses; a gateway is added only when it parses as
        // IPv4 and is local.
        var targets = DiscoveryProtocols.Networks(adapters).Select(n => n.Broadcast).ToHashSet();
        foreach (var gateway in adapters.Where(a => a.Connected).SelectMany(a => a.Gateways))
        {
            if (IPAddress.TryParse(gateway, out var address)
                && address.AddressFamily == AddressFamily.InterNetwork
                && SnmpInventory.IsLocal(address))
            { targets.Add(address); }
        }
        // Returning here skips the semaphore and the port bind entirely.
        if (targets.Count is 0) { return []; }

        await Listener.WaitAsync(token);
        try
        {
            // Listen on the discovery port.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 10001)) { EnableBroadcast = true };
            // The linked source ends the listen window after the listen time or when the caller
            // cancels.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(listen);
            // A repeated reply with the same address and serial replaces the earlier entry instead
            // of adding another.
            var found = new Dictionary<(string Address, string Serial), DiscoveredDevice>();
            try
            {
                // Send both probe variants to each target.
                foreach (var target in targets.Take(32))
                {
                    foreach (var request in new[] { new byte[] { 1, 0, 0, 0 }, new byte[] { 2, 8, 0, 0 } })
                    { await udp.SendAsync(request, new IPEndPoint(target, 10001), deadline.Token); }
                }
                // Stops early at 256 devices; otherwise the loop ends only when the deadline
                // cancels ReceiveAsync.
                while (found.Count < 256)
                {
                    var received = await udp.ReceiveAsync(deadline.Token);
                    if (!SnmpInventory.IsLocal(received.RemoteEndPoint.Address)) { continue; } // ignore anything external
                    if (Parse(received.RemoteEndPoint.Address.ToString(), received.Buffer) is { } device)
                    { found[(device.Address, device.Serial)] = device; }
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { /* listen window elapsed */ }
            // A caller cancellation propagates here, while an elapsed listen window returns
            // whatever was found.
            token.ThrowIfCancellationRequested();
            return [.. found.Values];
        }
        finally { Listener.Release(); }
    }
}
