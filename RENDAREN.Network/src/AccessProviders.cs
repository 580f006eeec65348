/*
 * Reads two kinds of firewall gateway over HTTPS and turns their JSON replies into lists of
 * DiscoveredDevice. Each ReadAsync builds the base URI and HTTP client from the session and
 * fetches several endpoints with its own Authorization header. Failing optional endpoints are
 * skipped, but an Access_Denied error stops the read. It then resolves the gateway host to an
 * address and hands the raw JSON to a pure Parse method. Parse puts the gateway first, then adds
 * the other hosts with uplinks that point at the gateway or at equipment it manages.
 * FortiGateAccess reuses OpnSenseAccess.Resolve.
 */
using System.Net;
using System.Text.Json;

namespace RENDAREN.Network;

/// <summary>
/// Reads an OPNsense firewall's ARP table, address leases and system information over its REST API.
/// </summary>
internal static class OpnSenseAccess
{
    public const string Source = "OPNsense";

    internal static async Task<IReadOnlyList<DiscoveredDevice>> ReadAsync(AccessSession session, CancellationToken token)
    {
        var baseUri = session.Base(443, null, "https");
        var http = session.Http(baseUri);
        // The Basic credential is the UTF-8 text "user:secret" in Base64, built once and added to
        // every request made through Get.
        var basic = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(session.Access.User + ":" + session.Access.Secret));

        // Tries the paths in order and returns the first JSON reply. Any AccessException other
        // than Access_Denied is swallowed so the next path can be tried, while Access_Denied
        // escapes and fails the whole ReadAsync. Returns null when every path fails.
        async Task<JsonElement?> Get(params string[] paths)
        {
            foreach (var path in paths)
                try
                {
                    return await session.GetJsonAsync(http, path, token, request =>
                        request.Headers.TryAddWithoutValidation("Authorization", "Basic " + basic));
                }
                catch (AccessException ex) when (ex.Message != DiscoveryStrings.Access_Denied)
                {
                    // try the next path
                }
            return null;
        }

        // The ARP table is the only required view, and two spellings of its endpoint are tried. If
        // both fail, the read ends with Access_Empty instead of returning a device list.
        var arp = await Get("/api/diagnostics/interface/get_arp", "/api/diagnostics/interface/getArp")
                  ?? throw new AccessException(DiscoveryStrings.Access_Empty);

        var leases = new List<JsonElement>();
        // Each lease endpoint is queried on its own, and one that fails adds nothing. Rows from
        // all of them are concatenated in this order, so the same MAC can appear more than once
        // until Parse keeps the first.
        foreach (var path in new[] { "/api/dhcpv4/leases/search_lease", "/api/kea/leases4/search", "/api/dnsmasq/leases/search" })
        {
            var rows = await Get(path);
            if (rows is { } root) leases.AddRange(JsonFields.Items(root, "rows"));
        }

