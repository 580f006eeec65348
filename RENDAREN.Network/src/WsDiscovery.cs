/*
 * Finds devices on the local networks with WS-Discovery and turns their replies into
 * DiscoveredDevice records. SearchAsync multicasts Probe messages from one socket per adapter and
 * collects the replies, which ParseMatches accepts only when they answer a MessageID that socket
 * sent. It then fetches each match's metadata through MetadataAsync, using at most eight requests
 * at a time, and builds devices with ToDevice, which draws on ParseMetadata results and ONVIF
 * scopes. Load parses every reply and returns null for malformed XML.
 */
using RENDAREN.Theming;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace RENDAREN.Network;

public static partial class WsDiscovery
{
    /// <summary>
    /// The UDP destination port for probes; replies come back to each socket's own ephemeral port.
    /// </summary>
    public const int Port = 3702;

    /// <summary>
    /// The IPv4 multicast group that every probe is sent to.
    /// </summary>
    private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");
    private const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    private const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    private const string Discovery = "http://schemas.xmlsoap.org/ws/2005/04/discovery";

    /// <summary>
    /// When types is null, the Probe has no Types element, so any service may answer. The dn prefix
    /// is declared here so that a caller's "dn:NetworkVideoTransmitter" resolves to the ONVIF
    /// namespace.
    /// </summary>
    public static string Probe(string messageId, string? types) =>
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"{Soap}\" " +
        $"xmlns:wsa=\"{Addressing}\" xmlns:wsd=\"{Discovery}\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
        $"<soap:Header><wsa:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</wsa:To>" +
        $"<wsa:Action>{Discovery}/Probe</wsa:Action>" +
        $"<wsa:MessageID>{messageId}</wsa:MessageID></soap:Header><soap:Body><wsd:Probe>" +
        (types is null ? "" : $"<wsd:Types>{types}</wsd:Types>") +
        $"</wsd:Probe></soap:Body></soap:Envelope>";

    /// <summary>WS-Transfer GET of a discovered service's metadata, sent to its own device service URL.</summary>
    public static string MetadataRequest(string endpoint, string messageId) =>
        $"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"{Soap}\" xmlns:wsa=\"{Addressing}\">" +
        $"<soap:Header><wsa:To>{SecurityElement.Escape(endpoint)}</wsa:To>" +
        "<wsa:Action>http://schemas.xmlsoap.org/ws/2004/09/transfer/Get</wsa:Action>" +
        $"<wsa:MessageID>{messageId}</wsa:MessageID>" +
        $"<wsa:ReplyTo><wsa:Address>{Addressing}/role/anonymous</wsa:Address></wsa:ReplyTo></soap:Header><soap:Body/></soap:Envelope>";

    /// <summary>
    /// Any XmlException yields null. Exceeding the 1 MiB character cap also raises one, as does a
    /// DTD, because DTDs are prohibited.
    /// </summary>
    internal static XDocument? Load(string xml)
    {
        try
        {
            using StringReader text = new(xml);
            using XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1 << 20 });
            return XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches on local name only and at any depth, so replies using any namespace prefix or
    /// nesting are read the same way.
    /// </summary>
    private static IEnumerable<XElement> Named(XContainer root, string name) =>
        root.Descendants().Where(e => e.Name.LocalName == name);

