/*
 * Tests the Windows readers that turn native IP Helper and WLAN buffers into snapshot records,
 * using byte arrays built to those APIs' layouts instead of live calls. Table and SockAddr write
 * MIB tables and SOCKADDR_INET values at given offsets, and each test's Row lambdas fill the
 * fields its reader needs. Routes, neighbours, the connected-WLAN list, connection attributes and
 * the BSS scan are each parsed from their own buffer and checked against the expected records.
 */
using System.Text;
using Xunit;

namespace RENDAREN.Network.Tests;

/// <summary>The Windows readers' mapping of the native rows into the snapshot records, fed from bytes in the APIs' layout.</summary>
public sealed class WindowsCaptureTests
{
    /// <summary>A MIB table: NumEntries, then the rows from offset 8.</summary>
    static byte[] Table(int rowSize, params Action<byte[], int>[] rows)
    {
        // Rows start at offset 8: a four-byte count, then four unused bytes before the first row.
        var table = new byte[8 + rows.Length * rowSize];
        BitConverter.GetBytes(rows.Length).CopyTo(table, 0);
        // Each row writer gets the whole buffer and its row's start, for example 8, 112 and 216
        // for three 104-byte rows.
        for (int i = 0; i < rows.Length; i++) rows[i](table, 8 + i * rowSize);
        return table;
    }

    /// <summary>A SOCKADDR_INET: AF_INET with the address at 4, AF_INET6 with it at 8 and the scope at 24.</summary>
    static void SockAddr(byte[] b, int at, string address, uint scope = 0)
    {
        var ip = System.Net.IPAddress.Parse(address).GetAddressBytes();
        // Writes the address family: 2 for IPv4, and 23, the Windows value of AF_INET6, for IPv6.
        BitConverter.GetBytes((ushort)(ip.Length == 4 ? 2 : 23)).CopyTo(b, at);
        ip.CopyTo(b, at + (ip.Length == 4 ? 4 : 8));
        // Only IPv6 addresses get a scope id; IPv4 rows keep zeros there.
        if (ip.Length == 16) BitConverter.GetBytes(scope).CopyTo(b, at + 24);
    }

    static void Put(byte[] b, int at, int value) => BitConverter.GetBytes(value).CopyTo(b, at);

    [Fact]
    public void Route_rows_become_routes_with_prefix_next_hop_and_metric()
    {
        Action<byte[], int> Row(int index, string prefix, byte length, string hop, int metric) => (b, at) =>
        {
            // Route row fields: interface index at 8, destination prefix at 12, prefix length at
            // 40, next hop at 44, metric at 84.
            Put(b, at + 8, index); SockAddr(b, at + 12, prefix); b[at + 40] = length; SockAddr(b, at + 44, hop); Put(b, at + 84, metric);
        };

        // One IPv4 default route and one IPv6 route with an unspecified next hop.
        var routes = WindowsCapture.Routes(Table(104, Row(12, "0.0.0.0", 0, "192.168.1.1", 25), Row(7, "fd00::", 64, "::", 256)));

        Assert.Equal([new NetworkRoute(12, "0.0.0.0/0", "192.168.1.1", 25), new NetworkRoute(7, "fd00::/64", "::", 256)], routes);
    }

    [Fact]
    public void Neighbour_rows_keep_devices_with_a_mac_and_their_state()
    {
        Action<byte[], int> Row(string address, uint scope, byte[] mac, int index, NeighborState state) => (b, at) =>
        {
            // Neighbour row fields: address at 0, interface index at 28, MAC bytes at 40, MAC
            // length at 72, state at 76.
            SockAddr(b, at, address, scope); Put(b, at + 28, index); mac.CopyTo(b, at + 40); Put(b, at + 72, mac.Length); Put(b, at + 76, (int)state);
        };

        // Four rows: a reachable IPv4 router, an IPv4 multicast group, a row with an all-zero MAC,
        // and a link-local IPv6 neighbour with scope 12.
        var neighbors = WindowsCapture.Neighbors(Table(88,
            Row("192.168.1.1", 0, [0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E], 12, NeighborState.Reachable),
            Row("224.0.0.22", 0, [0x01, 0x00, 0x5E, 0x00, 0x00, 0x16], 12, NeighborState.Permanent),
            Row("192.168.1.9", 0, new byte[6], 12, NeighborState.Unreachable),
            Row("fe80::1", 12, [0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5F], 12, NeighborState.Stale)));

        // Only the router and the IPv6 neighbour survive. MACs come back lower case with colons,
        // an IPv6 scope is added as "%12", and the source is "arp" for IPv4 and "ndp" for IPv6.
        Assert.Equal([new NeighborObservation("192.168.1.1", "00:1a:2b:3c:4d:5e", 12, NeighborState.Reachable, "arp"),
            new NeighborObservation("fe80::1%12", "00:1a:2b:3c:4d:5f", 12, NeighborState.Stale, "ndp")], neighbors);
    }

