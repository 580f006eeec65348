/*
 * Runs approved Sysinternals command-line tools against a process, file, service, host or the
 * whole machine for a WinForms owner and returns the tool's run or capture result. Each public
 * method follows the same path: look the tool up in SysinternalsCatalog, check its inputs and
 * profile, demand a read or capture permission, get an installation through
 * GetApprovedInstallationAsync, then hand everything to the matching ExternalToolRunner method. A
 * null result means the user declined a prompt, the owner was disposed or cancellation was seen
 * before the run. Bad input or an unsupported tool throws instead.
 */
using RENDAREN.ExternalTools;
using System.Windows.Forms;
using Microsoft.Win32;
using RENDAREN.UI.WinForms;

namespace RENDAREN.SDK;

/// <summary>Consented wrappers around approved external forensic evidence commands.</summary>
public static class RendarenExternalToolEvidence
{
    /// <summary>
    /// Captures debug output from one process. Unlike the other methods it passes a capture
    /// description, so after the installation is prepared the user also sees a consent dialog that
    /// describes the capture.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectDebugOutputAsync(
        Control owner, int processId,
        CancellationToken cancellationToken = default,
        IProgress<ExternalToolRunResult>? live = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("dbgviewcli")!;
        // The arguments are built before any prompt, so any exception this throws about processId
        // stops the call before the user is asked anything.
        ExternalToolRunner.DebugOutputArguments(tool, processId);
        // Build 17763 is the minimum accepted. An older Windows, or a non-Windows OS where this
        // check returns false, fails with NotSupportedException rather than returning null.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            throw new NotSupportedException("DebugView CLI requires Windows 10 1809 / Server 2019 or later.");
        // The prompt is parented to the owner's form, or to the owner itself when it is not on a
        // form. A refusal yields null, not an exception.
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(
            owner, tool, cancellationToken, ToolText.DebugCaptureDescription);
        if (installation is null) return null;
        // Preparing the installation can wait on dialogs. A cancellation that arrives during the
        // capture consent dialog is turned into an exception here, before the tool starts.
        cancellationToken.ThrowIfCancellationRequested();
        return await ExternalToolRunner.RunDebugOutputAsync(
            tool, installation, processId, true, true, cancellationToken, live);
    }

    /// <summary>
    /// Runs the catalog tool named by toolId against one process.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectProcessAsync(
        Control owner, string toolId, int processId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Zero and negative ids are rejected before the catalog lookup. An unknown toolId throws
        // ArgumentException instead of returning null.
        if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
        var tool = SysinternalsCatalog.Find(toolId) ??
            throw new ArgumentException("Unknown external tool.", nameof(toolId));
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        // Here the arguments are built after the permission demand, so any exception from the
        // builder surfaces only once the user has granted access.
        ExternalToolRunner.ProcessEvidenceArguments(tool, processId);
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunProcessEvidenceAsync(
            tool, installation, processId, true, true, cancellationToken);
    }

    /// <summary>
    /// Whole-machine capture is accepted only when toolId resolves to autorunsc and that entry is
    /// an automated read-only CLI. Any other catalog id throws NotSupportedException.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectReadOnlyAsync(
        Control owner, string toolId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find(toolId) ??
            throw new ArgumentException("Unknown external tool.", nameof(toolId));
        if (tool.Id != "autorunsc")
            throw new NotSupportedException("Whole-machine capture is only approved for Autorunsc.");
        if (tool.Integration != ToolIntegration.AutomatedCli || tool.Risk != ToolRisk.ReadOnly)
            throw new NotSupportedException("The tool does not have a read-only capture profile.");
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunReadOnlyAsync(
            tool, installation, true, true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Checks one service's permissions with AccessChk. If the catalog has no accesschk entry, the
    /// setup is broken and the call throws InvalidOperationException, unlike the ArgumentException
    /// used for ids the caller supplies.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectServicePermissionsAsync(
        Control owner, string serviceName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("accesschk") ??
            throw new InvalidOperationException("AccessChk is missing from the tool catalog.");
        ExternalToolRunner.ServicePermissionArguments(tool, serviceName);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunServicePermissionsAsync(
            tool, installation, serviceName, true, true, cancellationToken);
    }

    /// <summary>
    /// Examines one file with Sigcheck. fullPath goes through FileEvidenceArguments before the
    /// permission prompt, so any exception from that call fails the request before the user is
    /// asked.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectFileAsync(
        Control owner, string fullPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("sigcheck") ??
            throw new InvalidOperationException("Sigcheck is missing from the tool catalog.");
        ExternalToolRunner.FileEvidenceArguments(tool, fullPath);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunFileEvidenceAsync(
            tool, installation, fullPath, true, true, cancellationToken);
    }

    /// <summary>
    /// The only method that demands the capture permission instead of read, since ProcDump writes
    /// its triage output to outputPath. It returns a capture result rather than a run result.
    /// </summary>
    public static async Task<ExternalToolCaptureResult?> CaptureProcessTriageAsync(
        Control owner, int pid, string outputPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("procdump") ??
            throw new InvalidOperationException("ProcDump is missing from the tool catalog.");
        ExternalToolRunner.TriageCaptureArguments(tool, pid, outputPath);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.capture", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.CaptureTriageAsync(
            tool, installation, pid, outputPath, true, true, cancellationToken);
    }

    /// <summary>
    /// host, port and count pass through TcpPingArguments before the prompt and are then forwarded
    /// unchanged to RunTcpPingAsync.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectTcpPingAsync(
        Control owner, string host, int port, int count,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("psping") ??
            throw new InvalidOperationException("PsPing is missing from the catalog.");
        ExternalToolRunner.TcpPingArguments(tool, host, port, count);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunTcpPingAsync(
            tool, installation, host, port, count, true, true, cancellationToken);
    }

    /// <summary>
    /// As in InspectProcessAsync, the tool comes from the caller's toolId, but here the argument
    /// builder runs before the permission demand.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectNtfsFileAsync(
        Control owner, string toolId, string fullPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find(toolId) ??
            throw new ArgumentException("Unknown external NTFS tool.", nameof(toolId));
        ExternalToolRunner.NtfsFileArguments(tool, fullPath);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunNtfsFileAsync(
            tool, installation, fullPath, true, true, cancellationToken);
    }

    /// <summary>
    /// Coreinfo, PendMoves and PipeList share this shape: a fixed catalog id, a profile that must
    /// be AutomatedCli and ReadOnly, and the generic read-only arguments and runner with no target.
    /// </summary>
    public static async Task<ExternalToolRunResult?> InspectCpuTopologyAsync(
        Control owner, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("coreinfo") ??
            throw new InvalidOperationException("Coreinfo is missing from the tool catalog.");
        if (tool.Integration != ToolIntegration.AutomatedCli || tool.Risk != ToolRisk.ReadOnly)
            throw new NotSupportedException("Coreinfo has no approved read-only profile.");
        ExternalToolRunner.ReadOnlyArguments(tool);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunReadOnlyAsync(tool, installation, true, true, cancellationToken: cancellationToken);
    }

    public static async Task<ExternalToolRunResult?> InspectPendingFileMovesAsync(
        Control owner, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("pendmoves") ??
            throw new InvalidOperationException("PendMoves is missing from the catalog.");
        if (tool.Integration != ToolIntegration.AutomatedCli || tool.Risk != ToolRisk.ReadOnly)
            throw new NotSupportedException("PendMoves does not have an approved read-only profile.");
        ExternalToolRunner.ReadOnlyArguments(tool);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunReadOnlyAsync(
            tool, installation, true, true, cancellationToken: cancellationToken);
    }

    public static async Task<ExternalToolRunResult?> InspectNamedPipesAsync(
        Control owner, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        var tool = SysinternalsCatalog.Find("pipelists") ??
            throw new InvalidOperationException("PipeList is missing from the catalog.");
        if (tool.Integration != ToolIntegration.AutomatedCli || tool.Risk != ToolRisk.ReadOnly)
            throw new NotSupportedException("PipeList is not an approved read-only provider.");
        ExternalToolRunner.ReadOnlyArguments(tool);
        if (!RendarenPermissions.Demand(owner.FindForm() ?? owner,
                "rendaren.external-tools.read", tool.Name)) return null;
        var installation = await GetApprovedInstallationAsync(owner, tool, cancellationToken);
        if (installation is null) return null;
        return await ExternalToolRunner.RunReadOnlyAsync(tool, installation, true, true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Hands discovery, installation and license prompts to RendarenSysinternals.PrepareAsync. It
    /// then drops the result if the owner was disposed or cancellation was requested meanwhile, so
    /// callers never go on with a closed owner or a cancelled token.
    /// </summary>
    private static async Task<ExternalToolInstallation?> GetApprovedInstallationAsync(
        Control owner, ExternalTool tool, CancellationToken cancellationToken,
        string? captureDescription = null)
    {
        var installation = await RendarenSysinternals.PrepareAsync(owner, tool, cancellationToken);
        if (installation is null || owner.IsDisposed || cancellationToken.IsCancellationRequested) return null;
        // Only InspectDebugOutputAsync passes a description. For that call the user must also
        // answer Yes to a license-only dialog naming the capture, and any other answer returns
        // null.
        if (captureDescription is null) return installation;
        using var consent = new RendarenExternalToolConsentDialog(tool, licenseOnly: true, captureDescription);
        return consent.ShowDialog(owner.FindForm()) == DialogResult.Yes ? installation : null;
    }

    /// <summary>
    /// Reads HKCU\Software\Sysinternals\Coreinfo and treats the license as accepted only when
    /// EulaAccepted is a 32-bit integer equal to 1. A missing key, another value type or a
    /// non-Windows OS gives false. PrepareCoreAsync uses this to skip its license dialog for
    /// Coreinfo.
    /// </summary>
    internal static bool HasAcceptedCoreinfoLicense()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Sysinternals\Coreinfo");
            return key?.GetValue("EulaAccepted") is int accepted && accepted == 1;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only IO, access and security errors map to false; any other exception propagates to
            // the caller.
            return false;
        }
    }
}
