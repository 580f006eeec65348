/*
 * Reads an Omada controller's devices and clients into DiscoveredDevice records. ReadAsync asks
 * /api/info for the controller id, which appears in every later path. It then signs in either as a
 * web account (a cookie session plus a Csrf-Token header) or with OpenAPI client credentials (an
 * AccessToken in the Authorization header). Next it lists sites, keeps those matching the access
 * scope, and fetches one page of devices and clients per site. Every answer passes through Result,
 * which unwraps it or throws AccessException, and Parse turns the items into records linked by
 * uplink MAC.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using RENDAREN.Network.Services;

namespace RENDAREN.Network;

/// <summary>Omada controller client (OpenAPI client credentials or web account login): inventory and clients.</summary>
internal static class OmadaAccess
{
    /// <summary>
    /// Tag set as Source on every record Parse builds.
    /// </summary>
    public const string Source = "Omada";

    internal static async Task<IReadOnlyList<DiscoveredDevice>> ReadAsync(AccessSession session, CancellationToken token)
    {
        // Method "account" selects the web login; any other value takes the OpenAPI path.
        var account = session.Access.Method == "account";
        // A cookie container is given only in account mode, since that session lives in the cookie
        // the login sets.
        var http = session.Http(session.Base(443, null, "https"), null, account ? new CookieContainer() : null);
        // A missing omadacId means the answer is not from a controller, reported as
        // Access_Unexpected before any login is tried.
        var omadaId = JsonFields.Str(await session.GetJsonAsync(http, "/api/info", token),
            "result.omadacId") ?? throw new AccessException(DiscoveryStrings.Access_Unexpected);

        string api, header, value;
        if (account)
        {
            // The web login answers with a CSRF token; the session itself lives in the cookie.
            api = "/" + omadaId + "/api/v2";
            // Login and token answers go through Result too, so a refused login with a denial
            // errorCode throws there; a success without a token still ends as Access_Denied.
            value = JsonFields.Str(Result(await session.JsonAsync(http,
                Post(api + "/login", new { username = session.Access.User, password = session.Access.Secret }), token)),
                "token") ?? throw new AccessException(DiscoveryStrings.Access_Denied);
            header = "Csrf-Token";
        }
        else
        {
            // The OpenAPI uses a client_credentials grant with a client created in the controller.
            api = "/openapi/v1/" + omadaId;
            var token64 = JsonFields.Str(Result(await session.JsonAsync(http,
                Post("/openapi/authorize/token?grant_type=client_credentials",
                    new { omadacId = omadaId, client_id = session.Access.User, client_secret = session.Access.Secret }),
                token)), "accessToken") ?? throw new AccessException(DiscoveryStrings.Access_Denied);
            // The header value carries the "AccessToken=" prefix.
            value = "AccessToken=" + token64;
            header = "Authorization";
        }
        // Auth closes over the header and value chosen above, so both modes share the site, device
        // and client requests below.
        void Auth(HttpRequestMessage request) => request.Headers.TryAddWithoutValidation(header, value);

        // An empty scope keeps every site; otherwise only sites whose name equals it, ignoring
        // case.
        var filter = session.Access.Scope.Trim();
        // The two modes name their paging parameters differently; only the first page of up to 100
        // sites is read.
        var sites = Result(await session.GetJsonAsync(http,
            api + (account ? "/sites?currentPage=1&currentPageSize=100" : "/sites?page=1&pageSize=100"), token, Auth));
        var ids = JsonFields.Items(sites, "data")
            .Where(s => filter.Length == 0 || string.Equals(JsonFields.Str(s, "name"), filter, StringComparison.OrdinalIgnoreCase))
            .Select(s => JsonFields.Str(s, "siteId", "id")).OfType<string>().ToArray();
        // With scope "Office" and no such site, the message names Office via Access_NoSite; with
        // no scope it is Access_Empty.
        if (ids.Length == 0)
            throw new AccessException(filter.Length > 0 ? string.Format(DiscoveryStrings.Access_NoSite, filter)
                : DiscoveryStrings.Access_Empty);

        var result = new List<DiscoveredDevice>();
        foreach (var site in ids)
        {
            // Only the first 1000 devices and clients of each site are read.
            var page = account ? "currentPage=1&currentPageSize=1000" : "page=1&pageSize=1000";
            var devices = Result(await session.GetJsonAsync(http, $"{api}/sites/{site}/devices?{page}",
                token, Auth));
            var clients = Result(await session.GetJsonAsync(http,
                $"{api}/sites/{site}/clients?{page}" + (account ? "&filters.active=true" : ""), token, Auth));
            result.AddRange(Parse(JsonFields.Items(devices, "data"), JsonFields.Items(clients, "data")));
        }
        return result;
    }

    /// <summary>
    /// The path is relative, resolved against the client's https base.
    /// </summary>
    private static HttpRequestMessage Post(string path, object body) => new(HttpMethod.Post, path)
        { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    /// <summary>Every Omada answer carries errorCode; anything but 0 aborts, login and token error codes report denied access.</summary>
    internal static JsonElement Result(JsonElement answer)
    {
        // A missing errorCode counts as success.
        var code = JsonFields.Num(answer, "errorCode") ?? 0;
        if (code == 0)
            return JsonFields.Get(answer, "result") ?? answer;
        // The range test includes -44000 and stops before -45000, so -44000 and -44999 are denied
        // while -45000 falls through to Access_Vendor, which shows msg or else the number.
        if (code is -30112 or -30109 or -1 || code <= -44000 && code > -45000)
            throw new AccessException(DiscoveryStrings.Access_Denied);
        throw new AccessException(string.Format(DiscoveryStrings.Access_Vendor,
            JsonFields.Str(answer, "msg") ?? code.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Unknown or missing types give a null Kind.
    /// </summary>
    private static TopologyKind? Kind(string? type) => type?.ToLowerInvariant() switch
    {
        "gateway" => TopologyKind.Gateway,
        "switch" => TopologyKind.Switch,
        "ap" => TopologyKind.AccessPoint,
        _ => null
    };

    internal static IReadOnlyList<DiscoveredDevice> Parse(IEnumerable<JsonElement> devices, IEnumerable<JsonElement> clients)
    {
        var result = new List<DiscoveredDevice>();
        foreach (var d in devices)
        {
            // JsonFields.Str is given several field names for the uplink MAC and port.
            var uplink = JsonFields.Str(d, "uplinkDeviceMac", "uplink.mac", "uplinkMac");
            var port = JsonFields.Num(d, "uplinkDevicePort", "uplink.port", "uplinkPort");
            var facts = new List<TopologyFact>();
            // uptimeLong is read as seconds.
            if (JsonFields.Num(d, "uptimeLong") is long up)
                facts.Add(new TopologyFact(DiscoveryStrings.Fact_Uptime, MndpDiscovery.Uptime(TimeSpan.FromSeconds(up))));
            if (JsonFields.Num(d, "clientNum") is long count)
                facts.Add(new TopologyFact(DiscoveryStrings.Found_Clients, count.ToString(CultureInfo.CurrentCulture)));
            // Devices always get Manufacturer TP-Link; an uplink exists only with an uplink MAC,
            // named "Port 3" for port 3 and left unnamed for 0 or none, with speed 0.
            result.Add(new DiscoveredDevice(Source, JsonFields.Str(d, "ip"),
                JsonFields.Str(d, "name"), JsonFields.Str(d, "showModel", "model"),
                JsonFields.Str(d, "firmwareVersion", "version"), JsonFields.Str(d, "sn", "serialNumber"), JsonFields.Str(d, "mac"),
                Kind: Kind(JsonFields.Str(d, "type")), Manufacturer: "TP-Link", Facts: facts,
                Uplink: uplink is null ? null : new DiscoveredUplink(uplink,
                    port is > 0 ? "Port " + port : null, 0, JsonFields.Bool(d, "wirelessLinked") ?? false, PortActive: true)));
        }
        foreach (var c in clients)
        {
            var wireless = JsonFields.Bool(c, "wireless") ?? false;
            // Wireless clients hang from their access point; wired clients from their switch, else
            // their gateway.
            var owner = wireless ? JsonFields.Str(c, "apMac") : JsonFields.Str(c, "switchMac", "gatewayMac");
            var peerPort = JsonFields.Num(c, "port");
            var facts = new List<TopologyFact>();
            if (JsonFields.Str(c, "networkName") is { } vlan) facts.Add(new TopologyFact(DiscoveryStrings.Found_Network, vlan));
            if (JsonFields.Bool(c, "guest") is true) facts.Add(new TopologyFact(DiscoveryStrings.Fact_Guest, DiscoveryStrings.Value_On));
            // For wireless, the faster of txRate and rxRate is divided by 1000, so tx 866000 and
            // rx 585000 give 866. Non-negative rssi is dropped. Wired uplinks count as active only
            // with a port above 0.
            var uplink = owner is null
                ? null
                : wireless
                    ? new DiscoveredUplink(owner, JsonFields.Str(c, "radioName"), Math.Max(JsonFields.Num(c, "txRate") ?? 0,
                        JsonFields.Num(c, "rxRate") ?? 0) / 1000, true,
                        JsonFields.Num(c, "rssi") is { } rssi && rssi < 0 ? (int)rssi : null, JsonFields.Str(c, "ssid"), null, true, null,
                        JsonFields.Num(c, "channel") is { } channel ? (int)channel : null)
                    : new DiscoveredUplink(owner, peerPort is > 0 ? "Port " + peerPort : null, 0, default,
                        PortActive: peerPort is > 0);
            // Clients carry the reported vendor but no model, firmware, serial or kind.
            result.Add(new DiscoveredDevice(Source, JsonFields.Str(c, "ip"), JsonFields.Str(c, "name", "hostName"),
                null, null, null, JsonFields.Str(c, "mac"), null, null, JsonFields.Str(c, "vendor"), Facts: facts, Uplink: uplink));
        }
        return result;
    }
}
