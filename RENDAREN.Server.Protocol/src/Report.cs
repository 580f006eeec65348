/*
 * Immutable agent report that bundles host facts, capabilities, findings, observations and
 * inventory under a protocol number.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RENDAREN.Server.Protocol;

public sealed record Report(
    int Protocol,
    string ReportId,
    string AgentVersion,
    DateTimeOffset CollectedAt,
    HostFacts Host,
    IReadOnlyList<Capability> Capabilities,
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<Observation> Observations,
    IReadOnlyDictionary<string, JsonNode?> Inventory);
