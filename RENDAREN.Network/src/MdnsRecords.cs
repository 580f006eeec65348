/*
 * Keeps a cache of mDNS/DNS-SD resource records parsed from response packets and turns it into
 * follow-up queries and discovered services. Add decodes each packet's answer, authority and
 * additional sections into records, applying cache-flush and a total cap. Questions derives the
 * next PTR, SRV, TXT, A and AAAA lookups from what is cached. Services joins PTR, SRV, TXT and
 * address records into MdnsService values. All three read only records whose expiry is after the
 * time passed in.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RENDAREN.Network;

internal sealed class MdnsRecords {
  /// <summary>
  /// Strict decoder: invalid UTF-8 in a label or TXT string throws DecoderFallbackException, which
  /// Add catches to reject the whole packet.
  /// </summary>
  private static readonly UTF8Encoding Utf8 = new(false, true);
  private readonly List<Record> records = [];
  /// <summary>
  /// Expiry is exclusive, so a record whose TTL was 0 expires at the moment it was added and is
  /// never live.
  /// </summary>
  private IEnumerable<Record> Live(DateTimeOffset now) => records.Where(r => r.Expires > now);
  internal IEnumerable<(string Name, ushort Type)> Questions(DateTimeOffset now) {
    // Type 12 is PTR. A PTR under the service-type enumeration name lists types, so each valid
    // type is browsed with another PTR query. A PTR under a type that points to an instance of
    // that type asks for its SRV (33) and TXT (16).
    foreach (var ptr in Live(now).Where(r => r.Type == 12)) {
      if (ptr.Name.Equals("_services._dns-sd._udp.local.", StringComparison.OrdinalIgnoreCase)) {
        if (IsType(ptr.Value)) {
          yield return (ptr.Value, 12);
        }
      } else if (IsType(ptr.Name) && ptr.Value.EndsWith("." + ptr.Name, StringComparison.OrdinalIgnoreCase)) {
        yield return (ptr.Value, 33);
        yield return (ptr.Value, 16);
      }
    }
    // Each SRV target in .local. then needs its A (1) and AAAA (28) addresses.
    foreach (var srv in Live(now).Where(r => r.Type == 33 && r.Host?.EndsWith(".local.", StringComparison.OrdinalIgnoreCase) == true)) {
      yield return (srv.Host!, 1);
      yield return (srv.Host!, 28);
    }
  }
  internal IReadOnlyList<MdnsService> Services(string adapter, DateTimeOffset now) {
    var live = Live(now).ToArray();
    // The instance label is the PTR value with the dot and type stripped, then unescaped. For type
    // _ipp._tcp.local. (16 chars) and value My%20Printer._ipp._tcp.local., ^17 leaves
    // My%20Printer, giving My Printer. Addresses come from A/AAAA records of the SRV host, and TXT
    // strings stored joined by newlines are split back.
    return live.Where(r => r.Type == 12 && IsType(r.Name) && r.Value.EndsWith("." + r.Name, StringComparison.OrdinalIgnoreCase))
      .SelectMany(ptr => live
        .Where(r => r.Type == 33 && r.Name.Equals(ptr.Value, StringComparison.OrdinalIgnoreCase) && r.Port > 0 && r.Host?.EndsWith(".local.", StringComparison.OrdinalIgnoreCase) == true)
        .Select(srv => new MdnsService(adapter, Uri.UnescapeDataString(ptr.Value[..^(ptr.Name.Length + 1)]), ptr.Name, srv.Host!, srv.Port,
          live.Where(r => r.Type is 1 or 28 && r.Name.Equals(srv.Host, StringComparison.OrdinalIgnoreCase)).Select(r => r.Value).Distinct().ToArray(),
          live.Where(r => r.Type == 16 && r.Name.Equals(ptr.Value, StringComparison.OrdinalIgnoreCase)).SelectMany(r => r.Value.Split('\n')).ToArray()))) // RFC 1035 <character-string>
      .Distinct().ToArray();
  }
  /// <summary>Takes the records of one DNS response (RFC 1035/6762): answers, authority and additional
  /// sections. False for a query, another query's reply or a malformed packet.</summary>
  internal bool Add(byte[] packet, ushort id, DateTimeOffset now) {
    // A DNS header is 12 bytes; the top bit of byte 2 is QR, set only on responses.
    if (packet.Length < 12 || (packet[2] & 0x80) == 0) {
      return false;
    }
    var replyId = BinaryPrimitives.ReadUInt16BigEndian(packet);
    // mDNS responses normally carry ID 0; a nonzero ID must equal the query's.
    if (replyId != 0 && replyId != id) {
      return false;
    }
    try {
      var position = 12;
      // Question entries are skipped: a name plus a 2-byte type and a 2-byte class.
      for (var q = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(4)); q > 0; q--) {
        Name(packet, ref position);
        position += 4;
      }
      // Answer, authority and additional counts are summed and parsed as one sequence.
      var count = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(6)) + BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(8)) + BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(10));
      List<Record> found = [];
      for (var i = 0; i < count; i++) {
        var name = Name(packet, ref position);
        // Each record needs 10 fixed bytes after its name: type, class, TTL and data length.
        if (position + 10 > packet.Length) {
          throw new InvalidDataException();
        }
        var type = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(position));
        // The top bit of the class field is the mDNS cache-flush flag.
        var flush = (packet[position + 2] & 0x80) != 0;
        var ttl = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(position + 4));
        var length = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(position + 8));
        // data points at the record data while position moves past it, so how a type is decoded
        // below cannot shift where the next record starts.
        var data = position += 10;
        if ((position += length) > packet.Length) {
          throw new InvalidDataException();
        }
        // TTL is capped at one day (86400 s), so a huge TTL cannot keep a record live longer than
        // that.
        var expires = now.AddSeconds(Math.Min(ttl, 86400u));
        switch (type) {
          case 12:
            found.Add(new Record(name, type, Name(packet, ref data), null!, 0, expires, flush));
            break;
          // SRV data is priority, weight, port, then target name; the port sits at offset 4 and
          // the target at offset 6.
          case 33 when length > 6:
            var port = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(data + 4));
            data += 6;
            var host = Name(packet, ref data);
            found.Add(new Record(name, type, host, host, port, expires, flush));
            break;
          case 16:
            List<string> texts = [];
            // TXT data is a run of length-prefixed strings; parsing stops at the first one that
            // would run past the record data.
            for (var at = data; at < position && at + 1 + packet[at] <= position; at += 1 + packet[at]) {
              texts.Add(Utf8.GetString(packet, at + 1, packet[at]));
            }
            found.Add(new Record(name, type, string.Join("\n", texts), null!, 0, expires, flush));
            break;
          // Address records are accepted only with the exact IPv4 or IPv6 length; other types and
          // lengths are skipped.
          case 1 when length == 4:
          case 28 when length == 16:
            found.Add(new Record(name, type, new System.Net.IPAddress(packet.AsSpan(data, length).ToArray()).ToString(), null!, 0, expires, flush));
            break;
        }
      }
      // RFC 6762 10.2: a cache-flush record replaces what was known under its name and type.
      records.RemoveAll(r => found.Any(f => f.Type == r.Type && f.Name.Equals(r.Name, StringComparison.OrdinalIgnoreCase) && (f.Flush || f.Value == r.Value)));
      // The cache holds at most 4096 records and surplus new ones are dropped. The cache changes
      // only after the whole packet has parsed, so a rejected packet leaves it as it was.
      records.AddRange(found.Take(Math.Max(0, 4096 - records.Count)));
      return true;
    } catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException or DecoderFallbackException) {
      return false;
    }
  }
  // RFC 6763 service type: _service._proto under .local.
  private static bool IsType(string name) {
    var labels = name.ToLowerInvariant().Split('.');
    // Exactly four labels are required because of the trailing dot: _ipp._tcp.local. splits into
    // _ipp, _tcp, local and an empty string.
    return labels is [{ Length: > 0 } app, "_tcp" or "_udp", "local", ""] && app[0] == '_';
  }
  /// <summary>
  /// Reads a possibly compressed DNS name at position and returns its escaped labels joined by dots
  /// with a trailing dot. The root name alone yields ".".
  /// </summary>
  private static string Name(byte[] packet, ref int position) {
    int start = position, jump = -1, length = 0;
    List<string> labels = [];
    HashSet<int> seen = [];
    while (true) {
      // Each offset may be visited once and at most 128 steps are taken, so a malformed chain ends
      // in an exception.
      if (start >= packet.Length || !seen.Add(start) || seen.Count > 128) {
        throw new InvalidDataException();
      }
      int length_or_pointer = packet[start++];
      if ((length_or_pointer & 0xC0) == 0xC0) { // RFC 1035: compression
        if (start >= packet.Length) {
          throw new InvalidDataException();
        }
        var pointer = ((length_or_pointer & 0x3F) << 8) | packet[start++];
        // RFC 1035: compression pointers are always backward; requiring this
        // makes forward/self cycles impossible.
        if (pointer >= start - 2) {
          throw new InvalidDataException();
        }
        // Only the first pointer sets where the caller resumes: the byte just after that pointer.
        jump = jump < 0 ? start : jump;
        start = pointer;
        continue;
      }
      if (length_or_pointer == 0) { // root
        break;
      }
      // length counts each label plus its length byte; a total over 254 is rejected.
      if (length_or_pointer > 63 || start + length_or_pointer > packet.Length || (length += length_or_pointer + 1) > 254) {
        throw new InvalidDataException(); // RFC 1035 label/name length limits
      }
      // RFC 6763: instance names may legitimately contain dots.
      labels.Add(Uri.EscapeDataString(Utf8.GetString(packet, start, length_or_pointer)).Replace(".", "%2E")); // RFC 1034 labels
      start += length_or_pointer;
    }
    position = jump < 0 ? start : jump; // caller continues after first pointer
    return string.Join('.', labels) + ".";
  }

  /// <summary>
  /// Value holds the PTR target, SRV target, joined TXT strings or address text. Host and Port are
  /// set only for SRV records.
  /// </summary>
  private sealed record Record(string Name, ushort Type, string Value, string Host, int Port, DateTimeOffset Expires, bool Flush);
}