        // System information is optional. A null here only leaves the gateway's name and firmware
        // empty.
        var system = await Get("/api/diagnostics/system/system_information");
        // The resolved address must match an ARP row's "ip" text exactly for Parse to find the
        // gateway's own MAC.
        return Parse(await Resolve(baseUri.Host, token), system, arp, leases);
    }

    /// <summary>
    /// Handles a literal address, including a bracketed IPv6 host such as "[fe80::1]", without DNS.
    /// A name is resolved to IPv4 only and the first result is used. If DNS yields nothing, the
    /// host string itself is returned.
    /// </summary>
    internal static async Task<string> Resolve(string host, CancellationToken token)
    {
        if (IPAddress.TryParse(host.Trim('[', ']'), out var ip)) return ip.ToString();
        var addresses = await Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork, token);
        return addresses.FirstOrDefault()?.ToString() ?? host;
    }

    /// <summary>Combines the three OPNsense views into what is connected where.</summary>
    internal static IReadOnlyList<DiscoveredDevice> Parse(
        string address, JsonElement? system, JsonElement arp, IEnumerable<JsonElement> leases)
    {
        // Only leases with a MAC that normalizes are indexed, so every group key is non-null. When
        // several leases share a MAC, the first wins, so the dhcpv4 rows take precedence over kea,
        // and kea over dnsmasq.
        var byMac = leases
            .Where(l => DiscoveredDevices.Mac(JsonFields.Str(l, "mac", "hwaddr")) != null)
            .GroupBy(l => DiscoveredDevices.Mac(JsonFields.Str(l, "mac", "hwaddr"))!)
            .ToDictionary(g => g.Key, g => g.First());

        var rows = JsonFields.Items(arp, "rows").ToArray();

        // The gateway's own entry: the owner of the address the user typed.
        var own = rows
            .Where(r => JsonFields.Bool(r, "permanent") == true && JsonFields.Str(r, "ip") == address)
            .Select(r => JsonFields.Str(r, "mac"))
            .FirstOrDefault() is { } ownMac ? ownMac : null;

        var devices = new List<DiscoveredDevice>();
        // The gateway is always the first entry. Its Mac stays null when no permanent ARP row
        // carries the resolved address. "versions" is preferred over "version" for the firmware.
        devices.Add(new DiscoveredDevice(
            Source, address,
            Name: system is { } info ? JsonFields.Str(info, "name") : null,
            Model: Source, Firmware: system is { } v ? JsonFields.Str(v, "versions") ?? JsonFields.Str(v, "version") : null,
            Serial: null, Mac: own,
            Kind: TopologyKind.Gateway, Manufacturer: "Deciso"));

        foreach (var row in rows)
        {
            var mac = DiscoveredDevices.Mac(JsonFields.Str(row, "mac"));
            // Permanent rows are the gateway's own interfaces and expired rows are stale, so both
            // are left out along with rows whose MAC cannot be normalized.
            if (mac == null || JsonFields.Bool(row, "permanent") == true || JsonFields.Bool(row, "expired") == true) continue;

            // A missing MAC yields a default JsonElement whose ValueKind is Undefined. That is why
            // the Name below checks for Object before reading the lease and otherwise falls back
            // to the ARP hostname.
            var lease = byMac.GetValueOrDefault(mac);
            // Builds the port label from the description and the raw interface name, for example
            // "LAN" and "igb1" give "LAN (igb1)". Without a description only the raw name is used,
            // and that may be null.
            var port = JsonFields.Str(row, "intf_description") is { } label
                ? label + (JsonFields.Str(row, "intf") is { } raw ? $" ({raw})" : "")
                : JsonFields.Str(row, "intf");

            // The uplink parent is the gateway's MAC when it is known and its address otherwise,
            // with a speed of 0.
            devices.Add(new DiscoveredDevice(
                Source,
                JsonFields.Str(row, "ip"),
                Name: lease.ValueKind == JsonValueKind.Object ? JsonFields.Str(lease, "hostname", "client-hostname") : JsonFields.Str(row, "hostname"),
                Model: null, Firmware: null, Serial: null,
                Mac: NetworkTopology.FormatMac(mac),
                Manufacturer: JsonFields.Str(row, "manufacturer"),
                Uplink: new DiscoveredUplink(own ?? address, port, 0, false, null, null, null, false)));
        }

        // Active leases whose hosts are missing from the ARP table.
        foreach (var (mac, lease) in byMac)
        {
            // Hosts already added from the ARP table are skipped. Each stored Mac is normalized
            // again so that formatted and raw forms compare equal.
            if (devices.Any(d => DiscoveredDevices.Mac(d.Mac) == mac)) continue;
            // A lease with no state field is kept. Only a lease whose state is present and not
            // "active" is dropped.
            if (JsonFields.Str(lease, "state", "binding_state") is { } state && state != "active") continue;

            devices.Add(new DiscoveredDevice(
                Source, JsonFields.Str(lease, "address"),
                Name: JsonFields.Str(lease, "hostname", "client-hostname"),
                Model: null, Firmware: null, Serial: null,
                Mac: NetworkTopology.FormatMac(mac),
                Uplink: new DiscoveredUplink(own ?? address, JsonFields.Str(lease, "if_descr", "if"), 0, false, null, null, null, false)));
        }

        return devices;
    }
}

/// <summary>
/// FortiGate's REST monitor API (bearer token): the gateway itself, its managed switches and
/// access points, wireless clients and the devices it has detected.
/// </summary>
internal static class FortiGateAccess
{
    public const string Source = "FortiGate";

