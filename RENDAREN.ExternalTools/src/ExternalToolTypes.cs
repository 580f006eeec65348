/*
 * Shared enums and records for external tools: how a tool is integrated, its risk level, the kinds
 * of diagnostic values, and an installation's path, version and trust flag.
 */
namespace RENDAREN.ExternalTools;

public enum ToolIntegration { Excluded, Cli, OriginalGui, EventLog, Native, Investigate, Library, AutomatedCli = Cli }

public enum ToolRisk { ReadOnly, RequiresConsent, WritesSystem, Destructive }

public enum DiagnosticValueKind
{
    Text, Integer, Ratio, Boolean, Byte, Timestamp,
    /// <summary>
    /// These aliases share the values above, so Milliseconds and Ratio compare equal.
    /// </summary>
    Number = Integer, Milliseconds = Ratio, DateTime = Timestamp
}

public sealed record ExternalToolInstallation(string Path, string? Version, bool Trusted);

public sealed record ExternalToolRequest(string ToolId, string Arguments, TimeSpan? Timeout = null);
