namespace RENDAREN.Contracts;

public sealed record ModuleContext(
    nint OwnerWindow,
    string DataDirectory,
    Action<string> ReportStatus,
    // Routed through the host so tools can open a sibling tool without a compile
    // reference to it.
    Func<string, bool>? OpenTool = null,
    Func<string, string>? ToolName = null,
    Func<string, bool>? HasModule = null,
    // Answers whether the running tool has a given capability. Null = capabilities
    // unknown, so the check does not block.
    Func<string, bool>? HasCapability = null)
{
    // Workflow navigation between tools without a compile reference to them.
    public Func<RendarenNavigationRequest, RendarenNavigationResult>? Navigate { get; init; }

    public Func<string, string, string, bool>? OpenDiagnostic { get; init; }

    public Func<string, string, bool>? ExportDiagnostic { get; init; }

    public string? DomainExecutablePath { get; init; }

    // Asks the host to relaunch itself elevated.
    public Func<bool>? RestartElevated { get; init; }

    // Explicit dependency-presence check: lets tools feature-detect optional siblings.
    public bool Has(string moduleId) => HasModule?.Invoke(moduleId) ?? false;

    // True iff the running tool advertises the capability. Null HasCapability (unknown)
    // is treated as satisfied so the check is fail-safe and does not block tools that
    // do not report capabilities.
    public bool Can(string capability) => HasCapability?.Invoke(capability) ?? true;
}
