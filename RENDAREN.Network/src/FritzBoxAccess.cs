/*
 * Reads a router's state over TR-064 SOAP and turns it into a flat list of discovered devices,
 * with the router first. ReadAsync fetches the open service description and learns each service's
 * control URL. It then calls SoapAsync for device info, WAN link, wireless radios and the paths of
 * the mesh list and host list, wrapping most calls in Optional so an absent service yields null.
 * Parse joins the mesh JSON and the host-list XML: it walks mesh links outward from the master
 * node to give each node an uplink, then adds active hosts the mesh did not place as children of
 * the router.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Xml.Linq;

namespace RENDAREN.Network;

/// <summary>Answers an AVM router over TR-064, then refines it in the Heimnetz channel.</summary>
internal static partial class FritzBoxAccess
{
    /// <summary>
    /// Stamped as the source of every device that Parse returns, the router included.
    /// </summary>
    public const string Source = "AVM FRITZ!Box";

    /// <summary>Reads everything TR-064 was asked, then asks the Heimnetz channel for the mesh and the devices.</summary>
    internal static async Task<IReadOnlyList<DiscoveredDevice>> ReadAsync(AccessSession session, CancellationToken token)
    {
        // Only the host of the session's base address is kept; the scheme and port for each client
        // are chosen below.
        var host = session.Base(49000, session.Context.Gateway, "http").Host;

        // This part of the description is open, and names every service the box has.
        var plain = session.Http(new UriBuilder("http", host, 49000).Uri);
        const string descriptionPath = "/tr64desc.xml";
        // The description is fetched without credentials, and a body that WsDiscovery.Load cannot
        // read ends the whole reading.
        var description = WsDiscovery.Load(await session.TextAsync(plain, new HttpRequestMessage(HttpMethod.Get, descriptionPath), token))
                          ?? throw new AccessException(DiscoveryStrings.Access_Unexpected);
        // Maps each service type to its control URL; when a type is listed twice, the first URL
        // wins and services missing either part are dropped.
        var services = description.Descendants()
            .Where(e => e.Name.LocalName == "service")
            .Select(e => (Type: Child(e, "serviceType"), Url: Child(e, "controlURL")))
            .Where(s => s.Type is not null && s.Url is not null)
            .GroupBy(s => s.Type!)
            .ToDictionary(g => g.Key, g => g.First().Url!);

        // SOAP runs on the encrypted port when the box announces one, otherwise on the plain port.
        var securePort = Value(await Optional(() => SoapAsync(session, plain, services, "urn:dslforum-org:service:DeviceInfo:1", "GetSecurityPort", token)), "NewSecurityPort");
        var account = session.Access.User.Trim();
        // A blank user name is replaced by what LastUserAsync finds for the host, and failing that
        // by the fixed default account.
        if (account.Length == 0)
        {
            account = await LastUserAsync(session, host, token) ?? "dslf-config";
        }
        // For example "49443" gives https on port 49443, while a missing, zero or out-of-range
        // value gives http on port 49000.
        var url = int.TryParse(securePort, out var port) && port is > 0 and < 65536
            ? new UriBuilder("https", host, port).Uri
            : new UriBuilder("http", host, 49000).Uri;
        var http = session.Http(url, new NetworkCredential(account, session.Access.Secret));

        // Not wrapped in Optional, so a denial or error here aborts the reading; if the box lists
        // no DeviceInfo service, info is null and every field below is null.
        var info = await SoapAsync(session, http, services, "urn:dslforum-org:service:DeviceInfo:1", "GetInfo", token);
        var manufacturer = Value(info, "NewManufacturerName");
        var model = Value(info, "NewModelName");
        var serial = Value(info, "NewSerialNumber");
        var firmware = Value(info, "NewSoftwareVersion");
        var about = new FritzInfo(
            manufacturer, model, serial, firmware,
            long.TryParse(Value(info, "NewUpTime"), out var uptime) ? uptime : null);

        // The mesh and host lists are read in two steps: a SOAP call returns a path, which is then
        // fetched with the authenticated client; a missing path leaves that input null for Parse.
        var mesh = await Optional(() => SoapAsync(session, http, services, "urn:dslforum-org:service:Hosts:1", "X_AVM-DE_GetMeshListPath", token));
        var meshPath = Value(mesh, "NewX_AVM-DE_MeshListPath");
        var meshJson = meshPath is null ? null : await Optional(() => session.TextAsync(http, new HttpRequestMessage(HttpMethod.Get, meshPath), token));
        var lists = await Optional(() => SoapAsync(session, http, services, "urn:dslforum-org:service:Hosts:1", "X_AVM-DE_GetHostListPath", token));
        var hostPath = Value(lists, "NewX_AVM-DE_HostListPath");
        var hosts = hostPath is null ? null : await Optional(() => session.TextAsync(http, new HttpRequestMessage(HttpMethod.Get, hostPath), token));

        var facts = new List<TopologyFact>();
        // The uptime fact is added only when the reported value parsed as a whole number of
        // seconds.
        if (about.UptimeSeconds is { } uptimeSeconds)
        {
            facts.Add(new TopologyFact(DiscoveryStrings.Fact_Uptime, MndpDiscovery.Uptime(TimeSpan.FromSeconds(uptimeSeconds))));
        }
        var link = await Optional(() => SoapAsync(session, http, services, "urn:dslforum-org:service:WANCommonInterfaceConfig:1", "GetCommonLinkProperties", token));
        if (Value(link, "NewWANAccessType") is { } wanAccess)
        {
            // Both rates are divided down to whole Mbit/s, e.g. 100000000 and 40000000 give
            // "100/40 Mbit/s"; if either fails to parse, the speed is left out.
            var speed = long.TryParse(Value(link, "NewLayer1DownstreamMaxBitRate"), out var down)
                        && long.TryParse(Value(link, "NewLayer1UpstreamMaxBitRate"), out var up)
                ? (down / 1_000_000).ToString(CultureInfo.CurrentCulture) + "/" + (up / 1_000_000).ToString(CultureInfo.CurrentCulture) + " Mbit/s" : null;
            // Strips the vendor prefix from the access type and joins only the non-empty parts
            // with " · ".
            facts.Add(new TopologyFact("WAN", string.Join(" · ", new[] { wanAccess.Replace("X_AVM-DE_", ""), speed, Value(link, "NewPhysicalLinkStatus") }.Where(s => !string.IsNullOrEmpty(s)))));
        }
        // Radios are tried as service instances 1 to 4; an instance the box does not list gives
        // null from SoapAsync and is skipped, as is any disabled radio or one without an SSID.
        for (var radio = 1; radio <= 4; radio++)
        {
            var wlan = await Optional(() => SoapAsync(session, http, services, $"urn:dslforum-org:service:WLANConfiguration:{radio}", "GetInfo", token));
            if (Value(wlan, "NewSSID") is { } ssid && Value(wlan, "NewEnable") == "1")
            {
                facts.Add(new TopologyFact($"{DiscoveryStrings.Fact_Ssid} {ssid}", string.Join(" · ", new[]
                {
                    Value(wlan, "NewStandard"),
                    Value(wlan, "NewChannel") is { } channel ? string.Format(DiscoveryStrings.Wlan_Channel, channel) : null,
                    Value(wlan, "NewStatus"),
                }.Where(s => !string.IsNullOrEmpty(s)))));
            }
        }

        // A literal IP is kept as is; otherwise the first IPv4 address from DNS is used, and the
        // host name itself when DNS returns none. A DNS failure is not caught here.
        var address = IPAddress.TryParse(host, out var literal)
            ? literal.ToString()
            : (await Dns.GetHostAddressesAsync(host, System.Net.Sockets.AddressFamily.InterNetwork, token)).FirstOrDefault()?.ToString() ?? host;
        return Parse(address, about, meshJson: meshJson, hostListXml: hosts, facts);
    }

    /// <summary>Joins what TR-064 answered with the Heimnetz channel behind it.</summary>
    internal static IReadOnlyList<DiscoveredDevice> Parse(string boxAddress, FritzInfo about, string? meshJson, string? hostListXml, IReadOnlyList<TopologyFact>? boxFacts = null)
    {
        // Host-list entries are keyed by normalised MAC, ignoring case, so lookups from mesh nodes
        // match regardless of letter case.
        var hosts = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        if (hostListXml is not null && WsDiscovery.Load(hostListXml) is { } hostList)
        {
            foreach (var item in hostList.Descendants().Where(e => e.Name.LocalName == "Item"))
            {
                if (DiscoveredDevices.Mac(Child(item, "MACAddress")) is { } itemMac)
                {
                    // TryAdd keeps the first entry for a MAC, so later duplicates in the host list
                    // are ignored.
                    hosts.TryAdd(itemMac, item);
                }
            }
        }

        var devices = new List<DiscoveredDevice>();
        string? boxMac = null;
        string? boxName = null;
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (meshJson is not null)
        {
            // Nesting deeper than 32 levels makes the parse throw, and that exception is not
            // caught in this method.
            using var document = JsonDocument.Parse(meshJson, new JsonDocumentOptions { MaxDepth = 32 });
            // Nodes without a uid are dropped and a duplicated uid keeps its first node, so every
            // key here is a non-null uid.
            var nodes = JsonFields.Items(document.RootElement, "nodes")
                .Where(n => JsonFields.Str(n, "uid") is not null)
                .GroupBy(n => JsonFields.Str(n, "uid")!)
                .ToDictionary(g => g.Key, g => g.First());
            // Interface uid to owning node and interface element; a uid seen twice keeps the last
            // one.
            var interfaces = new Dictionary<string, (string Node, JsonElement Interface)>();
            var links = new List<JsonElement>();
            // Only CONNECTED links are kept, and each once: a link's uid, or else the joined node
            // and interface uids, serves as its key, so a link listed under more than one
            // interface is not counted twice.
            var seenLinks = new HashSet<string>();
            foreach (var (uid, node) in nodes)
            {
                foreach (var nodeInterface in JsonFields.Items(node, "node_interfaces"))
                {
                    if (JsonFields.Str(nodeInterface, "uid") is { } interfaceUid)
                    {
                        interfaces[interfaceUid] = (uid, nodeInterface);
                    }
                    foreach (var nodeLink in JsonFields.Items(nodeInterface, "node_links"))
                    {
                        if (JsonFields.Str(nodeLink, "state") == "CONNECTED"
                            && seenLinks.Add(JsonFields.Str(nodeLink, "uid") ?? string.Join("|",
                                JsonFields.Str(nodeLink, "node_1_uid"),
                                JsonFields.Str(nodeLink, "node_interface_1_uid"),
                                JsonFields.Str(nodeLink, "node_2_uid"),
                                JsonFields.Str(nodeLink, "node_interface_2_uid"))))
                        {
                            links.Add(nodeLink);
                        }
                    }
                }
            }

            // With no master node FirstOrDefault yields a default element whose kind is not
            // Object, and the whole mesh part is skipped.
            var master = nodes.Values.FirstOrDefault(n => JsonFields.Str(n, "mesh_role") == "master");
            if (master.ValueKind == JsonValueKind.Object)
            {
                boxMac = NodeMac(master);
                boxName = JsonFields.Str(master, "device_name");

                // Walks the connected links outward from the box, so every node knows its parent.
                var parents = new Dictionary<string, (string Parent, JsonElement Link, string? ParentSide, string? ChildSide)>();
                // Breadth-first from the master; its uid is non-null because nodes were filtered
                // on uid above.
                var queue = new Queue<string>(new[] { JsonFields.Str(master, "uid")! });
                var visited = new HashSet<string>(queue);
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    foreach (var meshLink in links)
                    {
                        // For each link touching the current node, the other end becomes the
                        // candidate child, and the interface uids are swapped so parentSide always
                        // belongs to the current node.
                        var first = JsonFields.Str(meshLink, "node_1_uid");
                        var second = JsonFields.Str(meshLink, "node_2_uid");
                        (string? next, string? parentSide, string? childSide) = first == current
                            ? (second, JsonFields.Str(meshLink, "node_interface_1_uid"), JsonFields.Str(meshLink, "node_interface_2_uid"))
                            : second == current
                                ? (first, JsonFields.Str(meshLink, "node_interface_2_uid"), JsonFields.Str(meshLink, "node_interface_1_uid"))
                                : (null, null, null);
                        // Ends naming unknown nodes are ignored, and visited makes the first route
                        // found win, so each node gets exactly one parent and cycles end the walk.
                        if (next is not null && nodes.ContainsKey(next) && visited.Add(next))
                        {
                            parents[next] = (current, meshLink, parentSide, childSide);
                            queue.Enqueue(next);
                        }
                    }
                }

                // Nodes never reached from the master get no entry in parents and are not emitted
                // from the mesh.
                foreach (var (uid, (parent, meshLink, parentSide, childSide)) in parents)
                {
                    var node = nodes[uid];
                    // A node without a usable MAC is skipped and not marked placed, so it can
                    // still appear later from the host list.
                    if (NodeMac(node) is not { } mac)
                    {
                        continue;
                    }
                    placed.Add(mac);

                    // An interface uid not found in the map leaves a default element, which later
                    // checks treat as absent by testing for Object kind.
                    var parentInterface = parentSide is not null && interfaces.TryGetValue(parentSide, out var parentEntry) ? parentEntry.Interface : default;
                    var childInterface = childSide is not null && interfaces.TryGetValue(childSide, out var childEntry) ? childEntry.Interface : default;
                    // The link's own type wins; the parent interface's type is used only when the
                    // link has none.
                    var type = JsonFields.Str(meshLink, "type") ?? (parentInterface.ValueKind == JsonValueKind.Object ? JsonFields.Str(parentInterface, "type") : null);
                    var wireless = type == "WLAN";
                    var meshed = JsonFields.Bool(node, "is_meshed") is true;
                    // Takes the larger of the receive and transmit rates divided by 1000, e.g. rx
                    // 866000 and tx 400000 give 866; a missing side counts as 0.
                    var rate = Math.Max(JsonFields.Num(meshLink, "cur_data_rate_rx").GetValueOrDefault(), JsonFields.Num(meshLink, "cur_data_rate_tx").GetValueOrDefault()) / 1000;
                    // Only child interface names containing a colon are turned into a port title;
                    // other names give no child port.
                    var childPort = childInterface.ValueKind == JsonValueKind.Object && JsonFields.Str(childInterface, "name") is { } childName && childName.Contains(':')
                        ? PortTitle(childName, JsonFields.Str(childInterface, "type"))
                        : null;

                    // The uplink points at the parent's formatted MAC, or at the router's address
                    // when the parent has none.
                    var uplink = new DiscoveredUplink(
                        DiscoveredDevices.FormattedMac(NodeMac(nodes[parent])) ?? boxAddress,
                        parentInterface.ValueKind == JsonValueKind.Object ? PortTitle(JsonFields.Str(parentInterface, "name"), JsonFields.Str(parentInterface, "type")) : null,
                        rate,
                        wireless,
                        wireless ? Rcpi(JsonFields.Num(meshLink, "rx_rcpi", "tx_rcpi")) : null,
                        wireless && parentInterface.ValueKind == JsonValueKind.Object ? JsonFields.Str(parentInterface, "ssid") : null,
                        type == "PLC" ? "Powerline" : null,
                        true,
                        childPort,
                        wireless && parentInterface.ValueKind == JsonValueKind.Object && JsonFields.Num(parentInterface, "current_channel") is { } channel ? (int)channel : null,
                        false);

                    // Meshed nodes in the slave role become access points when they have a WLAN
                    // interface whose name starts with "AP", otherwise switches; all other nodes
                    // get no kind.
                    TopologyKind? kind = meshed && JsonFields.Str(node, "mesh_role") == "slave"
                        ? JsonFields.Items(node, "node_interfaces").Any(i => JsonFields.Str(i, "type") == "WLAN" && (JsonFields.Str(i, "name")?.StartsWith("AP", StringComparison.Ordinal) ?? false))
                            ? TopologyKind.AccessPoint
                            : TopologyKind.Switch
                        : null;

                    // Address, name and guest flag come from the host list by MAC; model, firmware
                    // and manufacturer are taken from the mesh only for meshed nodes.
                    devices.Add(new DiscoveredDevice(
                        Source,
                        HostAddress(mac),
                        HostName(mac) ?? JsonFields.Str(node, "device_name"),
                        meshed ? JsonFields.Str(node, "device_model") : null,
                        meshed ? JsonFields.Str(node, "device_firmware_version") : null,
                        null,
                        NetworkTopology.FormatMac(mac),
                        null,
                        kind,
                        meshed ? JsonFields.Str(node, "device_manufacturer") : null,
                        HostFacts(mac),
                        uplink));
                }
            }
        }

        // Without a mesh master, the router's MAC is taken from the first host whose IP equals the
        // router's address.
        boxMac ??= hosts.Keys.FirstOrDefault(m => HostAddress(m) == boxAddress);
        // The router is always inserted at index 0, even when neither input list yields anything.
        devices.Insert(0, new DiscoveredDevice(
            Source, boxAddress, boxName, about.Model, about.Firmware, about.Serial,
            DiscoveredDevices.FormattedMac(boxMac), null, TopologyKind.Gateway, about.Manufacturer ?? "AVM", boxFacts, null));

        foreach (var (hostMac, item) in hosts)
        {
            // Skips hosts already placed through the mesh, the router itself and any host whose
            // Active flag is not "1".
            if (placed.Contains(hostMac) || hostMac == boxMac || Child(item, "Active") != "1")
            {
                continue;
            }
            var interfaceType = Child(item, "InterfaceType");
            // Failed parses leave port 0 and speed 0, which the label and uplink below treat as
            // unknown.
            int.TryParse(Child(item, "X_AVM-DE_Port"), out var lanPort);
            long.TryParse(Child(item, "X_AVM-DE_Speed"), out var speed);
            var wireless = interfaceType == "802.11";
            // Ethernet on port 2 gives "LAN 2", HomePlug gives "Powerline", 802.11 gives no label,
            // and any other type is used as the label unchanged.
            var label = interfaceType == "Ethernet" && lanPort > 0
                ? "LAN " + lanPort.ToString()
                : interfaceType == "HomePlug" ? "Powerline" : wireless ? null : interfaceType;
            devices.Add(new DiscoveredDevice(
                Source, HostAddress(hostMac), HostName(hostMac), null, null, null,
                NetworkTopology.FormatMac(hostMac), null, null, null, HostFacts(hostMac),
                new DiscoveredUplink(DiscoveredDevices.FormattedMac(boxMac) ?? boxAddress, label, speed, wireless, null, null, null, wireless || lanPort > 0, null, null, false)));
        }
        return devices;

        // Empty host-list values count as missing, so callers can fall back with ??.
        string? HostAddress(string? mac) =>
            mac is not null && hosts.TryGetValue(mac, out var entry) && Child(entry, "IPAddress") is { Length: > 0 } ip ? ip : null;

        string? HostName(string? mac) =>
            mac is not null && hosts.TryGetValue(mac, out var entry) && Child(entry, "HostName") is { Length: > 0 } name ? name : null;

        // Only a guest flag of "1" yields a fact; every other host gets null facts.
        IReadOnlyList<TopologyFact>? HostFacts(string? mac) =>
            mac is not null && hosts.TryGetValue(mac, out var entry) && Child(entry, "X_AVM-DE_Guest") == "1"
                ? new[] { new TopologyFact(DiscoveryStrings.Fact_Guest, DiscoveryStrings.Value_On) }
                : null;
    }

    /// <summary>Names a port of the switch by what it connects.</summary>
    internal static string? PortTitle(string? name, string? type)
    {
        if (name is null)
        {
            // Without a name, only a PLC type still gets a title.
            return type == "PLC" ? "Powerline" : null;
        }

        var parts = name.Split(':');
        // Names like "AP:5G:0" describe a radio band: "AP:5G:0" gives the band text formatted with
        // "5", and "AP_GUEST:2G:0" gives 2.4 in the current culture plus the guest suffix.
        if (parts[0].StartsWith("AP", StringComparison.Ordinal) && parts.Length >= 2)
        {
            var band = parts[1] switch
            {
                "2G" => 2.4.ToString(CultureInfo.CurrentCulture),
                "5G" => "5",
                "6G" => "6",
                "60G" => "60",
                var other => other,
            };
            return string.Format(DiscoveryStrings.Fritz_Band, band)
                   + (parts[0].Contains("GUEST", StringComparison.OrdinalIgnoreCase) ? " · " + DiscoveryStrings.Fact_Guest : "");
        }
        if (type == "PLC" || parts[0] == "PLC")
        {
            return "Powerline";
        }
        // "LAN:2" becomes "LAN 2"; any other name is returned unchanged.
        return parts.Length >= 2 && parts[0] == "LAN" ? "LAN " + parts[1] : name;
    }

    /// <summary>Turns an IEEE 802.11 RCPI into dBm; a value that is already negative is taken as dBm.</summary>
    private static int? Rcpi(long? value) => value switch
    {
        >= -120 and < 0 => (int)value.Value,
        > 0 and <= 220 => (int)(value.Value / 2 - 110),
        _ => null,
    };

    /// <summary>The MAC address of a mesh node, or of its first interface that has one.</summary>
    internal static string? NodeMac(JsonElement node) =>
        DiscoveredDevices.Mac(JsonFields.Str(node, "device_mac_address"))
        ?? JsonFields.Items(node, "node_interfaces")
            .Select(i => DiscoveredDevices.Mac(JsonFields.Str(i, "mac_address")))
            .FirstOrDefault(m => m is not null);

    /// <summary>Answers one SOAP call against one service, or nothing, when it is not there.</summary>
    private static async Task<XElement?> SoapAsync(AccessSession session, HttpClient http, Dictionary<string, string> services, string service, string action, CancellationToken token)
    {
        // A service the description did not list yields null rather than an error, which Value
        // then reads as missing fields.
        if (!services.TryGetValue(service, out var control))
        {
            return null;
        }

        // The action element is empty because every call made here takes no arguments; the service
        // type is escaped into the namespace attribute.
        var body = $"""
            <?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" s:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body><u:{action} xmlns:u="{System.Security.SecurityElement.Escape(service)}"/></s:Body></s:Envelope>
            """;
        var request = new HttpRequestMessage(HttpMethod.Post, control)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "text/xml"),
        };
        // The quoted "service#action" header tells the box which action the body carries.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{service}#{action}\"");
        var response = await http.SendAsync(request, token);
        try
        {
            // The step is logged before the body is checked, so failed calls are traced too.
            session.Step($"POST {control} {action} → {(int)response.StatusCode}");
            var content = await response.Content.ReadAsStringAsync(token);
            // 401 and 403 become the denial message, the one error Optional does not swallow.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new AccessException(DiscoveryStrings.Access_Denied);
            }
            if (!response.IsSuccessStatusCode)
            {
                // Error code 606 in the SOAP fault maps to the missing-right message and 401 to
                // denial; any other failure reports the HTTP status.
                throw new AccessException(content.Contains("<errorCode>606</errorCode>", StringComparison.Ordinal)
                    ? DiscoveryStrings.Access_NoRight
                    : content.Contains("<errorCode>401</errorCode>", StringComparison.Ordinal)
                        ? DiscoveryStrings.Access_Denied
                        : string.Format(DiscoveryStrings.Access_Status, (int)response.StatusCode));
            }
            // Returns the first element named after the action plus "Response", or null when the
            // envelope has none.
            return (WsDiscovery.Load(content) ?? throw new AccessException(DiscoveryStrings.Access_Unexpected))
                .Descendants()
                .FirstOrDefault(e => e.Name.LocalName == action + "Response");
        }
        finally
        {
            // The response is disposed on every path, including after a thrown AccessException.
            response.Dispose();
        }
    }

    /// <summary>
    /// Matches on local name only, so namespaces are ignored, and returns the first direct child's
    /// trimmed text.
    /// </summary>
    private static string? Child(XElement element, string name) => element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();

    private static string? Value(XElement? response, string name)
    {
        // Turns an empty or absent value into null, so callers test only for null.
        var value = response is null ? null : Child(response, name);
        return value is { Length: > 0 } text ? text : null;
    }

    /// <summary>A service the box does not offer is how a reading ends, not a mistake.</summary>
    private static async Task<T?> Optional<T>(Func<Task<T?>> read) where T : class
    {
        // Any AccessException except denial turns into null; a denial, and any other exception
        // type, propagates to the caller.
        try
        {
            return await read();
        }
        catch (AccessException ex) when (ex.Message != DiscoveryStrings.Access_Denied)
        {
            return null;
        }
    }
}
