using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RENDAREN.Network;

/// <summary>
/// SSDP discovery (UDP multicast) followed by a read-only fetch of each
/// answer's device description.
///
/// Every field read from a description (friendlyName, manufacturer, ...) is
/// untrusted device input: control-stripped and length-limited. The SERVER
/// header is length-limited.
/// </summary>
public static class UpnpDiscovery
{
    /// <summary>
    /// Searches from every local IPv4 source on <paramref name="localAddresses"/>
    /// (link-local addresses excluded). <paramref name="listen"/> is the receive
    /// window after the search. Duplicate answers are collapsed by source
    /// address, keeping the first LOCATION seen.
    /// </summary>
    public static async Task<IReadOnlyList<UpnpDevice>> SearchAsync(
        IEnumerable<IPAddress> localAddresses, TimeSpan listen, CancellationToken token)
    {
        var sources = localAddresses
            .Where(ip => ip != null
                && ip.AddressFamily == AddressFamily.InterNetwork
                && SnmpInventory.IsLocal(ip)
                && !ip.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .Distinct()
            .ToArray();
        byte[] search = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            "HOST: 239.255.255.250:1900\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            "MX: 2\r\n" +
            "ST: ssdp:all\r\n" +
            "\r\n");
        Dictionary<string, (string Location, string Server)> answers = new(StringComparer.Ordinal);

        await Task.WhenAll(sources.Select(async source =>
        {
            UdpClient udp;
            try { udp = new(new IPEndPoint(source, 0)); }
            catch (SocketException) { return; }
            using (udp)
            {
                var group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                try
                {
                    // Two sends: one datagram is routinely lost on a busy segment.
                    for (int i = 0; i < 2; i++)
                        await udp.SendAsync(search, group, token);
                }
                catch (SocketException)
                {
                    // One source interface that will not send is not a failed search.
                    return;
                }
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(listen);
                try
                {
                    while (true)
                    {
                        var got = await udp.ReceiveAsync(deadline.Token);
                        var (location, server) = ParseResponse(
                            Encoding.UTF8.GetString(got.Buffer));
                        string from = got.RemoteEndPoint.Address.ToString();
                        lock (answers)
                        {
                            // First LOCATION wins.
                            if (!answers.TryGetValue(from, out var kept) || kept.Location == null)
                                answers[from] = (location, server);
                        }
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // The listen window closed: the normal way out.
                }
                catch (SocketException)
                {
                    // One source interface going away mid-search is ordinary.
                }
            }
        }));

        using var http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(2),
        })
        { Timeout = TimeSpan.FromSeconds(3) };

        List<UpnpDevice> devices = new();
        await Parallel.ForEachAsync(answers.Take(64), new ParallelOptions
        { MaxDegreeOfParallelism = 4, CancellationToken = token },
            async (answer, ct) =>
            {
                Uri location = Uri.TryCreate(answer.Value.Location,
                    UriKind.Absolute, out Uri parsed) ? parsed : null;
                if (location == null)
                {
                    lock (devices)
                        devices.Add(new(answer.Key, null, null, null, null, ""));
                    return;
                }
                try
                {
                    using var response = await http.GetAsync(location, ct);
                    response.EnsureSuccessStatusCode();
                    string xml = await response.Content.ReadAsStringAsync(ct);
                    UpnpDevice device = ParseDescription(answer.Key, xml, answer.Value.Server, location);
                    lock (devices)
                        devices.Add(device);
                }
                catch (Exception ex) when (ex is HttpRequestException or TimeoutException
                    or TaskCanceledException or XmlException or OperationCanceledException or ArgumentException)
                {
                    // No description: still a topology entry, just a nameless one.
                    lock (devices)
                        devices.Add(new(answer.Key, null, null, null, null, answer.Value.Server));
                }
            });
        return devices.OrderBy(d => d.Address, StringComparer.Ordinal).ToArray();
    }

    /// <summary>LOCATION and SERVER out of an M-SEARCH response; SERVER is
    /// length-capped.</summary>
    public static (string? Location, string? Server) ParseResponse(string text)
    {
        string location = null, server = null;
        foreach (string line in text.Split("\r\n"))
        {
            int colon = line.IndexOf(':');
            if (colon <= 0)
                continue;
            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            if (key.Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
                location = value;
            else if (key.Equals("SERVER", StringComparison.OrdinalIgnoreCase))
                server = value.Length > 120 ? value[..120] : value;
        }
        return (location, server);
    }

    /// <summary>The <c>device</c> element out of a UPnP 1.0 description
    /// document. Returns whatever parsed: even a gateway without the full
    /// service list keeps its name.</summary>
    public static UpnpDevice ParseDescription(string address, string xml, string server,
        Uri location = null)
    {
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            {
                // Device XML has never needed a DTD or an external entity,
                // and this runs against attacker-shaped input.
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 256 * 1024,
            });
            XElement root = XDocument.Load(reader).Root;
            // Namespaces are skipped on purpose: vendor trees are namespaced
            // half the time and not the other half, and the local names are
            // what the spec fixes.
            XElement device = root?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "device");
            string Field(string name) => device?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } v ? Clean(v) : null;

            UpnpService wan = null;
            // URLBase wins over LOCATION when both are present (pre-1.1
            // descriptions); neither present is spec-legal and common.
            string urlBase = device?.Document?.Root?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value.Trim();
            Uri baseUri = Uri.TryCreate(urlBase, UriKind.Absolute, out Uri explicitBase)
                ? explicitBase : location;
            foreach (XElement svc in device?.Document?.Root?.Descendants()
                .Where(e => e.Name.LocalName == "service") ?? [])
            {
                string type = svc.Elements().FirstOrDefault(
                    e => e.Name.LocalName == "serviceType")?.Value.Trim();
                string control = svc.Elements().FirstOrDefault(
                    e => e.Name.LocalName == "controlURL")?.Value.Trim();
                if (type == null || control == null)
                    continue;
                if (!(type.Contains(":WANIPConnection:", StringComparison.Ordinal)
                      || type.Contains(":WANPPPConnection:", StringComparison.Ordinal)))
                    continue;
                if ((baseUri != null ? Uri.TryCreate(baseUri, control, out Uri resolved)
                                     : Uri.TryCreate(control, UriKind.Absolute, out resolved))
                    && resolved.Scheme == Uri.UriSchemeHttp
                    && resolved.Host == address)
                {
                    wan = new UpnpService(type, resolved);
                    // WANIPConnection beats a PPP twin on the same device.
                    if (type.Contains(":WANIPConnection:", StringComparison.Ordinal))
                        break;
                }
            }

            return new UpnpDevice(
                address,
                Field("friendlyName"), Field("manufacturer"), Field("modelName"),
                Field("deviceType"), server, wan, Field("serialNumber"));
        }
        catch (XmlException)
        {
            return new UpnpDevice(address, null, null, null, null, server);
        }
    }

    /// <summary>Control characters become spaces; the result is capped at
    /// 120 characters.</summary>
    static string Clean(string text)
    {
        if (text == null)
            return null;
        string visible = new(text
            .Select(c => char.IsControl(c) ? ' ' : c)
            .ToArray());
        return visible.Length <= 120 ? visible : visible[..120];
    }
}
