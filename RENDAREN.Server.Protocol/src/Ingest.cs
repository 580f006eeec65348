using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENDAREN.Server.Protocol;

/// <summary>
/// WA-130: one JSON vocabulary per ingest endpoint. Server and agent
/// reference the SAME types, so a field rename can be a compile error instead
/// of drifting twice.
/// </summary>
public static class Ingest
{
    public const int Version = 1;

    public const string AuthenticationScheme = "RENDAREN-Agent";

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower, allowIntegerValues: true) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

// --- Enrolment ---------------------------------------------------------------

public sealed record HostFacts(
    string Hostname,
    string Platform,
    string OsName,
    string OsVersion,
    string Architecture,
    string? Model = null,
    string? Manufacturer = null,
    string? Serial = null);

public sealed record EnrollRequest(
    int Protocol,
    string Token,
    string PublicKey,
    HostFacts Host,
    string AgentVersion);

public sealed record AgentPolicy(
    int IntervalSeconds = 900,
    bool ActiveDiscovery = true);

public sealed record EnrollResponse(
    string AgentId,
    AgentPolicy Policy);
