/*
 * Immutable record of one observation: its source, subject, text and time.
 */
namespace RENDAREN.Contracts;

public sealed record DiagnosticEvidence(
    string Source,
    string Subject,
    string Observation,
    DateTimeOffset ObservedAt);
