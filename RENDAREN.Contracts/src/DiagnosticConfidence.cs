/*
 * Ranks how certain a diagnostic finding is, from suspected to confirmed.
 */
namespace RENDAREN.Contracts;

public enum DiagnosticConfidence
{
    Suspected,
    Confirmed,
    Unknown
}
