using System.Net;
using System.Text.Json.Nodes;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>What a provider collected in one cycle: the content of a report.</summary>
public sealed class Collected
{
    public HostFacts? Host { get; set; }
    public List<Capability> Capabilities { get; } = [];
    public List<Finding> Findings { get; } = [];
    public List<Observation> Observations { get; } = [];
    public Dictionary<string, JsonNode?> Inventory { get; } = new(StringComparer.Ordinal);
}

/// <summary>How a command ended. An <see cref="ICommandRunner"/> returns null instead when the tool is absent.</summary>
public sealed record CommandResult(int ExitCode, string Output, bool TimedOut);

/// <summary>One service announced over mDNS, as avahi-browse or dns-sd resolved it.</summary>
public sealed record AnnouncedService(string Type, string Instance, string Host, int Port,
    IReadOnlyList<string> Addresses, IReadOnlyList<string>? Text = null);

/// <summary>The server answered, and said no.</summary>
public sealed class ServerRefused(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}

public static class JsonArrays
{
    public static JsonArray ToJsonArray(this IEnumerable<JsonNode?> items) => new([.. items]);
}
