/*
 * Reads a RouterOS device's tables, by REST or by its API, and turns them into discovered devices:
 * the router itself first, then its neighbours and clients. ReadAsync fills a map from table path
 * to rows of string fields, then resolves the host to an address and hands both to Parse. Parse
 * can also be called directly with prepared tables. Parse deduplicates devices by MAC in a fixed
 * order: MNDP/LLDP/CDP neighbours, then Wi-Fi registrations, then bridge hosts, then leftover ARP
 * entries. Each device is claimed by the first source that reports its MAC.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using static RENDAREN.Network.NetworkTopology;

namespace RENDAREN.Network;

/// <summary>Reads a RouterOS device itself: by REST over HTTPS on port 443, or by the API on port 8728,
/// or on port 8729 with TLS.</summary>
internal static class MikroTikAccess
{
    /// <summary>
    /// Used both as the source label of every device and as the platform value that marks a
    /// neighbour as a RouterOS device.
    /// </summary>
    public const string Source = "MikroTik";
    /// <summary>
    /// The order matters: in REST mode the first entry, identity, is the only table whose failure
    /// is always fatal.
    /// </summary>
    internal static readonly string[] Tables =
    [
        "/system/identity", "/system/resource", "/system/routerboard", "/ip/address", "/interface",
        "/ip/neighbor", "/interface/bridge/host", "/ip/arp", "/ip/dhcp-server/lease",
        "/interface/wireless/registration-table", "/interface/wifi/registration-table", "/caps-man/registration-table",
    ];

    internal static async Task<IReadOnlyList<DiscoveredDevice>> ReadAsync(AccessSession session, CancellationToken token)
    {
        // An empty or absent method means REST; any value other than "rest" or "api-ssl" uses the
        // plain API on 8728.
        var scheme = session.Access.Method is { Length: > 0 } method ? method : "rest";
        var tables = new Dictionary<string, IReadOnlyList<Dictionary<string, string>>>();
        string host;
        if (scheme == "rest")
        {
            var endpoint = session.Base(443, null, "https");
            host = endpoint.Host;
            HttpClient http = session.Http(endpoint);
            // Credentials go as an HTTP Basic header on every request, so the user and secret are
            // joined with a colon and Base64-encoded.
            var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes(session.Access.User + ":" + session.Access.Secret));
            foreach (var table in Tables)
                try
                {
                    // Each table is read as "/rest" followed by the table path, for example
                    // /rest/ip/arp.
                    var answer = await session.GetJsonAsync(http, "/rest" + table, token, r => r.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic));
                    tables[table] = Rows(answer);
                }
                catch (AccessException rest) when (rest.Message != DiscoveryStrings.Access_Denied && table != Tables[0]) { }
        }
        else
        {
            var tls = scheme == "api-ssl";
            // Unlike REST, the API path never throws on a missing table: a fault is logged as a
            // step and the table is left out of the map.
            var endpoint = session.Base(tls ? 8729 : 8728, null, "http");
            host = endpoint.Host;
            using var api = new RouterOsApi();
            await api.ConnectAsync(session, host, endpoint.Port, tls, token);
            session.Step($"API {host}:{endpoint.Port}" + (tls ? " (TLS)" : ""));
            await api.LoginAsync(session.Access.User, session.Access.Secret, token);
            foreach (var table in Tables)
            {
                var (rows, fault) = await api.QueryAsync(table + "/print", token);
                session.Step(table + "/print → " + (fault ?? rows.Count.ToString(CultureInfo.InvariantCulture)));
                if (fault == null) tables[table] = rows;
            }
        }
        // A bracketed IPv6 literal such as [fe80::1] is unwrapped first. A name resolves to its
        // first IPv4 address, falling back to the name itself, so Parse can match it against
        // /ip/address.
        var resolved = IPAddress.TryParse(host.Trim('[', ']'), out var literal) ? literal.ToString()
            : (await Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork, token)).FirstOrDefault()?.ToString() ?? host;
        return Parse(resolved, tables);
    }

    /// <summary>
    /// An array gives one row per element, a single object gives one row, and anything else gives
    /// none, capped at 5000 rows. Only scalar fields are kept: strings as-is, numbers and booleans
    /// as raw JSON text, so true becomes "true".
    /// </summary>
    private static IReadOnlyList<Dictionary<string, string>> Rows(JsonElement answer) => (answer.ValueKind == JsonValueKind.Array ? answer.EnumerateArray().ToArray()
        : answer.ValueKind == JsonValueKind.Object ? new[] { answer } : []).Take(5000)
        .Select(item => item.EnumerateObject().Where(p => p.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False).ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.GetRawText())).ToArray();
    /// <summary>
    /// Treats missing, empty, over 255 characters or control-character values alike as null, so
    /// every later lookup only sees short printable text.
    /// </summary>
    private static string? Get(Dictionary<string, string>? row, string key) => row != null && row.TryGetValue(key, out var value) && value.Length > 0 && value.Length <= 255 && !value.Any(char.IsControl) ? value : null;
    /// <summary>RouterOS tables into the device itself and its L2 neighborhood
    /// (`/ip/neighbor`, `/interface/bridge/host`, `/ip/arp`, `/ip/dhcp-server/lease`, Wi-Fi clients). Missing tables or
    /// empty lists are skipped without a trace, so that even an old REST server without CAPsMAN and `/interface/wifi` produces a card.</summary>
    internal static IReadOnlyList<DiscoveredDevice> Parse(string address, IReadOnlyDictionary<string, IReadOnlyList<Dictionary<string, string>>> tables)
    {
        IReadOnlyList<Dictionary<string, string>> Table(string name) => tables.TryGetValue(name, out var r) ? r : Array.Empty<Dictionary<string, string>>();
        var identity = Table("/system/identity").FirstOrDefault();
        var resource = Table("/system/resource").FirstOrDefault();
        var hardware = Table("/system/routerboard").FirstOrDefault();
        // Interfaces are keyed by name; if two rows share a name, the first one wins.
        var interfaces = Table("/interface").Where(i => Get(i, "name") != null).GroupBy(i => Get(i, "name")!).ToDictionary(g => g.Key, g => g.First());
        var addresses = Table("/ip/address").FirstOrDefault(a => Get(a, "address")?.Split('/')[0] == address);
        var addressInterface = addresses != null ? Get(addresses, "interface") : null;
        // Prefers the MAC of the interface carrying the queried address. Otherwise it takes the
        // first ether interface with a valid MAC, and null if there is none.
        var mac = (addressInterface != null && interfaces.TryGetValue(addressInterface, out var addressEntry) ? DiscoveredDevices.Mac(Get(addressEntry, "mac-address")) : null)
            ?? interfaces.Values.Select(i => Get(i, "type") == "ether" ? DiscoveredDevices.Mac(Get(i, "mac-address")) : null).FirstOrDefault(x => x != null);
        // All of the router's own MACs seed the found set, so its ports never show up as separate
        // devices.
        var own = interfaces.Values.Select(i => DiscoveredDevices.Mac(Get(i, "mac-address"))).OfType<string>().ToHashSet();
        var model = Get(hardware, "model") ?? Get(resource, "board-name");

        var facts = new List<TopologyFact>();
        if (Get(resource, "uptime") is { } uptime) facts.Add(new TopologyFact(DiscoveryStrings.Fact_Uptime, uptime));
        if (Get(resource, "architecture-name") is { } architecture) facts.Add(new TopologyFact("RouterOS", architecture));
        var result = new List<DiscoveredDevice>
        {
            new(Source, address, Get(identity, "name"), model, Get(resource, "version") is { } v ? "RouterOS " + v : null,
                Get(hardware, "serial-number"), DiscoveredDevices.FormattedMac(mac), Table("/ip/address").Select(a => Get(a, "address")?.Split('/')[0]).OfType<string>().ToArray(),
                MndpDiscovery.Kind(model), Source, facts),
        };

        var neighborById = Table("/ip/arp").Where(a => DiscoveredDevices.Mac(Get(a, "mac-address")) != null).GroupBy(a => DiscoveredDevices.Mac(Get(a, "mac-address"))!).ToDictionary(g => g.Key, g => g.First());
        var leaseById = Table("/ip/dhcp-server/lease").Where(l => DiscoveredDevices.Mac(Get(l, "mac-address")) != null).GroupBy(l => DiscoveredDevices.Mac(Get(l, "mac-address"))!).ToDictionary(g => g.Key, g => g.First());
        // The ARP address is tried before the DHCP lease address; the host name comes from the
        // lease's host-name, then its comment.
        string? AddressOf(string id) => Get(neighborById.GetValueOrDefault(id), "address") ?? Get(leaseById.GetValueOrDefault(id), "address");
        string? HostName(string id) => Get(leaseById.GetValueOrDefault(id), "host-name") ?? Get(leaseById.GetValueOrDefault(id), "comment");
        var found = new HashSet<string>(own);
        // Ports on which a discovery-protocol neighbour was seen; bridge hosts learned on these
        // ports are left out below.
        var usedPorts = new HashSet<string>();

        foreach (var n in Table("/ip/neighbor"))
        {
            var id = DiscoveredDevices.Mac(Get(n, "mac-address"));
            // A neighbour without a valid MAC, or already seen, is dropped, which also drops
            // neighbours reporting one of the router's own MACs.
            if (id == null || !found.Add(id)) continue;
            var port = KnownPort(Get(n, "interface"));
            if (port != null) usedPorts.Add(port);
            var caps = Get(n, "system-caps-enabled") ?? Get(n, "system-caps") ?? "";
            // A RouterOS neighbour gets its kind from its board. Others are classed by capability
            // text in the order router, bridge, wlan, phone, so "bridge,router" becomes a gateway.
            TopologyKind? kind = Get(n, "platform") == Source ? MndpDiscovery.Kind(Get(n, "board"))
                : caps.Contains("router") ? TopologyKind.Gateway : caps.Contains("bridge") ? TopologyKind.Switch
                : caps.Contains("wlan") ? TopologyKind.AccessPoint : caps.Contains("phone") || caps.Contains("telephone") ? TopologyKind.Phone : null;
            var discovered = Get(n, "discovered-by") ?? "";
            result.Add(new DiscoveredDevice(Source, Get(n, "address4") ?? Get(n, "address") ?? AddressOf(id),
                Get(n, "identity"), Get(n, "board"), Get(n, "version") is { } version ? Get(n, "platform") + " " + version : null,
                null, NetworkTopology.FormatMac(id), null, kind, null, discovered.Length > 0 ? new[] { new TopologyFact(DiscoveryStrings.Found_Neighbor, discovered.ToUpperInvariant()) } : null,
                port != null ? new DiscoveredUplink(mac ?? address, port, 0, false, null, null, null, discovered.Contains("lldp") || discovered.Contains("cdp"), Get(n, "interface-name"), null, true) : null));
        }
        // The three wireless stacks name the signal field differently; each falls back to plain
        // "signal".
        foreach (var (table, rssiName) in new[] { ("/interface/wireless/registration-table", "signal-strength"), ("/interface/wifi/registration-table", "signal"), ("/caps-man/registration-table", "rx-signal") })
            foreach (var r in Table(table))
            {
                // Rows flagged as access points are skipped.
                if (Get(r, "ap") == "true") continue;
                var id = DiscoveredDevices.Mac(Get(r, "mac-address"));
                if (id == null || !found.Add(id)) continue;
                result.Add(new DiscoveredDevice(Source, AddressOf(id), HostName(id), Mac: NetworkTopology.FormatMac(id), Uplink: new DiscoveredUplink(mac ?? address,
                    KnownPort(Get(r, "interface")), Rate(Get(r, "tx-rate")) ?? 0, true, Number(Get(r, rssiName) ?? Get(r, "signal")), Get(r, "ssid"))));
            }
        foreach (var host in Table("/interface/bridge/host"))
        {
            if (Get(host, "local") == "true") continue;
            var id = DiscoveredDevices.Mac(Get(host, "mac-address"));
            // Only checks membership here; the MAC is added after the port checks, so a host
            // skipped for its port can still appear later from the ARP table.
            if (id == null || found.Contains(id)) continue;
            var port = KnownPort(Get(host, "on-interface") ?? Get(host, "interface"));
            if (port == null || usedPorts.Contains(port)) continue;
            found.Add(id);
            result.Add(new DiscoveredDevice(Source, AddressOf(id), HostName(id), Mac: NetworkTopology.FormatMac(id), Uplink: new DiscoveredUplink(mac ?? address, port)));
        }
        // Remaining ARP entries become devices with an uplink on their interface, never marked as
        // protocol-confirmed.
        foreach (var (id, neighbor) in neighborById)
        {
            if (!found.Add(id)) continue;
            result.Add(new DiscoveredDevice(Source, Get(neighbor, "address"), HostName(id), Mac: NetworkTopology.FormatMac(id),
                Uplink: new DiscoveredUplink(mac ?? address, KnownPort(Get(neighbor, "interface")), 0, false, null, null, null, false)));
        }
        return result;
    }

    /// <summary>
    /// Takes the leading signed integer, so "-67dBm" gives -67 and text without leading digits
    /// gives null.
    /// </summary>
    private static int? Number(string? text) { var match = text != null ? Regex.Match(text, @"^\s*(-?\d+)") : null; return match is { Success: true } && int.TryParse(match.Groups[1].Value, out var number) ? number : null; }
    /// <summary>`1Gbps`, `100Mbps`, `54Mbps-can/can` → Mbit/s.</summary>
    private static long? Rate(string? text)
    {
        if (text == null) return null;
        var match = Regex.Match(text, @"^\s*(\d+(?:\.\d+)?)\s*([GMk])bps", RegexOptions.IgnoreCase);
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return null;
        // Scales to Mbit/s: "1.5Gbps" gives 1500 and "500kbps" gives 0.5, which the cast truncates
        // to 0.
        var megabits = match.Groups[2].Value.ToUpperInvariant() switch { "G" => number * 1000, "K" => number / 1000, _ => number };
        return (long)megabits;
    }

    /// <summary>
    /// Keeps the first comma-separated name, trimmed, so "ether1,bridge" gives "ether1"; empty or
    /// blank input gives null.
    /// </summary>
    internal static string? KnownPort(string? name) => name?.Split(',')[0].Trim() is { Length: > 0 } result ? result : null;
}
