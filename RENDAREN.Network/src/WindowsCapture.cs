/*
 * Snapshots the local network stack through Windows native APIs. WindowsWifiLinks opens a WLAN
 * client handle and lists the interfaces; for each connected one it queries the current connection
 * and the last BSS scan. Each native buffer is copied into a byte array and freed at once, and
 * Connected and Link then read fields at fixed offsets. WindowsCapture copies the IP forward and
 * neighbour tables the same way and parses their rows. Off Windows both give empty lists.
 */
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace RENDAREN.Network;

/// <summary>The Wi-Fi links of this computer's wireless adapters.</summary>
public interface IWifi
{
    IReadOnlyList<WifiLink> Links();
}

/// <summary>
/// The Wi-Fi links of the Windows WLAN service: the current connection of each connected wireless adapter,
/// with the access points of its last scan. None off Windows or without the WLAN service.
/// </summary>
public sealed class WindowsWifiLinks : IWifi
{
    /// <summary>
    /// Byte sizes of one interface entry and one BSS entry, the query opcode for the current
    /// connection, and the BSS type that accepts any.
    /// </summary>
    const int InterfaceSize = 532, BssSize = 360, CurrentConnection = 7, AnyBss = 3;

    [DllImport("wlanapi.dll")]
    static extern int WlanOpenHandle(int clientVersion, nint reserved, out int negotiated, out nint client);

    [DllImport("wlanapi.dll")]
    static extern int WlanCloseHandle(nint client, nint reserved);

    [DllImport("wlanapi.dll")]
    static extern int WlanEnumInterfaces(nint client, nint reserved, out nint list);

    [DllImport("wlanapi.dll")]
    static extern int WlanQueryInterface(nint client, ref Guid id, int opcode, nint reserved, out int size, out nint data, nint type);

    [DllImport("wlanapi.dll")]
    static extern int WlanGetNetworkBssList(nint client, ref Guid id, nint ssid, int bssType, bool secure, nint reserved, out nint list);

    [DllImport("wlanapi.dll")]
    static extern void WlanFreeMemory(nint memory);

    public IReadOnlyList<WifiLink> Links() => OperatingSystem.IsWindows() ? Read() : [];

    static IReadOnlyList<WifiLink> Read()
    {
        // Requests client version 2; a failure to open gives no links instead of an exception.
        if (WlanOpenHandle(2, 0, out _, out var client) != 0) return [];
        // The finally closes the client handle on every path, including the early return below.
        try
        {
            if (WlanEnumInterfaces(client, 0, out var list) != 0) return [];
            var links = new List<WifiLink>();
            // The interface list has an 8-byte header whose first int is the count, so its byte
            // size is 8 plus the count times 532.
            foreach (var (id, description) in Connected(Copy(list, 8 + Marshal.ReadInt32(list) * InterfaceSize)))
            {
                // A local copy is needed because a ref argument cannot be the foreach variable.
                var guid = id;
                // An interface whose connection query fails is skipped.
                if (WlanQueryInterface(client, ref guid, CurrentConnection, 0, out var size, out var data, 0) != 0) continue;
                var connection = Copy(data, size);
                // The BSS list starts with its own total size in bytes; if the scan query fails, 8
                // zero bytes stand in, so Link reads a count of 0 and finds no visible networks.
                var bss = WlanGetNetworkBssList(client, ref guid, 0, AnyBss, false, 0, out var scan) == 0
                    ? Copy(scan, Marshal.ReadInt32(scan)) : new byte[8];
                links.Add(Link(id, description, connection, bss));
            }
            return links;
        }
        finally { WlanCloseHandle(client, 0); }
    }

    /// <summary>Copies memory the WLAN API handed out, then frees it.</summary>
    static byte[] Copy(nint memory, int size)
    {
        // Each pointer must come from the WLAN API and be passed here only once, because it is
        // freed right after the copy.
        var bytes = new byte[size];
        Marshal.Copy(memory, bytes, 0, size);
        WlanFreeMemory(memory);
        return bytes;
    }

