using RENDAREN.Contracts;

namespace RENDAREN.Network;

/// <summary>A finding of the network diagnosis: what it concerns, what was seen and where to look.</summary>
public sealed record NetworkFinding(string Id, string Title, DiagnosticSeverity Severity, DiagnosticConfidence Confidence,
    NetworkObjectReference AffectedObject, IReadOnlyList<NetworkEvidence> Evidence, NetworkNavigationRequest Navigation, string? RepairId = null);

public sealed record NetworkEvidence(string Source, string Subject, string Observation, DateTimeOffset ObservedAt);