    [Fact]
    public void Wlan_connection_and_scan_become_the_adapters_link()
    {
        var id = Guid.NewGuid();
        // The interface list has an 8-byte header (count, then current index), then 532-byte
        // entries: a GUID, a 512-byte UTF-16 description, and a state at 528.
        var list = new byte[8 + 2 * 532];
        Put(list, 0, 2);
        id.ToByteArray().CopyTo(list, 8);
        Encoding.Unicode.GetBytes("Wi-Fi adapter").CopyTo(list, 8 + 16);
        // State 1 marks the first adapter as connected; the second keeps 0, so Connected must
        // return only the first.
        Put(list, 8 + 528, 1);
        Guid.NewGuid().ToByteArray().CopyTo(list, 8 + 532); // a second adapter, disconnected (state 0)
        // WLAN_CONNECTION_ATTRIBUTES: SSID at 520, BSSID 560, PHY 568, quality 576, rates 580/584, auth 596, cipher 600.
        var connection = new byte[604];
        Put(connection, 520, 4); Encoding.UTF8.GetBytes("Home").CopyTo(connection, 524);
        new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x01 }.CopyTo(connection, 560);
        Put(connection, 568, 10); Put(connection, 576, 80); Put(connection, 580, 866_700); Put(connection, 584, 573_500);
        Put(connection, 596, 7); Put(connection, 600, 4);
        // WLAN_BSS_LIST: entries of 360 bytes from 8; BSSID at 40, RSSI 56, link quality 60, centre frequency (kHz) 92.
        var bss = new byte[8 + 2 * 360];
        // The BSS list header has its entry count at 4.
        Put(bss, 4, 2);
        foreach (var (at, last, rssi, khz) in new[] { (8, 0x01, -55, 5_180_000), (368, 0x02, -70, 2_412_000) })
        {
            Put(bss, at, 4); Encoding.UTF8.GetBytes("Home").CopyTo(bss, at + 4);
            new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, (byte)last }.CopyTo(bss, at + 40);
            // Link quality is written as 2 × (RSSI + 100), so −55 dBm gives 90 and −70 dBm gives
            // 60; the frequency is in kHz.
            Put(bss, at + 56, rssi); Put(bss, at + 60, 2 * (rssi + 100)); Put(bss, at + 92, khz);
        }

        // Connected returns each connected adapter's GUID and description, and Link combines them
        // with the connection and scan buffers.
        var (adapter, description) = Assert.Single(WindowsWifiLinks.Connected(list));
        var link = WindowsWifiLinks.Link(adapter, description, connection, bss);

        // The PHY, quality and rate fields come back as written. The frequency of the BSS matching
        // the connected BSSID, 5,180,000 kHz, becomes 5180 MHz, the 5 GHz band and channel 36.
        Assert.Equal((id, "Wi-Fi adapter", "Home", "aa:bb:cc:dd:ee:01", "802.11ax", 80, (int?)-55, 866_700L, 573_500L, 5180, "5 GHz", 36),
            (link.InterfaceId, link.InterfaceName, link.Ssid, link.Bssid, link.Phy, link.SignalQuality, link.Rssi, link.RxRateKbps, link.TxRateKbps,
                link.FrequencyMHz, link.Band, link.Channel));
        Assert.Equal(("WPA2-Personal", "CCMP"), (link.Authentication, link.Cipher));
        // Every scanned BSS is listed with its MAC in lower case, its RSSI, its quality and its
        // frequency in MHz.
        Assert.Equal([new WifiBss("Home", "aa:bb:cc:dd:ee:01", -55, 90, 5180), new WifiBss("Home", "aa:bb:cc:dd:ee:02", -70, 60, 2412)], link.Visible);
    }
}
