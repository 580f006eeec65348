/*
 * Turns a flat list of SNMP walk values into wireless client stations and UniFi WLAN entries. Rows
 * groups the values of one table entry into index → column → value maps. Parse walks each vendor's
 * station table, decodes the row index into a MAC and other parts, and converts columns through
 * small helpers that return null for absent, zero or out-of-range data. For several vendors, AP
 * tables are first folded into lookups keyed by MAC, IP or name, and station rows are joined
 * against them. Stations from all vendors are then deduplicated before returning.
 */
using System.Net;

namespace RENDAREN.Network;

/// <summary>The standard-ish wireless tables the probe highlights. Each row
/// builder below reads one of these: OID table, then per-row the index plus
/// whichever columns the vendor actually fills in. Mappings follow the vendor
/// MIBs.</summary>
public static class SnmpWireless
{
    /// <summary>
    /// Table entry OIDs: a column OID is the entry plus ".column", and the row index follows after
    /// that.
    /// </summary>
    public const string MikrotikRtab = "1.3.6.1.4.1.14988.1.1.1.2.1";
    public const string MikrotikCaps = "1.3.6.1.4.1.14988.1.1.1.5.1";
    public const string AirMaxStation = "1.3.6.1.4.1.41112.1.4.7.1";
    public const string UnifiVap = "1.3.6.1.4.1.41112.1.6.1.2.1";
    public const string UnifiRadio = "1.3.6.1.4.1.41112.1.6.1.1.1";
    public const string CiscoWlcStation = "1.3.6.1.4.1.14179.2.1.4.1";
    public const string CiscoWlcStats = "1.3.6.1.4.1.14179.2.1.6.1";
    public const string CiscoWlcAp = "1.3.6.1.4.1.14179.2.2.1.1";
    public const string CiscoDot11Stats = "1.3.6.1.4.1.9.9.273.1.3.1.1";
    public const string ArubaStation = "1.3.6.1.4.1.14823.2.2.1.5.2.2.1.1";
    public const string ArubaBssid = "1.3.6.1.4.1.14823.2.2.1.5.2.1.7.1";
    public const string ArubaAp = "1.3.6.1.4.1.14823.2.2.1.5.2.1.4.1";
    public const string InstantClient = "1.3.6.1.4.1.14823.2.3.3.1.2.4.1";
    public const string InstantAp = "1.3.6.1.4.1.14823.2.3.3.1.2.1.1";
    public const string RuckusStation = "1.3.6.1.4.1.25053.1.2.2.1.1.3.1.1";
    public const string RuckusAp = "1.3.6.1.4.1.25053.1.2.2.1.1.2.1.1";

    /// <summary>
    /// Appends a column number to an entry OID, e.g. C(MikrotikRtab, 3) gives
    /// "1.3.6.1.4.1.14988.1.1.1.2.1.3".
    /// </summary>
    static string C(string entry, int column) => entry + "." + column;

