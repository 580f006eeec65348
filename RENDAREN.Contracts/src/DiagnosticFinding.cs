/*
 * Describes one diagnostic result: its severity, affected object, evidence, navigation target,
 * lifecycle times and causes, and an optional repair whose offering is gated by CanOfferRepair.
 */
namespace RENDAREN.Contracts;

public sealed record DiagnosticFinding(
    string Id,
    string Title,
    DiagnosticSeverity Severity,
    DiagnosticConfidence Confidence,
    RendarenObjectReference AffectedObject,
    IReadOnlyList<DiagnosticEvidence> Evidence,
    RendarenNavigationRequest Navigation,
    string? RepairId = null)
{
    public string Kind { get; init; } = string.Empty;
    public string SourceModule { get; init; } = string.Empty;
    public string SourceProvider { get; init; } = string.Empty;
    public string Computer { get; init; }
    public DiagnosticFindingState State { get; init; }
    public string Explanation { get; init; } = string.Empty;
    public string SuspectedCause { get; init; }
    public string ConfirmedCause { get; init; }
    public DateTimeOffset? FirstSeen { get; init; }
    public DateTimeOffset? LastChecked { get; init; }
    public DateTimeOffset? ResolvedAt { get; init; }
    public DiagnosticConfidence RepairConfidence { get; init; }
    /// <summary>
    /// Unlike the init-only members, this can be reassigned after construction, which changes what
    /// CanOfferRepair returns.
    /// </summary>
    public DiagnosticRepairEligibility RepairEligibility { get; set; }

    /// <summary>
    /// True only if every gate holds: State is Active, RepairId and ConfirmedCause are non-blank,
    /// eligibility is Eligible and repair confidence is Confirmed. Evidence must also be non-null
    /// and non-empty, and each item must be non-null with a non-blank Source and Observation and a
    /// non-default ObservedAt, so an empty list gives false.
    /// </summary>
    public bool CanOfferRepair =>
        State == DiagnosticFindingState.Active
        && !string.IsNullOrWhiteSpace(RepairId)
        && RepairEligibility == DiagnosticRepairEligibility.Eligible
        && RepairConfidence == DiagnosticConfidence.Confirmed
        && !string.IsNullOrWhiteSpace(ConfirmedCause)
        && Evidence is { Count: > 0 } evidence
        && evidence.All(e => e is not null
            && !string.IsNullOrWhiteSpace(e.Source)
            && !string.IsNullOrWhiteSpace(e.Observation)
            && e.ObservedAt != default);
}
