/*
 * Inventories network devices over SNMP and spreads outward through LLDP. CrawlAsync polls
 * addresses in waves, at most eight at once, and PollAsync reads one device through the injected
 * ISnmpClient. A Get of the system scalars decides whether the device answered. Table walks then
 * feed Columns, which splits OIDs into index → column → value rows for the interface, LLDP, bridge
 * and entity tables. The LLDP neighbours' management addresses, decoded by ManagementAddress and
 * filtered by IsLocal, become the next wave. A failed walk only adds a log line, so a device
 * yields whatever subset of its tables answered.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace RENDAREN.Network;

/// <summary>The SNMP-MIB object identifiers the client asks first.</summary>
internal static class Definition
{
    internal static class Oid
    {
        /// <summary>
        /// The trailing .0 selects the scalar instance, because a Get needs an exact instance OID.
        /// </summary>
        public const string SysDescr = "1.3.6.1.2.1.1.1.0";
    }
}

/// <summary>
/// Asks devices over SNMP what they are and what hangs on their ports (system group, IF-MIB, LLDP-MIB,
/// bridge forwarding tables, ARP, ENTITY-MIB, UPS-MIB and the vendor wireless tables), then follows the
/// LLDP neighbours' management addresses to the next device.
/// </summary>
public static class SnmpInventory
{
    /// <summary>
    /// Entry prefixes without column or index: Columns cuts "entry.column.index" at these exact
    /// strings, so each table entry parsed through Columns must also appear in its prefix list.
    /// </summary>
    private const string System = "1.3.6.1.2.1.1", IfEntry = "1.3.6.1.2.1.2.2.1", IfXEntry = "1.3.6.1.2.1.31.1.1.1";
    /// <summary>
    /// LldpLocChassis is an exact scalar instance, matched by equality inside the walk of Lldp +
    /// ".3.2"; LldpLocPort is the local port entry whose columns 3 and 4 hold port id and
    /// description.
    /// </summary>
    private const string Lldp = "1.0.8802.1.1.2.1", LldpLocChassis = Lldp + ".3.2.0", LldpLocPort = Lldp + ".3.7.1";
    private const string LldpRem = Lldp + ".4.1.1", LldpRemMan = Lldp + ".4.2.1";
    /// <summary>
    /// BasePortIfIndex is a single column walked directly, and its OID tail is the bridge port
    /// number; the two forwarding tables go through Columns instead.
    /// </summary>
    private const string BasePortIfIndex = "1.3.6.1.2.1.17.1.4.1.2", TpFdb = "1.3.6.1.2.1.17.4.3.1", QTpFdb = "1.3.6.1.2.1.17.7.1.2.2.1";
    private const string ArpPhys = "1.3.6.1.2.1.4.22.1.2", Forwarding = "1.3.6.1.2.1.4.1.0";
    private const string Entity = "1.3.6.1.2.1.47.1.1.1.1", UpsMaker = "1.3.6.1.2.1.33.1.1.1.0", UpsModel = "1.3.6.1.2.1.33.1.1.2.0";
    /// <summary>
    /// Caps the new addresses taken into one wave and, through the loop test in CrawlAsync, ends
    /// the crawl once this many distinct addresses have been asked.
    /// </summary>
    private const int MaxDevices = 256;

    /// <summary>RFC 1918 / 6598 / 3927 IPv4 and RFC 4193 / 4291 link-local IPv6: addresses of the own network.</summary>
    public static bool IsLocal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        // Masking the first byte with 0xFE accepts fc and fd, the fc00::/7 unique local range;
        // global IPv6 addresses give false.
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
        var b = address.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168)
               || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && (b[1] & 0xC0) == 64);
    }

    /// <summary>
    /// Polls the seeds and candidates, then every local management address an answering device's LLDP
    /// neighbours announce, each address once, eight at a time.
    /// </summary>
    public static async Task<IReadOnlyList<SnmpDevice>> CrawlAsync(
        IReadOnlyList<IPAddress> seeds, ISnmpClient client, IReadOnlyList<IPAddress>? candidates = null,
        IProgress<SnmpProgress>? progress = null, CancellationToken cancellation = default)
    {
        // Holds every address asked so far, as text, across all waves; it both removes duplicates
        // and bounds the crawl.
        var asked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<SnmpDevice>();
        // Seeds and candidates carry no requested chassis id; only addresses learned from LLDP
        // neighbours carry the chassis id that announced them.
        var wave = seeds.Concat(candidates ?? []).Select(a => (Address: a, Chassis: (string?)null)).ToList();
        // Limits concurrent PollAsync calls to eight, while Task.WhenAll still starts one task per
        // batch entry.
        using var parallel = new SemaphoreSlim(8);
        while (wave.Count > 0 && asked.Count < MaxDevices)
        {
            // asked.Add inside Where runs lazily, only for the entries Take pulls. An address
            // asked in an earlier wave, or repeated in this one, is dropped, and at most
            // MaxDevices new addresses are marked per wave; texts differing only in case count
            // once.
            var batch = wave.Where(w => asked.Add(w.Address.ToString())).Take(MaxDevices).ToArray();
            var polled = await Task.WhenAll(batch.Select(async w =>
            {
                // The wait observes the token, so cancellation stops queued polls before they
                // reach a device; the wait sits outside the try, so Release runs only after a
                // successful wait.
                await parallel.WaitAsync(cancellation);
                try
                {
                    // Stamps the chassis id that led to this address onto a copy of the polled
                    // record.
                    return await PollAsync(w.Address, client, cancellation) with { RequestedChassisId = w.Chassis };
                }
                finally
                {
                    parallel.Release();
                }
            }));
            results.AddRange(polled);
            // Reports answered devices against all polled devices so far, e.g. 3 and 5 after a
            // first wave in which two addresses stayed silent.
            progress?.Report(new SnmpProgress(results.Count(d => d.Answered), results.Count));
            // Only answering devices contribute neighbours. Each neighbour address that parses as
            // an IP and is local joins the next wave together with the neighbour's chassis id, and
            // non-local addresses are never followed. An empty wave ends the loop.
            wave = [.. polled.Where(d => d.Answered).SelectMany(d => d.Neighbors)
                .SelectMany(n => n.Addresses.Select(a => (Text: a, n.ChassisId)))
                .Where(n => IPAddress.TryParse(n.Text, out var ip) && IsLocal(ip))
                .Select(n => (IPAddress.Parse(n.Text), (string?)n.ChassisId))];
        }
        return results;
    }

    /// <summary>Reads one device; a device that does not answer the system group comes back as failed.</summary>
    internal static async Task<SnmpDevice> PollAsync(IPAddress address, ISnmpClient client, CancellationToken token)
    {
        var log = new List<string>();
        IReadOnlyList<SnmpValue> system;
        try
        {
            // One Get for sysDescr, sysObjectID, sysName and sysLocation; its answer decides
            // whether the device counts as answered at all.
            system = await client.GetAsync(address, [Definition.Oid.SysDescr, System + ".2.0", System + ".5.0", System + ".6.0"], token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            // The filter lets a cancellation requested through the token propagate. Any other
            // exception, including a cancellation the client raised on its own, becomes a failed
            // device carrying the message.
            return SnmpDevice.Failed(address.ToString(), ex.Message);
        }
        // An empty answer without an exception also counts as no answer.
        if (system.Count == 0) return SnmpDevice.Failed(address.ToString(), DiscoveryStrings.Snmp_NoAnswerShort);
        // Only an AutoSnmpClient can describe how it reached the device, and that description
        // becomes the first log line.
        if (client is AutoSnmpClient auto && auto.Describe(address) is { } access) log.Add(DiscoveryStrings.Snmp_LogAccess + ": " + access);
        // Gives the trimmed text of the value with exactly this OID, or null when it is missing or
        // empty, so absent scalars become null fields rather than empty strings.
        string? Text(IReadOnlyList<SnmpValue> values, string oid) => values.FirstOrDefault(v => v.Oid == oid)?.Text is { Length: > 0 } t ? t.Trim() : null;

        // Wraps every table walk: a failing walk logs the table and the error and yields an empty
        // list, so later steps see an empty table instead of aborting the poll, while a requested
        // cancellation still propagates.
        async Task<IReadOnlyList<SnmpValue>> Walk(string table)
        {
            try
            {
                return await client.WalkAsync(address, table, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                log.Add(DiscoveryStrings.Snmp_LogSkipped + ": " + table + " (" + ex.Message + ")");
                return [];
            }
        }

        // Optional scalars: a v1 agent fails the whole request for one missing object, so they are retried one by one.
        var extra = await Optional([Forwarding, UpsMaker, UpsModel]);
        // The joint Get's answer is returned if it holds anything; an exception or an empty answer
        // falls through to one Get per OID, where each failing OID is left out, so the result may
        // hold any subset of the three.
        async Task<IReadOnlyList<SnmpValue>> Optional(string[] oids)
        {
            try
            {
                var values = await client.GetAsync(address, oids, token);
                if (values.Count > 0) return values;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
            }
            log.Add(DiscoveryStrings.Snmp_LogOneByOne);
            var list = new List<SnmpValue>();
            foreach (var oid in oids)
            {
                try { list.AddRange(await client.GetAsync(address, [oid], token)); }
                catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested) { }
            }
            return list;
        }

        // IF-MIB: ifTable plus the 64-bit speeds, names and aliases of ifXTable.
        var ifs = Columns(await Walk(IfEntry));
        var ifx = Columns(await Walk(IfXEntry));
        // An interface known to either table is kept, keys that are not positive integers are
        // dropped, and the list is sorted by ifIndex.
        var interfaces = ifs.Keys.Union(ifx.Keys).Select(key => int.TryParse(key, out var index) ? index : -1).Where(i => i > 0)
            .Select(index =>
            {
                var key = index.ToString(CultureInfo.InvariantCulture);
                // Reads a column of this interface's row in ifTable or ifXTable; null when the row
                // or the column is missing.
                SnmpValue? If(int column) => ifs.TryGetValue(key, out var row) ? row.GetValueOrDefault(column) : null;
                SnmpValue? IfX(int column) => ifx.TryGetValue(key, out var row) ? row.GetValueOrDefault(column) : null;
                var description = If(2)?.Text.Trim();
                // Prefers ifHighSpeed (column 15, already in Mbit/s) when above zero, else ifSpeed
                // (column 5, bit/s) divided by a million: an ifHighSpeed of 1000 stays 1000, while
                // an ifSpeed of 100000000 gives 100.
                var speed = IfX(15)?.Number is > 0 and var high ? high : (If(5)?.Number ?? 0) / 1_000_000;
                // The name falls back from ifName to ifDescr to the bare index text. Oper status
                // (column 8) equal to 1 counts as up. The MAC comes from ifPhysAddress through Mac
                // and is empty unless the address has six non-zero bytes. Columns 14 and 20 are
                // the in and out error counters, 0 when absent.
                return new SnmpInterface(index, IfX(1)?.Text.Trim() is { Length: > 0 } name ? name : description ?? key,
                    IfX(18)?.Text.Trim() ?? "", speed, If(8)?.Number == 1, Mac(If(6)) ?? "", If(14)?.Number ?? 0,
                    (int)(If(3)?.Number ?? 0), If(20)?.Number ?? 0, description);
            }).OrderBy(i => i.Index).ToArray();
        log.Add(DiscoveryStrings.Snmp_Ports + ": " + interfaces.Length.ToString(CultureInfo.InvariantCulture));
        // Lets LLDP ports and the wireless parser find an interface by its ifIndex.
        var byIndex = interfaces.ToDictionary(i => i.Index);

        // LLDP-MIB: the local chassis, the local ports and the remote systems with their management addresses.
        var chassis = await Walk(Lldp + ".3.2");
        // The local chassis id is decoded with the subtype found in the same walk; without that
        // subtype Identity gets null and falls back to text or hex.
        var chassisId = chassis.FirstOrDefault(v => v.Oid == LldpLocChassis) is { } local
            ? Identity(chassis.FirstOrDefault(v => v.Oid == Lldp + ".3.1.0")?.Number, local) : null;
        var neighbors = new List<SnmpLldpNeighbor>();
        // lldpRemTable rows are keyed "timeMark.localPort.remIndex"; the local port table and the
        // management addresses are walked only when at least one remote system exists.
        var remote = Columns(await Walk(LldpRem));
        if (remote.Count > 0)
        {
            var ports = Columns(await Walk(LldpLocPort));
            var management = await Walk(LldpRemMan);
            foreach (var (key, row) in remote)
            {
                var parts = key.Split('.');
                // parts[1] is the local port number; keys with fewer than three parts or a
                // non-numeric port are skipped.
                if (parts.Length < 3 || !int.TryParse(parts[1], out var port)) continue;
                var localKey = parts[1];
                var portId = ports.GetValueOrDefault(localKey)?.GetValueOrDefault(3)?.Text.Trim();
                var portDesc = ports.GetValueOrDefault(localKey)?.GetValueOrDefault(4)?.Text.Trim();
                // The LLDP port id or description is matched against ifName or ifDescr first; only
                // then is the port number tried as an ifIndex.
                var iface = interfaces.FirstOrDefault(i => i.Name == portId || i.Name == portDesc || i.Description == portDesc)
                            ?? byIndex.GetValueOrDefault(port);
                var prefix = LldpRemMan + ".3." + key + ".";
                var addresses = management.Where(v => v.Oid.StartsWith(prefix, StringComparison.Ordinal))
                    .Select(v => ManagementAddress(v.Oid[prefix.Length..])).OfType<string>().Distinct().ToArray();
                // The chassis id is decoded with subtype column 4. A port id subtype of 3 is
                // passed to Identity as 4 so that it is formatted as a MAC, and any other subtype
                // as 7, which Identity reads as text or hex. Capabilities prefer the enabled set
                // (column 12) over the supported set (column 11).
                neighbors.Add(new SnmpLldpNeighbor(port, iface?.Index, iface?.Name ?? portDesc ?? portId ?? localKey,
                    row.GetValueOrDefault(5) is { } id ? Identity(row.GetValueOrDefault(4)?.Number, id) ?? "" : "",
                    row.GetValueOrDefault(7) is { } pid ? Identity(row.GetValueOrDefault(6)?.Number == 3 ? 4 : 7, pid) ?? "" : "",
                    row.GetValueOrDefault(8)?.Text.Trim() ?? "", row.GetValueOrDefault(9)?.Text.Trim() is { Length: > 0 } sys ? sys : null!,
                    Capabilities(row.GetValueOrDefault(12) ?? row.GetValueOrDefault(11)), addresses));
            }
        }

        // Bridge forwarding tables: 802.1Q with the VLAN, else the plain bridge table; bridge ports mapped to ifIndex.
        var basePorts = (await Walk(BasePortIfIndex)).Where(v => v.Number is not null)
            .ToDictionary(v => v.Oid[(BasePortIfIndex.Length + 1)..], v => (int)v.Number!.Value);
        var fdb = new List<SnmpFdbEntry>();
        // The 802.1Q table is preferred; the plain bridge table is walked only when the Q table
        // gives no rows, and then no VLAN is recorded.
        var q = Columns(await Walk(QTpFdb));
        var table = q.Count > 0 ? q : Columns(await Walk(TpFdb));
        foreach (var (key, row) in table)
        {
            var parts = key.Split('.');
            // A row needs at least six index parts for the MAC and a bridge port in column 2; rows
            // with status 4 (self), the bridge's own addresses, are skipped.
            if (parts.Length < 6 || row.GetValueOrDefault(2)?.Number is not { } bridgePort || row.GetValueOrDefault(3)?.Number == 4) continue;
            // The last six index parts are the MAC bytes in decimal, e.g. 0.17.34.51.68.85 becomes
            // 001122334455 before FormatMac.
            var mac = NetworkTopology.FormatMac(string.Concat(parts.Skip(parts.Length - 6).Select(p => byte.Parse(p, CultureInfo.InvariantCulture).ToString("X2"))));
            // In the Q table the first index part is the filtering database id, stored as the
            // VLAN.
            int? vlan = q.Count > 0 && int.TryParse(parts[0], out var v) ? v : null;
            // The bridge port is translated to an ifIndex through dot1dBasePortIfIndex; without a
            // mapping the bridge port number itself is kept.
            fdb.Add(new SnmpFdbEntry(mac, basePorts.TryGetValue(bridgePort.ToString(CultureInfo.InvariantCulture), out var ifIndex) ? ifIndex : (int)bridgePort, vlan));
        }

        // ipNetToMediaTable: ifIndex.a.b.c.d → MAC.
        var arp = (await Walk(ArpPhys)).Select(v => (Parts: v.Oid[(ArpPhys.Length + 1)..].Split('.'), Mac: Mac(v)))
            .Where(a => a.Parts.Length == 5 && a.Mac is not null)
            .Select(a => new SnmpArpEntry(string.Join(".", a.Parts.Skip(1)), a.Mac!, int.Parse(a.Parts[0], CultureInfo.InvariantCulture)))
            .ToArray();

        // ENTITY-MIB: model and serial of the chassis (class 3) first, else of any part naming them.
        var entities = Columns(await Walk(Entity)).Values.OrderBy(r => r.GetValueOrDefault(5)?.Number == 3 ? 0 : 1).ToArray();
        // Takes the first non-empty value of a column over rows ordered chassis first; OrderBy is
        // stable, so ties keep table order. Column 13 gives the model and column 11 the serial.
        string? Entry(int column) => entities.Select(r => r.GetValueOrDefault(column)?.Text.Trim()).FirstOrDefault(t => t is { Length: > 0 });

        // Vendor wireless tables, asked in full only where their key column answers.
        var wireless = new List<SnmpValue>();
        // Each vendor's key column is walked first, and only a vendor that answers it gets its
        // other columns walked and a log line with its row count.
        foreach (var vendor in SnmpWireless.Vendors)
        {
            var keys = await Walk(vendor.Key);
            if (keys.Count == 0) continue;
            wireless.AddRange(keys);
            foreach (var column in vendor.Columns) wireless.AddRange(await Walk(column));
            log.Add(vendor.Name + ": " + keys.Count.ToString(CultureInfo.InvariantCulture));
        }
        // Parsing runs only when some vendor answered; otherwise both lists are empty.
        var (stations, wlans) = wireless.Count > 0 ? SnmpWireless.Parse(wireless, byIndex) : ([], []);

        // Maker and model are joined with a space and missing parts are left out; Ups becomes null
        // when both are absent.
        var ups = string.Join(" ", new[] { Text(extra, UpsMaker), Text(extra, UpsModel) }.OfType<string>());
        // Forwarding is true for ipForwarding 1, false for any other number, and null when the
        // scalar never answered.
        return new SnmpDevice(address.ToString(), Text(system, System + ".5.0"), Text(system, Definition.Oid.SysDescr),
            Text(system, System + ".2.0"), Text(system, System + ".6.0"), chassisId, interfaces, neighbors, fdb, arp,
            Log: log, Stations: stations, Wlans: wlans, Model: Entry(13), Serial: Entry(11),
            Forwarding: extra.FirstOrDefault(v => v.Oid == Forwarding)?.Number is { } f ? f == 1 : null,
            Ups: ups.Length > 0 ? ups : null);
    }

    /// <summary>Rows of a table entry: index → column → value.</summary>
    private static Dictionary<string, Dictionary<int, SnmpValue>> Columns(IReadOnlyList<SnmpValue> values)
    {
        // Ordinal keys keep index strings exact, so "1" and "01" would be separate rows.
        var rows = new Dictionary<string, Dictionary<int, SnmpValue>>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // entry.column.index
            var entry = new[] { IfEntry, IfXEntry, LldpRem, LldpLocPort, TpFdb, QTpFdb, Entity }
                .FirstOrDefault(e => value.Oid.StartsWith(e + ".", StringComparison.Ordinal));
            // OIDs outside all of the listed entries are ignored.
            if (entry is null) continue;
            var rest = value.Oid[(entry.Length + 1)..];
            var dot = rest.IndexOf('.');
            // Example: 1.3.6.1.2.1.2.2.1.2.5 gives rest 2.5, column 2 and index 5; a later value
            // for the same column and index replaces the earlier one.
            if (dot <= 0 || !int.TryParse(rest[..dot], out var column)) continue;
            var index = rest[(dot + 1)..];
            if (!rows.TryGetValue(index, out var row)) rows[index] = row = [];
            row[column] = value;
        }
        return rows;
    }

    /// <summary>An LLDP id by its subtype: MAC addresses (4; port id 3) formatted, network addresses (5) decoded, else text.</summary>
    private static string? Identity(long? subtype, SnmpValue value)
    {
        var raw = value.Raw ?? [];
        if (subtype == 4 && raw.Length == 6) return Mac(value);
        if (subtype == 5 && raw.Length == 5 && raw[0] == 1) return new IPAddress(raw.Skip(1).ToArray()).ToString();
        // Other ids are kept as text when non-empty and free of control characters, else as hex of
        // the raw bytes, else null.
        return value.Text.Trim() is { Length: > 0 } text && !text.Any(char.IsControl) ? text : raw.Length > 0 ? Convert.ToHexString(raw) : null;
    }

    /// <summary>lldpRemManAddrTable index tail: subtype.length.bytes…; IPv4 (1) and IPv6 (2).</summary>
    private static string? ManagementAddress(string tail)
    {
        var parts = tail.Split('.');
        // Null when the tail is shorter than its declared length.
        if (parts.Length < 2 || !int.TryParse(parts[1], out var length) || parts.Length < 2 + length) return null;
        // Unparseable byte parts become 0.
        var bytes = parts.Skip(2).Take(length).Select(p => byte.TryParse(p, out var b) ? b : (byte)0).ToArray();
        // Only subtype 1 with length 4 or subtype 2 with length 16 gives an address; any other
        // combination gives null.
        return (parts[0], length) is ("1", 4) or ("2", 16) ? new IPAddress(bytes).ToString() : null;
    }

    /// <summary>The LLDP capability BITS (bit 0 first, most significant) as the TLV's flags.</summary>
    private static LinkCapabilities Capabilities(SnmpValue? value)
    {
        var raw = value?.Raw ?? [];
        var result = 0;
        // Reads at most the first byte, with bit 0 as its most significant bit: a first byte of
        // 0x28 sets bits 2 and 4, giving the flags value 20. No raw bytes give 0.
        for (var bit = 0; bit < 8 && bit / 8 < raw.Length; bit++)
            if ((raw[bit / 8] & (0x80 >> (bit % 8))) != 0) result |= 1 << bit;
        return (LinkCapabilities)result;
    }

    /// <summary>
    /// Null unless the value has exactly six bytes that are not all zero, so an unset address is
    /// never reported.
    /// </summary>
    private static string? Mac(SnmpValue? value) =>
        value?.Raw is { Length: 6 } raw && raw.Any(b => b != 0) ? NetworkTopology.FormatMac(Convert.ToHexString(raw)) : null;
}