    /// <summary>The connected adapters of a WLAN_INTERFACE_INFO_LIST: id and description.</summary>
    internal static IReadOnlyList<(Guid Id, string Description)> Connected(byte[] list) =>
        [.. Enumerable.Range(0, BitConverter.ToInt32(list, 0)).Select(i => 8 + i * InterfaceSize)
            .Where(at => BitConverter.ToInt32(list, at + 528) == 1) // wlan_interface_state_connected
            .Select(at => (new Guid(list.AsSpan(at, 16).ToArray()), Encoding.Unicode.GetString(list, at + 16, 512).Split('\0')[0]))];

    /// <summary>A link from WLAN_CONNECTION_ATTRIBUTES and the adapter's WLAN_BSS_LIST.</summary>
    internal static WifiLink Link(Guid id, string description, byte[] connection, byte[] bssList)
    {
        // Entries follow an 8-byte header whose count is at offset 4; the value at +92 is divided
        // by 1000, e.g. 2437000 becomes 2437 MHz.
        var visible = Enumerable.Range(0, BitConverter.ToInt32(bssList, 4)).Select(i => 8 + i * BssSize)
            .Select(at => new WifiBss(Ssid(bssList, at), Mac(bssList, at + 40), BitConverter.ToInt32(bssList, at + 56),
                BitConverter.ToInt32(bssList, at + 60), BitConverter.ToInt32(bssList, at + 92) / 1000)).ToArray();
        var bssid = Mac(connection, 560);
        // RSSI and frequency come only from the scan entry with the same BSSID; when the joined
        // BSS is missing from the scan they are null and 0.
        var joined = visible.FirstOrDefault(b => b.Bssid == bssid);
        // Values outside 0..11 map to empty strings instead of indexing past the name tables.
        int phy = BitConverter.ToInt32(connection, 568), auth = BitConverter.ToInt32(connection, 596);
        return new WifiLink(id, description, Ssid(connection, 520), bssid,
            phy is >= 0 and < 12 ? Phys[phy] : "",
            BitConverter.ToInt32(connection, 576), joined?.Rssi,
            BitConverter.ToUInt32(connection, 580), BitConverter.ToUInt32(connection, 584), joined?.FrequencyMHz ?? 0,
            auth is >= 0 and < 12 ? Authentications[auth] : "",
            BitConverter.ToInt32(connection, 600) switch
            {
                0 => "None", 1 => "WEP-40", 2 => "TKIP", 4 => "CCMP", 5 => "WEP-104", 8 => "GCMP",
                9 => "GCMP-256", 10 => "CCMP-256", 0x100 => "Group", 0x101 => "WEP", _ => "",
            },
            visible);
    }

    /// <summary>
    /// Indexed by the PHY type value read from the connection, so the order of entries matters.
    /// </summary>
    static readonly string[] Phys = ["", "FHSS", "DSSS", "IR", "802.11a", "802.11b", "802.11g", "802.11n", "802.11ac", "802.11ad", "802.11ax", "802.11be"];

    static readonly string[] Authentications = ["", "Open", "Shared key", "WPA-Enterprise", "WPA-Personal", "WPA-None",
        "WPA2-Enterprise", "WPA2-Personal", "WPA3-Enterprise 192-bit", "WPA3-Personal", "OWE", "WPA3-Enterprise"];

    /// <summary>A DOT11_SSID: length, then up to 32 bytes.</summary>
    static string Ssid(byte[] b, int at) => Encoding.UTF8.GetString(b, at + 4, BitConverter.ToInt32(b, at));

    /// <summary>
    /// Empty string when the six bytes do not form a reportable MAC.
    /// </summary>
    static string Mac(byte[] b, int at) => TopologyObservations.Mac(LinkLayerDiscovery.Mac(b.AsSpan(at, 6))) ?? "";
}

/// <summary>
/// The local network stack as one snapshot. Adapters come from System.Net.NetworkInformation; on Windows the
/// route and neighbour tables come from GetIpForwardTable2 and GetIpNetTable2.
/// </summary>
public static class WindowsCapture
{
    /// <summary>
    /// Row sizes of the two MIB tables; NotFound is the error code that is treated as an empty
    /// table.
    /// </summary>
    const int RouteSize = 104, NeighborSize = 88, NotFound = 1168;

