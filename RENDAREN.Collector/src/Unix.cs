using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RENDAREN.Network;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>What the Linux and macOS providers share: reading tool output, and the shapes of a report.</summary>
internal static class Unix
{
    /// <summary>A value as text: strings as they are, numbers and booleans written out; empty is null.</summary>
    public static string? Text(JsonNode? node) => node switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text.Trim() is { Length: > 0 } t ? t : null,
        JsonValue value => value.ToJsonString(),
        _ => null,
    };

    public static long? Number(JsonNode? node) => node is JsonValue value && value.TryGetValue<double>(out var number)
        ? (long)number : Number(Text(node));

    /// <summary>The whole number a text starts with ("-52 dBm", "87%"), or null.</summary>
    public static long? Number(string? text) =>
        text is not null && Regex.Match(text, @"^\s*([-+]?\d+)") is { Success: true } m
        && long.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : null;

    public static JsonNode? Json(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>An XML property list as JSON.</summary>
    public static JsonNode? Plist(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return XDocument.Parse(text).Root?.Elements().Select(Plist).FirstOrDefault(); }
        catch (System.Xml.XmlException) { return null; }
    }

    static JsonNode? Plist(XElement e) => e.Name.LocalName switch
    {
        "dict" => new JsonObject(e.Elements("key").Select(k => KeyValuePair.Create(k.Value, k.ElementsAfterSelf().FirstOrDefault() is { } v ? Plist(v) : null))
            .GroupBy(p => p.Key).Select(g => g.First())),
        "array" => new JsonArray([.. e.Elements().Select(Plist)]),
        "integer" => long.TryParse(e.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : null,
        "real" => double.TryParse(e.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
        "true" => true,
        "false" => false,
        _ => e.Value,
    };

    public static JsonObject Object<T>(IEnumerable<KeyValuePair<string, T>> pairs) =>
        new(pairs.GroupBy(p => p.Key).Select(g => KeyValuePair.Create(g.Key, g.First().Value is { } v ? JsonValue.Create(v.ToString()) : (JsonNode?)null)));

    /// <summary>"key SEP value" lines, both trimmed; the first of a key counts.</summary>
    public static Dictionary<string, string> Pairs(string text, char separator)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
            if (line.Split([separator], 2) is [var key, var value] && key.Trim().Length > 0 && !pairs.ContainsKey(key.Trim()))
                pairs[key.Trim()] = value.Trim();
        return pairs;
    }

    /// <summary>Runs one collection step. A step that fails is recorded as a failed capability; the rest run anyway.</summary>
    public static async Task Guard(Collected into, string capability, string? tool, Func<Task> step, CancellationToken stop)
    {
        try { await step(); }
        catch (Exception error) when (!stop.IsCancellationRequested)
        {
            into.Capabilities.Add(new Capability(capability, CapabilityState.Failed, tool, error.Message));
        }
    }

    public static Finding Finding(string id, string title, string severity, string? detail, string evidence, string source,
        DateTimeOffset at, string state) =>
        new(id, title, state, severity, detail, [evidence], at, source);

    /// <summary>A finding for a volume with less than a tenth free (error below a twentieth), else null.</summary>
    public static Finding? Full(string id, string name, long total, long free, string evidence, string source, DateTimeOffset at)
    {
        if (total <= 0 || free < 0) return null;
        var share = (double)free / total;
        return share >= 0.10 ? null
            : Finding(id, $"{name} is {Math.Round(100 - share * 100):0} % full", share < 0.05 ? "error" : "warning",
                $"{free / (1024 * 1024):N0} MB of {total / (1024 * 1024):N0} MB free.", evidence, source, at, "confirmed");
    }

    /// <summary>The output of a command that ended well, trimmed; null when it is absent, failed or said nothing.</summary>
    public static async Task<string?> OutputAsync(ICommandRunner runner, string file, TimeSpan limit, CancellationToken stop, params string[] arguments) =>
        await runner.RunAsync(file, arguments, limit, stop) is { ExitCode: 0, TimedOut: false, Output: var output } && output.Trim().Length > 0
            ? output.Trim() : null;

    /// <summary>The network of an address in CIDR form, or null.</summary>
    public static string? Subnet(string ip, int prefix)
    {
        if (!IPAddress.TryParse(ip, out var address)) return null;
        var bytes = address.GetAddressBytes();
        if (prefix < 0 || prefix > bytes.Length * 8) return null;
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] &= (byte)(i * 8 >= prefix ? 0 : i * 8 + 8 <= prefix ? 0xff : 0xff << (8 - prefix % 8));
        return $"{new IPAddress(bytes)}/{prefix}";
    }

    /// <summary>Duplex from a medium text ("full-duplex", lldpd's "1000BaseTFD").</summary>
    public static bool? MediumDuplex(string? medium) =>
        medium is null ? null
        : medium.Contains("full-duplex", StringComparison.OrdinalIgnoreCase) || medium.EndsWith("FD", StringComparison.Ordinal) ? true
        : medium.Contains("half-duplex", StringComparison.OrdinalIgnoreCase) || medium.EndsWith("HD", StringComparison.Ordinal) ? false
        : null;

    /// <summary>Speed in Mbps from a medium text ("1000baseT", "10Gbase-T").</summary>
    public static long? MediumSpeed(string? medium) =>
        medium is not null && Regex.Match(medium, @"(\d+)(G?)base", RegexOptions.IgnoreCase) is { Success: true } m
            ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * (m.Groups[2].Length > 0 ? 1000 : 1) : null;

    /// <summary>The centre frequency of a Wi-Fi channel ("36 (5GHz, 80MHz)", "6"); 0 when unknown.</summary>
    public static int Frequency(string? channel)
    {
        if (Number(channel) is not { } n || n <= 0) return 0;
        if (channel!.Contains("6GHz", StringComparison.OrdinalIgnoreCase)) return 5950 + 5 * (int)n;
        return n == 14 ? 2484 : n < 14 ? 2407 + 5 * (int)n : 5000 + 5 * (int)n;
    }

    public static Observation Observation(TopologyObservation o) =>
        new(o.Id, o.Kind, o.Layer, o.Source, o.Confidence, o.ObservedAt, o.TtlSeconds,
            new NetworkScope(o.Scope.Interface, o.Scope.Subnet, o.Scope.Vlan), Endpoint(o.Subject)!,
            Endpoint(o.Peer), o.Evidence,
            o.Link is { } l ? new LinkFacts(l.SpeedMbps, l.FullDuplex, l.SignalDbm, l.SignalPercent, l.Mtu) : null);

    static Endpoint? Endpoint(ObservedEndpoint? e) => e is null ? null
        : new(e.Self, e.ChassisId, e.PortId, e.PortDescription, e.Mac, e.Addresses, e.Name, e.Serial, e.Model, e.Vendor);
}
