namespace RENDAREN.Cli;

/// <summary>One forced action, as reported in the envelope and kept in the audit file.</summary>
public sealed record CliOverride(
    DateTimeOffset TimeUtc,
    string Tool,
    string Command,
    string Code,
    string Target,
    string User);