    delegate int TableReader(ushort family, out nint table);

    [DllImport("iphlpapi.dll")]
    static extern int GetIpForwardTable2(ushort family, out nint table);

    [DllImport("iphlpapi.dll")]
    static extern int GetIpNetTable2(ushort family, out nint table);

    [DllImport("iphlpapi.dll")]
    static extern void FreeMibTable(nint table);

    /// <summary>
    /// Off Windows, routes and neighbours are empty lists and only adapters and Wi-Fi links are
    /// read; the empty dictionary is passed on both paths.
    /// </summary>
    public static LocalSnapshot Local(IWifi wifi) => OperatingSystem.IsWindows()
        ? new(NetworkAdapterInfo.Capture(), Routes(Table(GetIpForwardTable2, RouteSize)), Neighbors(Table(GetIpNetTable2, NeighborSize)),
            wifi.Links(), new Dictionary<string, bool>())
        : new(NetworkAdapterInfo.Capture(), [], [], wifi.Links(), new Dictionary<string, bool>());

    /// <summary>Both address families of a MIB table, copied out and freed.</summary>
    static byte[] Table(TableReader read, int rowSize)
    {
        // Family 0 asks for IPv4 and IPv6 rows together.
        int error = read(0, out var table);
        // Eight zero bytes give a row count of 0 in Rows.
        if (error == NotFound) return new byte[8];
        // Any other error throws before a table is held, so FreeMibTable runs only for a table
        // that was handed out.
        if (error != 0) throw new Win32Exception(error);
        try
        {
            // Rows follow an 8-byte header whose first int is the row count.
            var bytes = new byte[8 + Marshal.ReadInt32(table) * rowSize];
            Marshal.Copy(table, bytes, 0, bytes.Length);
            return bytes;
        }
        finally { FreeMibTable(table); }
    }

    /// <summary>
    /// Yields the byte offset of each row, e.g. 8, 112 and 216 for the first three routes.
    /// </summary>
    static IEnumerable<int> Rows(byte[] table, int rowSize) =>
        Enumerable.Range(0, BitConverter.ToInt32(table, 0)).Select(i => 8 + i * rowSize);

    /// <summary>The routes of a MIB_IPFORWARD_TABLE2.</summary>
    internal static IReadOnlyList<NetworkRoute> Routes(byte[] table) =>
        [.. Rows(table, RouteSize).Select(at => new NetworkRoute(BitConverter.ToInt32(table, at + 8),
            Address(table, at + 12) + "/" + table[at + 40], Address(table, at + 44), BitConverter.ToInt32(table, at + 84)))];

    /// <summary>The neighbours of a MIB_IPNET_TABLE2 that have a device's MAC address (no group or empty ones).</summary>
    internal static IReadOnlyList<NeighborObservation> Neighbors(byte[] table) =>
        [.. Rows(table, NeighborSize)
            .Select(at => new NeighborObservation(Address(table, at),
                TopologyObservations.Mac(LinkLayerDiscovery.Mac(table.AsSpan(at + 40, BitConverter.ToInt32(table, at + 72)))),
                BitConverter.ToInt32(table, at + 28), (NeighborState)BitConverter.ToInt32(table, at + 76),
                BitConverter.ToUInt16(table, at) == 23 ? "ndp" : "arp"))
            .Where(n => n.Mac is { } mac && !TopologyObservations.IsGroupAddress(mac))];

    /// <summary>A SOCKADDR_INET: AF_INET (2) holds the address at 4, AF_INET6 (23) at 8 with the scope at 24.</summary>
    static string Address(byte[] b, int at) => BitConverter.ToUInt16(b, at) == 23
        ? new IPAddress(b.AsSpan(at + 8, 16).ToArray(), BitConverter.ToUInt32(b, at + 24)).ToString()
        : new IPAddress(b.AsSpan(at + 4, 4).ToArray()).ToString();
}
