using System.Net;
using System.Text;
using RENDAREN.Network;
using RENDAREN.Network.Services;
using Xunit;

namespace RENDAREN.Network.Tests;

/// <summary>An HTTP device on loopback answering from the routes a test writes ("METHOD /path?query" → status, body).</summary>
sealed class FakeDevice : IDisposable
{
    private readonly HttpListener listener = new();
    public readonly List<(string Route, string? Authorization, string? Cookie, string? ApiKey)> Requests = [];

    public FakeDevice(Func<string, string?, (int, string)?> answer, int port = 0)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                var route = context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery;
                var soap = context.Request.Headers["SOAPAction"];
                lock (Requests) Requests.Add((route, context.Request.Headers["Authorization"], context.Request.Headers["Cookie"], context.Request.Headers["X-API-KEY"]));
                var (status, body) = answer(route, soap) ?? (404, "");
                if (route.EndsWith("/login", StringComparison.Ordinal)) context.Response.AppendHeader("Set-Cookie", "unifises=s3ss10n; Path=/");
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = body.StartsWith("<") ? "text/xml" : "application/json";
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public int Port { get; }
    public string Address => $"http://127.0.0.1:{Port}";
    public void Dispose() => listener.Close();
}

public class ReaderTests
{
    private static Task<AccessResult> Read(NetworkAccess access) =>
        DeviceAccess.ReadAsync(access, new AccessContext([]), new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

    [Fact]
    public async Task UniFiAccountReadsClassicController()
    {
        using var device = new FakeDevice((route, _) => route switch
        {
            "POST /api/login" => (200, "{\"meta\":{\"rc\":\"ok\"},\"data\":[]}"),
            "GET /api/self/sites" => (200, "{\"data\":[{\"name\":\"default\",\"desc\":\"Default\"}]}"),
            "GET /api/s/default/stat/device" => (200, """
                {"data":[{"mac":"f0:9f:c2:00:00:01","ip":"192.168.1.2","name":"sw-1","type":"usw","model_name":"USW-24","version":"7.0","serial":"S1",
                          "port_table":[{"port_idx":3,"name":"Port 3","speed":1000}]},
                         {"mac":"f0:9f:c2:00:00:02","ip":"192.168.1.3","name":"ap-1","type":"uap","uplink":{"uplink_mac":"f0:9f:c2:00:00:01","type":"wire","uplink_remote_port":3}}]}
                """),
            "GET /api/s/default/stat/sta" => (200, """
                {"data":[{"mac":"aa:00:00:00:00:09","ip":"192.168.1.50","hostname":"phone","is_wired":false,"ap_mac":"f0:9f:c2:00:00:02","essid":"Home","signal":-61}]}
                """),
            _ => null,
        });

        var result = await Read(new NetworkAccess("u", AccessKind.UniFi, device.Address, "admin", "secret", Method: "account"));

        Assert.True(result.Answered, result.Error);
        var ap = Assert.Single(result.Devices, d => d.Name == "ap-1");
        Assert.Equal(TopologyKind.AccessPoint, ap.Kind);
        Assert.Equal(("f0:9f:c2:00:00:01", 1000L), (ap.Uplink!.To, ap.Uplink.SpeedMbps));
        var phone = Assert.Single(result.Devices, d => d.Name == "phone");
        Assert.True(phone.Uplink!.Wireless);
        Assert.Equal(-61, phone.Uplink.SignalDbm);
        Assert.Contains(device.Requests, r => r.Route == "GET /api/self/sites" && r.Cookie?.Contains("unifises=s3ss10n") == true);
    }

    [Fact]
    public async Task UniFiApiKeyReadsIntegrationApi()
    {
        using var device = new FakeDevice((route, _) => route switch
        {
            "GET /proxy/network/integration/v1/sites" => (200, "{\"data\":[{\"id\":\"site-1\",\"name\":\"Default\"}]}"),
            "GET /proxy/network/integration/v1/sites/site-1/devices?offset=0&limit=200" => (200,
                "{\"data\":[{\"id\":\"d1\",\"macAddress\":\"f0:9f:c2:00:00:01\",\"name\":\"gw\",\"features\":[\"gateway\"]},{\"id\":\"d2\",\"macAddress\":\"f0:9f:c2:00:00:02\",\"name\":\"ap\",\"features\":[\"accessPoint\"],\"uplink\":{\"deviceId\":\"d1\"}}],\"totalCount\":2}"),
            "GET /proxy/network/integration/v1/sites/site-1/clients?offset=0&limit=200" => (200,
                "{\"data\":[{\"macAddress\":\"aa:00:00:00:00:09\",\"name\":\"tv\",\"type\":\"WIRELESS\",\"uplinkDeviceId\":\"d2\"}],\"totalCount\":1}"),
            _ => null,
        });

        var result = await Read(new NetworkAccess("k", AccessKind.UniFi, device.Address, Secret: "key-123"));

        Assert.True(result.Answered, result.Error);
        Assert.Equal("f0:9f:c2:00:00:02", Assert.Single(result.Devices, d => d.Name == "tv").Uplink!.To);
        Assert.Equal(TopologyKind.Gateway, Assert.Single(result.Devices, d => d.Name == "gw").Kind);
        Assert.All(device.Requests, r => Assert.Equal("key-123", r.ApiKey));
    }

    [Fact]
    public async Task MikroTikRestReadsRouterAndNeighbors()
    {
        using var device = new FakeDevice((route, _) => route switch
        {
            "GET /rest/system/identity" => (200, "{\"name\":\"gw-mt\"}"),
            "GET /rest/system/resource" => (200, "{\"version\":\"7.12\",\"board-name\":\"hAP ax2\",\"uptime\":\"1d2h\"}"),
            "GET /rest/ip/address" => (200, "[{\"address\":\"127.0.0.1/8\",\"interface\":\"ether1\"}]"),
            "GET /rest/interface" => (200, "[{\"name\":\"ether1\",\"type\":\"ether\",\"mac-address\":\"48:A9:8A:00:00:01\"}]"),
            "GET /rest/ip/neighbor" => (200, "[{\"mac-address\":\"48:A9:8A:00:00:02\",\"identity\":\"sw-mt\",\"interface\":\"ether2\",\"address4\":\"192.168.88.2\",\"discovered-by\":\"lldp\",\"system-caps-enabled\":\"bridge\"}]"),
            _ => null,
        });

        var result = await Read(new NetworkAccess("m", AccessKind.MikroTik, device.Address, "admin", "pw", Method: "rest"));

        Assert.True(result.Answered, result.Error);
        var router = result.Devices[0];
        Assert.Equal(("gw-mt", "RouterOS 7.12", "48:A9:8A:00:00:01"), (router.Name, router.Firmware, router.Mac));
        var neighbor = Assert.Single(result.Devices, d => d.Name == "sw-mt");
        Assert.Equal((TopologyKind.Switch, "ether2"), (neighbor.Kind, neighbor.Uplink!.Port));
        Assert.All(device.Requests, r => Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:pw")), r.Authorization));
    }

    // The connection that passed the local-address check carries the request: one connection a request.
    [Fact]
    public async Task EachRequestGoesOverTheCheckedConnection()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int connections = 0, requests = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                Interlocked.Increment(ref connections);
                var stream = client.GetStream();
                var head = "";
                for (var buffer = new byte[4096]; !head.Contains("\r\n\r\n");)
                    if (await stream.ReadAsync(buffer, 0, buffer.Length) is var read and > 0) head += Encoding.ASCII.GetString(buffer, 0, read);
                    else break;
                if (head.Length == 0) continue;
                Interlocked.Increment(ref requests);
                var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 16\r\nConnection: close\r\n\r\n{\"name\":\"gw-mt\"}");
                await stream.WriteAsync(answer, 0, answer.Length);
            }
        });
        try
        {
            var result = await Read(new NetworkAccess("m", AccessKind.MikroTik, $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", "admin", "pw", Method: "rest"));

            Assert.True(result.Answered, result.Error);
            Assert.Equal(requests, connections);
        }
        finally { listener.Stop(); }
    }

    // A written scheme without a port: the device's own port where the scheme is the one asked for, else the scheme's.
    [Fact]
    public void AnAddressWithASchemeButNoPortKeepsTheDevicesPort()
    {
        using var api = new AccessSession(new NetworkAccess("m", AccessKind.MikroTik, "http://192.168.88.1", "admin", "pw", Method: "api"), new AccessContext([]));
        using var web = new AccessSession(new NetworkAccess("o", AccessKind.OpnSense, "http://192.168.1.1"), new AccessContext([]));

        Assert.Equal(8728, api.Base(8728, null, "http").Port);
        Assert.Equal(80, web.Base(443).Port);
    }

    [Fact]
    public async Task MikroTikRefusalIsReportedAsDenied()
    {
        using var device = new FakeDevice((_, _) => (401, "{}"));

        var result = await Read(new NetworkAccess("m", AccessKind.MikroTik, device.Address, "admin", "bad", Method: "rest"));

        Assert.False(result.Answered);
        Assert.Equal("Access denied: check the user name and password.", result.Error);
    }

    [Fact]
    public async Task OmadaOpenApiReadsDevicesAndClients()
    {
        using var device = new FakeDevice((route, _) => route switch
        {
            "GET /api/info" => (200, "{\"errorCode\":0,\"result\":{\"omadacId\":\"oc1\"}}"),
            "POST /openapi/authorize/token?grant_type=client_credentials" => (200, "{\"errorCode\":0,\"result\":{\"accessToken\":\"T0K\"}}"),
            "GET /openapi/v1/oc1/sites?page=1&pageSize=100" => (200, "{\"errorCode\":0,\"result\":{\"data\":[{\"siteId\":\"s1\",\"name\":\"Home\"}]}}"),
            "GET /openapi/v1/oc1/sites/s1/devices?page=1&pageSize=1000" => (200,
                "{\"errorCode\":0,\"result\":{\"data\":[{\"mac\":\"50-C7-BF-00-00-01\",\"ip\":\"192.168.0.2\",\"name\":\"sw-om\",\"type\":\"switch\"}]}}"),
            "GET /openapi/v1/oc1/sites/s1/clients?page=1&pageSize=1000" => (200,
                "{\"errorCode\":0,\"result\":{\"data\":[{\"mac\":\"AA-00-00-00-00-07\",\"ip\":\"192.168.0.70\",\"name\":\"nas\",\"wireless\":false,\"switchMac\":\"50-C7-BF-00-00-01\",\"port\":4}]}}"),
            _ => null,
        });

        var result = await Read(new NetworkAccess("o", AccessKind.Omada, device.Address, "client", "secret", Method: "openapi"));

        Assert.True(result.Answered, result.Error);
        Assert.Equal(TopologyKind.Switch, Assert.Single(result.Devices, d => d.Name == "sw-om").Kind);
        var nas = Assert.Single(result.Devices, d => d.Name == "nas");
        Assert.Equal(("50-C7-BF-00-00-01", "Port 4"), (nas.Uplink!.To, nas.Uplink.Port));
        Assert.Contains(device.Requests, r => r.Route.StartsWith("GET /openapi/v1/oc1/sites/s1/devices") && r.Authorization == "AccessToken=T0K");
    }

    [Fact]
    public async Task FritzBoxReadsTr064HostList()
    {
        const string Envelope = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{0}</s:Body></s:Envelope>";
        using var device = new FakeDevice((route, soap) => (route, soap?.Trim('"')) switch
        {
            ("GET /tr64desc.xml", _) => (200, "<root><device><serviceList>" +
                "<service><serviceType>urn:dslforum-org:service:DeviceInfo:1</serviceType><controlURL>/upnp/control/deviceinfo</controlURL></service>" +
                "<service><serviceType>urn:dslforum-org:service:Hosts:1</serviceType><controlURL>/upnp/control/hosts</controlURL></service>" +
                "</serviceList></device></root>"),
            (_, "urn:dslforum-org:service:DeviceInfo:1#GetInfo") => (200, string.Format(Envelope,
                "<u:GetInfoResponse xmlns:u=\"urn:dslforum-org:service:DeviceInfo:1\"><NewManufacturerName>AVM</NewManufacturerName><NewModelName>FRITZ!Box 7590</NewModelName><NewSerialNumber>F1</NewSerialNumber><NewSoftwareVersion>154.07.57</NewSoftwareVersion><NewUpTime>3600</NewUpTime></u:GetInfoResponse>")),
            (_, "urn:dslforum-org:service:Hosts:1#X_AVM-DE_GetHostListPath") => (200, string.Format(Envelope,
                "<u:X_AVM-DE_GetHostListPathResponse xmlns:u=\"urn:dslforum-org:service:Hosts:1\"><NewX_AVM-DE_HostListPath>/devicehostlist.lua?sid=1</NewX_AVM-DE_HostListPath></u:X_AVM-DE_GetHostListPathResponse>")),
            ("GET /devicehostlist.lua?sid=1", _) => (200, "<List><Item><MACAddress>AA:00:00:00:00:33</MACAddress><IPAddress>192.168.178.33</IPAddress><HostName>laptop</HostName><Active>1</Active><InterfaceType>Ethernet</InterfaceType><X_AVM-DE_Port>2</X_AVM-DE_Port><X_AVM-DE_Speed>1000</X_AVM-DE_Speed></Item></List>"),
            _ => ((int, string)?)null,
        }, port: 49000);

        var result = await Read(new NetworkAccess("f", AccessKind.FritzBox, "127.0.0.1", "fritz", "pw"));

        Assert.True(result.Answered, result.Error);
        Assert.Contains(result.Devices, d => d.Model == "FRITZ!Box 7590" && d.Firmware?.Contains("154.07.57") == true);
        Assert.Contains(result.Devices, d => d.Name == "laptop" && d.Address == "192.168.178.33");
    }
}