    /// <summary>
    /// Each entry names a table and gives a key column plus further column OIDs; some mix in a
    /// second table, as UniFi adds two radio-table columns, mirroring the joins Parse makes.
    /// </summary>
    public static readonly IReadOnlyList<Vendor> Vendors =
    [
        new("MIKROTIK-MIB mtxrWlRtabTable", C(MikrotikRtab, 3),
            [C(MikrotikRtab, 8), C(MikrotikRtab, 9), C(MikrotikRtab, 11), C(MikrotikRtab, 12)]),
        new("MIKROTIK-MIB mtxrWlCMRtabTable", C(MikrotikCaps, 11),
            [C(MikrotikCaps, 3), C(MikrotikCaps, 8), C(MikrotikCaps, 9), C(MikrotikCaps, 12)]),
        new("UBNT-AirMAX-MIB ubntStaTable", C(AirMaxStation, 3),
            [C(AirMaxStation, 2), C(AirMaxStation, 4), C(AirMaxStation, 5), C(AirMaxStation, 6), C(AirMaxStation, 10)]),
        new("UBNT-UniFi-MIB unifiVapTable", C(UnifiVap, 6),
            [C(UnifiVap, 2), C(UnifiVap, 3), C(UnifiVap, 4), C(UnifiVap, 8), C(UnifiVap, 9), C(UnifiVap, 13),
             C(UnifiVap, 18), C(UnifiVap, 20), C(UnifiVap, 21), C(UnifiVap, 22), C(UnifiRadio, 3), C(UnifiRadio, 6)]),
        new("AIRESPACE-WIRELESS-MIB bsnMobileStationTable", C(CiscoWlcStation, 4),
            [C(CiscoWlcStation, 2), C(CiscoWlcStation, 3), C(CiscoWlcStation, 7), C(CiscoWlcStats, 1),
             C(CiscoWlcStats, 26), C(CiscoWlcAp, 3)]),
        new("CISCO-DOT11-ASSOCIATION-MIB cDot11ClientStatisticTable", C(CiscoDot11Stats, 3),
            [C(CiscoDot11Stats, 2)]),
        new("WLSX-WLAN-MIB wlsxWlanStationTable", C(ArubaStation, 14),
            [C(ArubaStation, 2), C(ArubaStation, 6), C(ArubaStation, 12), C(ArubaStation, 15), C(ArubaBssid, 2),
             C(ArubaAp, 2), C(ArubaAp, 3)]),
        new("AI-AP-MIB aiClientTable", C(InstantClient, 7),
            [C(InstantClient, 2), C(InstantClient, 3), C(InstantClient, 4), C(InstantClient, 5),
             C(InstantClient, 11), C(InstantClient, 15), C(InstantClient, 16),
             C(InstantAp, 2), C(InstantAp, 3)]),
        new("RUCKUS-ZD-WLAN-MIB ruckusZDWLANStaTable", C(RuckusStation, 2),
            [C(RuckusStation, 4), C(RuckusStation, 5), C(RuckusStation, 7), C(RuckusStation, 8),
             C(RuckusStation, 9), C(RuckusStation, 15), C(RuckusStation, 21), C(RuckusStation, 81), C(RuckusAp, 2),
             C(RuckusAp, 10)]),
    ];

    public sealed record Vendor(string Name, string Key, IReadOnlyList<string> Columns);

