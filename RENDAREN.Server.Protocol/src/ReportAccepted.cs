/*
 * Immutable reply to a report, with a duplicate flag and policy.
 */
namespace RENDAREN.Server.Protocol;

public sealed record ReportAccepted(
    string ReportId,
    bool Duplicate,
    AgentPolicy Policy);
