/*
 * Finds or installs the current-architecture executable for a catalog tool and secures license
 * consent for a WinForms owner. PrepareAsync binds the license checks to SysinternalsLicense and
 * forwards to PrepareCoreAsync, whose delegates let callers supply their own license state. The
 * order is: validate, discover on the thread pool, install with consent when nothing is found,
 * then ask for the license if it is still unaccepted. Null means a declined dialog, a disposed
 * owner or cancellation.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;

namespace RENDAREN.SDK;

/// <summary>Shared UI workflow for obtaining approved Sysinternals executables.</summary>
public static class RendarenSysinternals
{
    public static Task<ExternalToolInstallation?> PrepareAsync(
        Control owner,
        ExternalTool tool,
        CancellationToken cancellationToken = default,
        bool requireLicense = true) =>
        PrepareCoreAsync(owner, tool, cancellationToken, requireLicense,
            () => SysinternalsLicense.IsAccepted,
            () => SysinternalsLicense.Accept(true));

    internal static async Task<ExternalToolInstallation?> PrepareCoreAsync(
        Control owner,
        ExternalTool tool,
        CancellationToken cancellationToken,
        bool requireLicense,
        Func<bool> hasAcceptedLicense,
        Action acceptLicense)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(tool);
        // Library tools are refused, as are tools that do not equal the catalog's entry for their
        // Id and tools without an executable for this architecture.
        if (tool.Integration == ToolIntegration.Library || SysinternalsCatalog.Find(tool.Id) != tool
            || tool.ExecutableForCurrentArchitecture is null)
            throw new NotSupportedException("This capability does not have an approved Suite executable.");

        // The token only keeps the work from starting; once Discover is running it finishes, so
        // the checks that follow catch a cancellation that arrived meanwhile.
        ExternalToolInstallation? installation = await Task.Run(
            () => ExternalToolLocator.Discover(tool), cancellationToken);
        if (owner.IsDisposed || cancellationToken.IsCancellationRequested) return null;
        if (installation is null)
        {
            // An installed Suite that lacks a usable executable is an error, not a reason to
            // download another copy.
            if (ExternalToolInstaller.InstalledSuiteDirectory is not null)
                throw new NotSupportedException(
                    $"The installed Sysinternals Suite cannot provide a trusted {tool.ExecutableForCurrentArchitecture} for this architecture. Suite: {ExternalToolInstaller.InstalledSuiteDirectory}");
            using var installConsent = new RendarenExternalToolConsentDialog(tool, licenseOnly: false);
            if (installConsent.ShowDialog(owner.FindForm() ?? owner) != DialogResult.Yes) return null;
            cancellationToken.ThrowIfCancellationRequested();
            // Agreeing to install also records license acceptance before the download starts.
            acceptLicense();
            installation = RendarenSysinternalsInstallDialog.Install(owner, tool, cancellationToken);
        }
        if (owner.IsDisposed || cancellationToken.IsCancellationRequested) return null;
        if (requireLicense && !hasAcceptedLicense())
        {
            if (tool.Id == "coreinfo" && RendarenExternalToolEvidence.HasAcceptedCoreinfoLicense()) return installation;
            using var consent = new RendarenExternalToolConsentDialog(tool, licenseOnly: true);
            if (consent.ShowDialog(owner.FindForm() ?? owner) != DialogResult.Yes) return null;
            cancellationToken.ThrowIfCancellationRequested();
            acceptLicense();
        }
        return installation;
    }
}
