/*
 * Immutable record for one observation about a subject endpoint and an optional peer.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENDAREN.Server.Protocol;

public sealed record Observation(
    string Id,
    string Kind,
    string Layer,
    string Source,
    string Confidence,
    DateTimeOffset ObservedAt,
    int TtlSeconds,
    NetworkScope Scope,
    Endpoint Subject,
    Endpoint? Peer,
    string Evidence,
    LinkFacts? Link = null);
