using System.Text.Json;

namespace RENDAREN.App;

/// <summary>
/// What the elevated <c>RENDAREN.ComponentHelper</c> reports back when it finishes an unattended RSAT
/// installation.
///
/// <para>Some of that work cannot happen unelevated, and the installation establishes that before
/// doing anything — so reaching this result is itself meaningful. The helper never asks a
/// question, and it never sends more than it has to: these four kinds of outcome, a reboot state,
/// the side sized before and after, and — on failure — the stable platform error code, which is
/// what a person can check against a restriction that was policy rather than a mistake.
/// Everything else stays in the platform's own logs.</para>
///
/// <para>Validated at the boundary. The helper runs elevated; its output is acted on, never
/// trusted.</para>
/// </summary>
/// <example><code>ComponentInstallResult result = ComponentInstallResult.Parse(exitCode, json);
/// string text = result.Summary;</code></example>
internal sealed record ComponentInstallResult(
    int ExitCode,
    string Status,
    string Before = "",
    string After = "",
    string Message = "",
    string ErrorCode = "",
    string Edition = "")
{
    /// <summary>True once the component is verifiably present and in step with its client.</summary>
    internal bool Success => ExitCode == 0;

    internal bool RestartRequired => ExitCode == 3010;

    internal string Summary =>
        Status switch
        {
            "UnsupportedEdition" => Strings.Component_RsatHomeUnsupported,
            "Unsupported" => Strings.Component_Unsupported,
            "RestartBeforeInstall" => Strings.Component_RestartBeforeInstall,
            _ when RestartRequired => Strings.Rsat_Restart,
            _ when Success => Strings.Rsat_Complete,
            "VerificationFailed" => Strings.Component_VerificationFailed,
            _ => Strings.Rsat_Failed
        };

    internal string Guidance => Status switch
    {
        "UnsupportedEdition" => Strings.Component_RsatEditionHint,
        _ when Success => Strings.Component_DoneHint,
        "RestartBeforeInstall" => Strings.Component_RestartBeforeHint,
        _ when RestartRequired => Strings.Component_RestartHint,
        _ => ErrorCode.ToUpperInvariant() switch
        {
            // WU_E_SERVICE_STOP — the Windows Update service is set to manual start and not running
            "0X8024001E" => Strings.Component_UpdateStoppedHint,
            // ERROR_SERVICE_DISABLED
            "0X80070422" => Strings.Component_UpdateDisabledHint,
            // update source restricted by policy
            "0X800F0954" => Strings.Component_UpdatePolicyHint,
            // source not found / no repository
            "0X800F081F" or "0X800F0906" => Strings.Component_SourceMissingHint,
            "0X80070005" => Strings.Component_AccessDeniedHint,
            _ => Strings.Component_FailureHint
        }
    };

    /// <summary>
    /// Reads the helper's JSON object. Placement in standard output — and never anything else —
    /// is the contract; the text is copied only after validation.
    /// </summary>
    internal static ComponentInstallResult Parse(int exitCode, string output)
    {
        // progress: lines share standard output with the result; walk from the end
        foreach (var line in output.Split('\n').AsEnumerable().Reverse())
        {
            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;

                string Read(string name) =>
                    root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

                if (root.GetProperty("Protocol").GetInt32() != 1) continue;
                var status = root.GetProperty("Status").GetString() ?? "";
                var expected = status switch
                {
                    "Installed" or "AlreadyInstalled" => 0,
                    "RestartRequired" or "RestartBeforeInstall" => 3010,
                    // Both are policy: not this component, or its home edition not at all.
                    "Unsupported" or "UnsupportedEdition" => 50,
                    "VerificationFailed" or "Failed" => 1,
                    _ => -1
                };
                if (expected != exitCode) continue;

                return new ComponentInstallResult(
                    exitCode, status, Read("Before"), Read("After"), Read("Message"),
                    Read("ErrorCode"), Read("Edition"));
            }
            catch (Exception ex) when (
                ex is JsonException or KeyNotFoundException or InvalidOperationException
                or FormatException or OverflowException)
            {
            }
        }

        return new ComponentInstallResult(1, "Failed", "", "",
            string.Format(Strings.Component_NoResult, exitCode));
    }
}