    internal static async Task<IReadOnlyList<DiscoveredDevice>> ReadAsync(AccessSession session, CancellationToken token)
    {
        var baseUri = session.Base(443, null, "https");
        var http = session.Http(baseUri);

        // Only the secret is sent, as a bearer token. The user name is not used for this gateway.
        void Bearer(HttpRequestMessage request) =>
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.Access.Secret);

        async Task<JsonElement?> Get(params string[] paths)
        {
            foreach (var path in paths)
                try
                {
                    return await session.GetJsonAsync(http, path, token, Bearer);
                }
                catch (AccessException ex) when (ex.Message != DiscoveryStrings.Access_Denied)
                {
                }
            return null;
        }

        // The status call bypasses Get, so any failure here, not only Access_Denied, ends the
        // read. The four optional views below may each come back null.
        var status = await session.GetJsonAsync(http, "/api/v2/monitor/system/status", token, Bearer);
        var detected = await Get("/api/v2/monitor/user/device/query", "/api/v2/monitor/user/device/select");
        var switches = await Get("/api/v2/monitor/switch-controller/managed-switch/status");
        var aps = await Get("/api/v2/monitor/wifi/managed_ap");
        var clients = await Get("/api/v2/monitor/wifi/client");

        return Parse(await OpnSenseAccess.Resolve(baseUri.Host, token), status, detected, switches, aps, clients);
    }

    /// <summary>
    /// The order matters. Switches and APs must fill the inventory before clients and detected
    /// devices look up their uplink addresses in it.
    /// </summary>
    internal static IReadOnlyList<DiscoveredDevice> Parse(
        string address, JsonElement status, JsonElement? detected,
        JsonElement? switches, JsonElement? aps, JsonElement? clients)
    {
        var list = new List<DiscoveredDevice>();
        // Model is "FortiGate " plus model_number when that is present, else the plain model text.
        // A version "v7.2.5" with build "1517" becomes the firmware "FortiOS v7.2.5 build 1517".
        list.Add(new DiscoveredDevice(
            Source, address,
            Name: JsonFields.Str(status, "results.hostname"),
            Model: JsonFields.Str(status, "results.model_number") is { } number ? "FortiGate " + number : JsonFields.Str(status, "results.model", "results.model_name"),
            Firmware: JsonFields.Str(status, "version") is { } ver ? "FortiOS " + ver + (JsonFields.Str(status, "build") is { } b ? " build " + b : "") : null,
            Serial: JsonFields.Str(status, "serial"),
            Kind: TopologyKind.Gateway, Manufacturer: "Fortinet"));

        // Three places an IP can come from. A managed switch reports its management address
        // directly; APs and clients are pinned to one of those addresses by wtp_id, so they have
        // to be resolved through it.
        var inventory = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A switch without an address is neither listed nor indexed. Its serial and its id both
        // map to that address in the inventory.
        foreach (var sw in JsonFields.Items(switches.GetValueOrDefault(), "results"))
        {
            var ip = JsonFields.Str(sw, "connecting_from", "ip");
            if (ip == null) continue;

            foreach (var key in new[] { JsonFields.Str(sw, "serial"), JsonFields.Str(sw, "switch-id", "name") })
                if (key != null) inventory[key] = ip;

            list.Add(new DiscoveredDevice(
                Source, ip,
                Name: JsonFields.Str(sw, "switch-id", "name"),
                Model: JsonFields.Str(sw, "model", "type") ?? "FortiSwitch",
                Firmware: JsonFields.Str(sw, "os_version"), Serial: JsonFields.Str(sw, "serial"),
                Kind: TopologyKind.Switch, Manufacturer: "Fortinet",
                Uplink: new DiscoveredUplink(address, JsonFields.Str(sw, "fgt_peer_intf_name"), 0,
                                             false, null, null, null, true)));
        }

        // APs are indexed under serial, wtp_id and name. Keys are compared case-insensitively, and
        // a later entry with the same key overwrites the earlier one.
        foreach (var ap in JsonFields.Items(aps.GetValueOrDefault(), "results"))
        {
            var ip = JsonFields.Str(ap, "local_ipv4_addr", "connecting_from");
            if (ip == null) continue;

            foreach (var key in new[] { JsonFields.Str(ap, "serial"), JsonFields.Str(ap, "wtp_id"), JsonFields.Str(ap, "name") })
                if (key != null) inventory[key] = ip;

            list.Add(new DiscoveredDevice(
                Source, ip,
                Name: JsonFields.Str(ap, "name", "wtp_id"),
                Model: JsonFields.Str(ap, "wtp_profile", "model") ?? "FortiAP",
                Firmware: JsonFields.Str(ap, "os_version"), Serial: JsonFields.Str(ap, "serial"),
                Mac: JsonFields.Str(ap, "board_mac"),
                Kind: TopologyKind.AccessPoint,
                Manufacturer: "Fortinet",
                Uplink: JsonFields.Str(ap, "connecting_interface") is { } via
                    ? new DiscoveredUplink(address, via, 0, false, null, null, null, false) : null));
        }

        // A wireless client is kept only when it has a normalizable MAC and its AP was found in
        // the inventory. Clients of unknown APs are dropped.
        foreach (var wifi in JsonFields.Items(clients.GetValueOrDefault(), "results"))
        {
            var ap = JsonFields.Str(wifi, "wtp_id", "wtp_name");
            var ip = ap != null && inventory.TryGetValue(ap, out var known) ? known : null;
            var mac = DiscoveredDevices.Mac(JsonFields.Str(wifi, "mac"));
            if (mac == null || ip == null) continue;

            // Signal is kept only when it is negative, and channel is truncated to int. The data
            // rate in bits per second is divided by 1,000,000 to give megabits per second, and a
            // missing rate gives 0.
            var signal = JsonFields.Num(wifi, "signal");
            list.Add(new DiscoveredDevice(
                Source,
                JsonFields.Str(wifi, "ip"),
                JsonFields.Str(wifi, "host", "hostname"),
                Model: null, Firmware: null, Serial: null,
                Mac: NetworkTopology.FormatMac(mac),
                Uplink: new DiscoveredUplink(
                    ip, JsonFields.Str(wifi, "radio_type", "band"),
                    (JsonFields.Num(wifi, "data_rate_bps") ?? 0) / 1000000,
                    true, signal is < 0 ? (int)signal : null,
                    JsonFields.Str(wifi, "ssid"), null, true, null,
                    JsonFields.Num(wifi, "channel") is { } ch ? (int)ch : null)));
        }

        // Detected devices whose MAC is already listed are skipped, which covers wireless clients
        // and APs with a board_mac. A device is dropped only when is_online is explicitly false,
        // so an unknown state is kept.
        foreach (var det in JsonFields.Items(detected.GetValueOrDefault(), "results"))
        {
            var mac = DiscoveredDevices.Mac(JsonFields.Str(det, "mac"));
            if (mac == null || list.Any(r => DiscoveredDevices.Mac(r.Mac) == mac)) continue;
            if (JsonFields.Bool(det, "is_online") == false) continue;

            // Picks the uplink in order of precedence: a known switch port first, then a known AP,
            // then the gateway interface where the device was detected, and null when none of
            // these applies.
            var radio = JsonFields.Str(det, "fortiswitch_id", "fortiswitch") is { } sw && inventory.TryGetValue(sw, out var saw)
                    ? new DiscoveredUplink(saw, JsonFields.Str(det, "fortiswitch_port_name", "fortiswitch_port"), 0, false, null, null, null, true)
                    : JsonFields.Str(det, "fortiap_id", "fortiap") is { } apId && inventory.TryGetValue(apId, out var addr)
                        ? new DiscoveredUplink(addr, null, 0, true, null, null, null, true)
                        : JsonFields.Str(det, "detected_interface") is { } intf
                            ? new DiscoveredUplink(address, intf, 0, false, null, null, null, false)
                            : null;

            // The operating system becomes a fact built from the name plus an optional version,
            // for example "Windows" and "10" give "Windows 10".
            list.Add(new DiscoveredDevice(
                Source,
                JsonFields.Str(det, "ipv4_address", "ip"),
                JsonFields.Str(det, "hostname", "host"),
                Model: null, Firmware: null, Serial: null,
                Mac: NetworkTopology.FormatMac(mac),
                Manufacturer: JsonFields.Str(det, "hardware_vendor"),
                Facts: JsonFields.Str(det, "os_name") is { } os
                    ? new[] { new TopologyFact(DiscoveryStrings.Found_System, os + (JsonFields.Str(det, "os_version") is { } osVersion ? " " + osVersion : "")) } : null,
                Uplink: radio));
        }

        return list;
    }
}