    /// <summary>Builds stations and SSIDs from the gathered rows.</summary>
    public static (IReadOnlyList<SnmpStation>, IReadOnlyList<SnmpWlan>) Parse(
        IReadOnlyList<SnmpValue> values, IReadOnlyDictionary<int, SnmpInterface> interfaces)
    {
        // Collects stations from every vendor in the order below; that order decides which
        // duplicate survives the final DistinctBy.
        var stations = new List<SnmpStation>();

        // Index is six MAC octets, optionally followed by an interface index, e.g.
        // "0.12.41.171.205.239.5" gives 00:0C:29:AB:CD:EF on interface 5.
        foreach (var (key, row) in Rows(values, MikrotikRtab))
        {
            var parts = Parts(key);
            var mac = MacAt(parts, 0);
            if (mac == null) { continue; }
            // Column 3 gives signal in dBm, 12 gives SNR, 8 and 9 give rates in bit/s, and 11
            // gives uptime in hundredths of a second.
            stations.Add(new(mac, Dbm(Get(row, 3)), Snr(Get(row, 12)), "MikroTik")
            {
                Interface = Interface(parts != null && parts.Length > 6 ? parts[6] : null, interfaces),
                TxMbps = BitsToMbps(Get(row, 8)), RxMbps = BitsToMbps(Get(row, 9)),
                Connected = Ticks(Get(row, 11)),
            });
        }
        // CAPsMAN rows use the resolved interface name as both Interface and ApName, take signal
        // from column 11 and uptime from column 3, and carry no SNR.
        foreach (var (key, row) in Rows(values, MikrotikCaps))
        {
            var parts = Parts(key);
            var mac = MacAt(parts, 0);
            if (mac == null) { continue; }
            var iface = parts != null && parts.Length > 6 ? Interface(parts[6], interfaces) : null;
            stations.Add(new(mac, Dbm(Get(row, 11)), null, "MikroTik CAPsMAN")
            {
                Interface = iface, ApName = iface,
                Ssid = TextOf(Get(row, 12)),
                TxMbps = BitsToMbps(Get(row, 8)), RxMbps = BitsToMbps(Get(row, 9)),
                Connected = Ticks(Get(row, 3)),
            });
        }
        foreach (var (key, row) in Rows(values, AirMaxStation))
        {
            // The airMAX index has one leading component before the MAC, so the MAC is read from
            // offset 1.
            var mac = MacAt(Parts(key), 1);
            if (mac == null) { continue; }
            stations.Add(new(mac, Dbm(Get(row, 3)), null, "Ubiquiti airMAX")
            {
                NoiseDbm = Dbm(Get(row, 4)), Name = TextOf(Get(row, 2)),
                DistanceM = IntOf(Get(row, 5)) is > 0 and var km ? km : null,
                Ccq = IntOf(Get(row, 6)),
                Ip = IpOf(Get(row, 10)),
            });
        }
        // The WLC stats table uses the same index strings as the station table, so a station's key
        // finds its stats row directly.
        var rates = Rows(values, CiscoWlcStats);
        // Maps AP MAC from the AP index to its name, case-insensitively; for a repeated MAC the
        // first name wins.
        var wlcAps = Rows(values, CiscoWlcAp)
            .Select(r => (Mac: MacAt(Parts(r.Key), 0), Name: TextOf(Get(r.Value, 3))))
            .Where(a => a.Mac != null)
            .GroupBy(a => a.Mac).ToDictionary(g => g.Key!, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, row) in Rows(values, CiscoWlcStation))
        {
            var mac = MacAt(Parts(key), 0);
            if (mac == null) { continue; }
            // A station without a stats row gets an empty row, so Get returns null and signal and
            // SNR stay null.
            var rate = rates.GetValueOrDefault(key) ?? [];
            var apMac = MacOf(Get(row, 4));
            stations.Add(new(mac, Dbm(Get(rate, 1)), Snr(Get(rate, 26)), "Cisco WLC")
            {
                ApMac = apMac, ApName = apMac != null ? wlcAps.GetValueOrDefault(apMac) : null,
                Ip = IpOf(Get(row, 2)), User = TextOf(Get(row, 3)),
                Ssid = TextOf(Get(row, 7)),
            });
        }
        foreach (var (key, row) in Rows(values, CiscoDot11Stats))
        {
            var parts = Parts(key);
            // Index: (ifIndex, len, name…, mac).
            if (parts == null || parts.Length < 8 || parts[1] < 0
                || parts.Length != 2 + parts[1] + 6) { continue; }
            var mac = MacAt(parts, parts.Length - 6);
            if (mac == null) { continue; }
            // Each SSID index component becomes one character by its numeric value.
            var ssid = new string(parts.Skip(2).Take(parts[1]).Select(p => (char)p).ToArray());
            stations.Add(new(mac, Dbm(Get(row, 3)), null, "Cisco IOS")
            {
                Interface = Interface(parts[0], interfaces),
                Ssid = ssid.Length > 0 ? ssid : null,
                Connected = Get(row, 2)?.Number is > 0 and var s ? TimeSpan.FromSeconds(s) : null,
            });
        }
        // A 13-part BSSID index holds the AP MAC at 0–5 and the BSSID at 7–12; this maps BSSID to
        // that AP MAC, the first row winning per BSSID.
        var arubaAps = Rows(values, ArubaBssid)
            .Select(r => Parts(r.Key)).Where(p => p != null && p.Length == 13)
            .Select(p => (Bssid: MacAt(p, 7), Name: MacAt(p, 0)))
            .GroupBy(x => x.Bssid).ToDictionary(g => g.Key!, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
        // AP rows keyed by the MAC at the start of their index, compared case-insensitively.
        var apRows = Rows(values, ArubaAp).Where(r => MacAt(Parts(r.Key), 0) != null)
            .ToDictionary(r => MacAt(Parts(r.Key), 0)!, r => r.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, row) in Rows(values, ArubaStation))
        {
            var mac = MacAt(Parts(key), 0);
            if (mac == null) { continue; }
            var bssid = MacOf(Get(row, 2));
            // Without a BSSID mapping, the BSSID itself is used, both as ApMac and as the key into
            // apRows.
            var name = bssid != null ? arubaAps.GetValueOrDefault(bssid) ?? bssid : null;
            var apRow = name != null ? apRows.GetValueOrDefault(name) : null;
            // Aruba rows supply no signal, only SNR from column 14.
            stations.Add(new(mac, null, Snr(Get(row, 14)), "Aruba")
            {
                ApMac = name, ApName = apRow != null ? TextOf(Get(apRow, 3)) : null,
                ApIp = apRow != null ? IpOf(Get(apRow, 2)) : null,
                Channel = IntOf(Get(row, 6)), Ssid = TextOf(Get(row, 12)),
                Connected = Ticks(Get(row, 15)),
            });
        }
        // Instant APs keyed by their IP text; rows without an IP are dropped and the first AP wins
        // per IP.
        var instantAps = Rows(values, InstantAp)
            .Select(r => (Ip: IpOf(Get(r.Value, 3)), Name: TextOf(Get(r.Value, 2)), Mac: MacAt(Parts(r.Key), 0)))
            .Where(a => a.Ip != null).GroupBy(a => a.Ip).ToDictionary(g => g.Key!, g => g.First());
        foreach (var (key, row) in Rows(values, InstantClient))
        {
            var mac = MacAt(Parts(key), 0);
            if (mac == null) { continue; }
            var apIp = IpOf(Get(row, 4));
            // With no matching AP, the default tuple leaves ApName and ApMac null.
            var ap = apIp != null && instantAps.TryGetValue(apIp, out var a) ? a : default;
            stations.Add(new(mac, null, Snr(Get(row, 7)), "Aruba Instant")
            {
                ApIp = apIp, ApName = ap.Name, ApMac = ap.Mac,
                Ip = IpOf(Get(row, 3)), User = TextOf(Get(row, 5)),
                TxMbps = Mbps(Get(row, 11)), RxMbps = Mbps(Get(row, 15)),
                Connected = Ticks(Get(row, 16)),
            });
        }
        // Ruckus AP rows keyed by AP MAC for the station join on column 2.
        var ruckusAps = Rows(values, RuckusAp).Where(r => MacAt(Parts(r.Key), 0) != null)
            .ToDictionary(r => MacAt(Parts(r.Key), 0)!, r => r.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, row) in Rows(values, RuckusStation))
        {
            var mac = MacAt(Parts(key), 0);
            if (mac == null) { continue; }
            var apMac = MacOf(Get(row, 2));
            var apRow = apMac != null ? ruckusAps.GetValueOrDefault(apMac) : null;
            // SNR prefers column 21 and falls back to column 9 when 21 is missing or outside 1–99.
            stations.Add(new(mac, Dbm(Get(row, 81)), Snr(Get(row, 21)) ?? Snr(Get(row, 9)), "Ruckus")
            {
                ApMac = apMac, ApName = apRow != null ? TextOf(Get(apRow, 2)) : null,
                ApIp = apRow != null ? IpOf(Get(apRow, 10)) : null,
                Ssid = TextOf(Get(row, 4)), User = TextOf(Get(row, 5)),
                Channel = IntOf(Get(row, 7)) is > 0 and var ch ? ch : null,
                Ip = IpOf(Get(row, 8)), Connected = Ticks(Get(row, 15)),
            });
        }

        // Maps AP name in column 3 to the column-6 value, case-insensitively and first row
        // winning; WLANs later report it as Stations.
        var radios = Rows(values, UnifiRadio)
            .Select(r => (Ap: TextOf(Get(r.Value, 3)), Channel: IntOf(Get(r.Value, 6))))
            .Where(r => r.Ap != null)
            .GroupBy(r => r.Ap).ToDictionary(g => g.Key!, g => g.First().Channel, StringComparer.OrdinalIgnoreCase);
        var wlans = new List<SnmpWlan>();
        // VAPs are ordered by the first index component; an index that is empty or not all
        // integers sorts as 0.
        foreach (var (key, row) in Rows(values, UnifiVap).OrderBy(r =>
            Parts(r.Key) is { } p && p.Length > 0 ? p[0] : 0))
        {
            // Column 9 is both the WLAN's Radio text and the key into radios.
            var ap = TextOf(Get(row, 9));
            wlans.Add(new(
                Ssid: TextOf(Get(row, 6)) ?? "", Bssid: MacOf(Get(row, 2)), Radio: ap ?? "",
                Channel: IntOf(Get(row, 4)) is > 0 and var ch ? ch : null, TxPower: null,
                Ccq: IntOf(Get(row, 21)), Utilization: IntOf(Get(row, 3)), RxErrors: 0, TxErrors: 0,
                TxRetries: Get(row, 13)?.Number ?? 0,
                Up: Get(row, 22) is not { Number: 2 },
                Stations: ap != null ? radios.GetValueOrDefault(ap) : null));
        }

        // Keeps the first station for each (Mac, ApMac, ApName), so a client seen twice through
        // the same AP is listed once.
        return ([.. stations.DistinctBy(s => (s.Mac, s.ApMac, s.ApName))], wlans);
    }

    /// <summary>Rows of one table: index → column → value.</summary>
    static Dictionary<string, Dictionary<int, SnmpValue>> Rows(IReadOnlyList<SnmpValue> values, string entry)
    {
        // E.g. entry "E" and OID "E.3.0.12.41.171.205.239.5" give column 3 at index
        // "0.12.41.171.205.239.5"; a later value for the same cell overwrites an earlier one.
        var rows = new Dictionary<string, Dictionary<int, SnmpValue>>(StringComparer.Ordinal);
        foreach (var v in values)
        {
            // The trailing dot keeps an entry from matching a longer sibling OID that merely
            // shares its prefix.
            if (!v.Oid.StartsWith(entry + ".", StringComparison.Ordinal)) { continue; }
            var rest = v.Oid[(entry.Length + 1)..];
            var dot = rest.IndexOf('.');
            // Skips OIDs with no index after the column or with a non-numeric column.
            if (dot <= 0 || !int.TryParse(rest[..dot], out var col)) { continue; }
            var index = rest[(dot + 1)..];
            if (!rows.TryGetValue(index, out var row)) { rows[index] = row = []; }
            row[col] = v;
        }
        return rows;
    }

    /// <summary>Index components as integers; null if any part is not one.</summary>
    static int[]? Parts(string index)
    {
        // An empty index splits into one empty part and yields null.
        var parts = index.Split('.');
        var ints = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out ints[i])) { return null; }
        }
        return ints;
    }

    /// <summary>Six index octets at an offset as colon-form MAC.</summary>
    static string? MacAt(int[]? parts, int offset) =>
        parts != null && parts.Length >= offset + 6 && parts.Skip(offset).Take(6).All(p => p is >= 0 and <= 255)
            ? string.Join(":", parts.Skip(offset).Take(6).Select(p => p.ToString("X2"))) : null;

    /// <summary>
    /// Only exactly six raw bytes count as a MAC; all zeros is treated as absent.
    /// </summary>
    static string? MacOf(SnmpValue? value) =>
        value?.Raw is { Length: 6 } raw && raw.Any(b => b != 0) ? LinkLayerDiscovery.Mac(raw) : null;

    static string? IpOf(SnmpValue? value) =>
        value?.Raw is { Length: 4 } raw && raw.Any(b => b != 0) ? new IPAddress(raw).ToString() : null;

    /// <summary>Drops control characters and surrounding spaces: fields arrive
    /// space-padded and vendors disagree about NULs.</summary>
    static string? TextOf(SnmpValue? value)
    {
        // Text left empty after cleaning becomes null, so blank fields never appear as "".
        var text = value?.Text == null ? null : new string(value.Text.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return text is { Length: > 0 } ? text : null;
    }

    /// <summary>
    /// Numbers that do not fit in an int yield null instead of wrapping.
    /// </summary>
    static int? IntOf(SnmpValue? value) =>
        value?.Number is >= int.MinValue and <= int.MaxValue and var n ? (int)n : null;

    /// <summary>Time columns count hundredths of a second.</summary>
    static TimeSpan? Ticks(SnmpValue? value) =>
        value?.Number is > 0 and var t ? TimeSpan.FromMilliseconds(t * 10) : null;

    /// <summary>Rates in bits per second, as whole Mbps.</summary>
    static long? BitsToMbps(SnmpValue? value) => value?.Number is > 0 and var r ? r / 1000000 : null;

    static long? Mbps(SnmpValue? value) => value?.Number is > 0 and var r ? r : null;

    /// <summary>
    /// Accepts only -127 through -1; 0 and positive readings are treated as unreported.
    /// </summary>
    static int? Dbm(SnmpValue? value) => IntOf(value) is < 0 and > -128 and var dbm ? dbm : null;

    /// <summary>
    /// Accepts only 1 through 99.
    /// </summary>
    static int? Snr(SnmpValue? value) => IntOf(value) is > 0 and < 100 and var snr ? snr : null;

    /// <summary>Name of the interface with the given index, if it has one.</summary>
    static string? Interface(int? index, IReadOnlyDictionary<int, SnmpInterface> interfaces) =>
        index is int i && interfaces.TryGetValue(i, out var iface) && iface.Name.Length > 0 ? iface.Name : null;

    /// <summary>
    /// A column the row lacks yields null, which every converter above passes through as null.
    /// </summary>
    static SnmpValue? Get(Dictionary<int, SnmpValue> row, int column) => row.GetValueOrDefault(column);
}