public class TrustTests
{
    [Fact]
    public async Task FirstCertificateIsPinnedAndAChangedOneRefused()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-tls-" + Guid.NewGuid().ToString("N"))).FullName;
        int port;
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        System.Diagnostics.Process.Start("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {folder}/k.pem -out {folder}/c.pem -days 2 -subj /CN=device").WaitForExit();
        using var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl",
            $"s_server -accept 127.0.0.1:{port} -cert {folder}/c.pem -key {folder}/k.pem -www -quiet") { UseShellExecute = false, RedirectStandardInput = true })!;
        try
        {
            // Wait until the server listens (a loaded machine takes longer than a fixed pause).
            for (var deadline = DateTime.UtcNow.AddSeconds(20); ; await Task.Delay(100))
            {
                try { using var client = new System.Net.Sockets.TcpClient(); await client.ConnectAsync(IPAddress.Loopback, port); break; }
                catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < deadline) { }
            }
            var pin = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(
                new System.Security.Cryptography.X509Certificates.X509Certificate2($"{folder}/c.pem").GetRawCertData())).Replace("-", "");
            var access = new NetworkAccess("m", AccessKind.MikroTik, $"https://127.0.0.1:{port}", "admin", "pw", Method: "rest");

            var first = await DeviceAccess.ReadAsync(access, new AccessContext([]), CancellationToken.None);
            var changed = await DeviceAccess.ReadAsync(access with { Certificate = new string('0', 64) }, new AccessContext([]), CancellationToken.None);

            Assert.Equal(pin, first.Certificate);
            Assert.False(changed.Answered);
            Assert.Equal("The device's certificate has changed since it was first trusted.", changed.Error);
        }
        finally
        {
            server.Kill();
            Directory.Delete(folder, true);
        }
    }
}