    /// <summary>
    /// Splits a whitespace-separated list such as Types or XAddrs. A missing element gives an empty
    /// array.
    /// </summary>
    private static string[] Words(XElement? element) =>
        element?.Value.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries) ?? [];

    /// <summary>
    /// Returns nothing unless the first RelatesTo equals one of the MessageIDs in sent, so stray or
    /// unsolicited multicast replies are dropped.
    /// </summary>
    public static IReadOnlyList<WsdMatch> ParseMatches(string xml, ISet<string> sent)
    {
        if (Load(xml) is not { } document)
            return Array.Empty<WsdMatch>();
        string? relatesTo = Named(document, "RelatesTo").FirstOrDefault()?.Value.Trim();
        if (relatesTo is null || !sent.Contains(relatesTo))
            return Array.Empty<WsdMatch>();
        return Named(document, "ProbeMatch")
            .Select(match => new WsdMatch(
                Named(match, "Address").FirstOrDefault()?.Value.Trim() ?? "",
                Words(Named(match, "Types").FirstOrDefault()).Select(t => t[(t.LastIndexOf(':') + 1)..]).ToArray(),
                Words(Named(match, "Scopes").FirstOrDefault()),
                Words(Named(match, "XAddrs").FirstOrDefault())))
            .Where(m => m.Endpoint.Length is > 0 and <= 512)
            .ToArray();
    }

    public static WsdMetadata? ParseMetadata(string xml)
    {
        if (Load(xml) is not { } document)
            return null;

        // Gives the first element with this name whose trimmed value has 1 to 255 characters and
        // no control characters, or null if there is none.
        string? Leaf(string name) => Named(document, name).Select(e => e.Value.Trim())
            .FirstOrDefault(v => v.Length is > 0 and <= 255 && !v.Any(char.IsControl));

        string? model = Leaf("ModelName");
        string? number = Leaf("ModelNumber");
        // Adds the number when the model name lacks it: "LaserJet" with "M404" gives "LaserJet
        // M404", while "LaserJet M404" with "M404" stays unchanged.
        if (number is not null && model is not null && !model.Contains(number, StringComparison.OrdinalIgnoreCase))
            model = $"{model} {number}";

        // Keeps only the part before the first slash, so "PC01/Domain:X" gives "PC01". When
        // Computer is present, every other field is discarded.
        string? computer = Leaf("Computer")?.Split('/')[0];
        WsdMetadata result = computer is null
            ? new WsdMetadata(Leaf("Manufacturer"), model ?? number, Leaf("FriendlyName"), Leaf("FirmwareVersion"), Leaf("SerialNumber"), null)
            : new WsdMetadata(null, null, null, null, null, computer);
        // Metadata with all six fields null is reported as null, not as an empty record.
        return result == new WsdMetadata(null, null, null, null, null, null) ? null : result;
    }

    private static string? Scope(WsdMatch match, string key) =>
        match.Scopes
            .Where(s => s.StartsWith($"onvif://www.onvif.org/{key}/", StringComparison.OrdinalIgnoreCase))
            .Select(s => Uri.UnescapeDataString(s[(23 + key.Length)..]).Replace('_', ' ').Trim())
            .FirstOrDefault(s => s.Length is > 0 and <= 255);

    public static DiscoveredDevice ToDevice(string address, WsdMatch match, WsdMetadata? metadata)
    {
        // Print and scan types map to Printer and NetworkVideoTransmitter maps to Camera. A
        // printer type wins when both are present, and anything else leaves kind null.
        bool Is(string type) => match.Types.Contains(type, StringComparer.OrdinalIgnoreCase);
        TopologyKind? kind = Is("PrintDeviceType") || Is("ScanDeviceType")
            ? TopologyKind.Printer
            : Is("NetworkVideoTransmitter")
                ? TopologyKind.Camera
                : (TopologyKind?)null;
        List<TopologyFact> facts = [new TopologyFact("WS-Discovery", string.Join(" ", match.Types))];
        if (Scope(match, "location") is { } location)
            facts.Add(new TopologyFact(DiscoveryStrings.Snmp_Location, location));
        // A WS-Metadata Host name wins: the instance-level scope is often a product slogan.
        return new DiscoveredDevice("WS-Discovery", address,
            metadata?.Computer ?? metadata?.FriendlyName ?? Scope(match, "name"),
            metadata?.Model ?? Scope(match, "hardware"), metadata?.Firmware, metadata?.Serial, null, null, kind, metadata?.Manufacturer, facts, null);
    }

    /// <summary>One ephemeral UDP port per adapter: 3702 often belongs to a printer's spooler.</summary>
    public static async Task<IReadOnlyList<DiscoveredDevice>> SearchAsync(
        IReadOnlyList<NetworkAdapterInfo> adapters, TimeSpan listen, CancellationToken token)
    {
        // Networks are deduplicated by local address and capped at 16 sockets.
        var networks = DiscoveryProtocols.Networks(adapters)
            .GroupBy(n => n.Address).Select(g => g.First()).Take(16).ToArray();
        if (networks.Length == 0)
            return Array.Empty<DiscoveredDevice>();

        // Keyed by endpoint, ignoring case. TryAdd keeps the first reply for each endpoint across
        // all adapters.
        var matches = new System.Collections.Concurrent.ConcurrentDictionary<string, (string Source, WsdMatch Match)>(StringComparer.OrdinalIgnoreCase);

        await Task.WhenAll(networks.Select(async n =>
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each adapter listens for the same span and stops on its own, independent of the
            // caller's token.
            deadline.CancelAfter(listen);
            try
            {
                using UdpClient udp = new(new IPEndPoint(n.Address, 0));
                // Sends multicast out through this adapter, and the TTL of 1 keeps probes on the
                // local link.
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, n.Address.GetAddressBytes());
                udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);

                HashSet<string> sent = new(StringComparer.Ordinal);
                // Sends one untyped probe and one camera-typed probe, each with its own MessageID.
                // Both IDs are recorded so either reply is accepted.
                foreach (string? types in new string?[] { null, "dn:NetworkVideoTransmitter" })
                {
                    string messageId = "urn:uuid:" + Guid.NewGuid();
                    sent.Add(messageId);
                    byte[] probe = Encoding.UTF8.GetBytes(Probe(messageId, types));
                    // Each probe is sent twice, because UDP datagrams can be lost.
                    for (int i = 0; i < 2; i++)
                        await udp.SendAsync(probe, new IPEndPoint(Group, Port), deadline.Token);
                }

                // The 256 cap counts matches from every adapter together, and it is checked only
                // after a receive completes. Otherwise the deadline ends the loop.
                while (matches.Count < 256)
                {
                    UdpReceiveResult received = await udp.ReceiveAsync(deadline.Token);
                    // Skips senders that SnmpInventory.IsLocal rejects and datagrams larger than
                    // 64 KiB.
                    if (!SnmpInventory.IsLocal(received.RemoteEndPoint.Address) || received.Buffer.Length > 65536)
                        continue;
                    foreach (WsdMatch match in ParseMatches(Encoding.UTF8.GetString(received.Buffer), sent))
                        matches.TryAdd(match.Endpoint, (received.RemoteEndPoint.Address.ToString(), match));
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
            }
            catch (SocketException)
            {
            }
        }));
        // Cancellation raised here stops the search before any metadata request is sent.
        token.ThrowIfCancellationRequested();

        using HttpClient http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(2) })
            { Timeout = TimeSpan.FromSeconds(3), MaxResponseContentBufferSize = 1 << 20 };
        using SemaphoreSlim parallel = new(8);
        // Metadata is resolved for at most 64 matches.
        DiscoveredDevice[] resolved = await Task.WhenAll(matches.Values.Take(64).Select(async found =>
        {
            // The wait happens before the try block, so Release runs only after a slot was
            // actually acquired.
            await parallel.WaitAsync(token);
            try
            {
                var (address, match) = found;
                var metadata = await MetadataAsync(http, address, match, token);
                return ToDevice(address, match, metadata);
            }
            finally
            {
                parallel.Release();
            }
        }));

        // Several probes match one printer; keep the richest answer per address.
        return resolved.GroupBy(d => d.Address).Select(g =>
            g.OrderByDescending(d => d.Kind.HasValue).ThenByDescending(d => d.Model is not null).First()
                with { Facts = g.SelectMany(d => d.Facts ?? []).Distinct().ToArray() }).ToArray();
    }
}
