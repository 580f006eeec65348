/*
 * Reports whether the local SMB server and client are configured to require signing, by reading
 * RequireSecuritySignature under the LanmanServer and LanmanWorkstation registry keys. Read maps
 * the raw value to a PolicyState, and ToFinding turns that state into a Finding with a severity
 * label, a readable detail and a next step. Only the configured registry value is read, which is
 * why each finding marks effective session signing as unverified.
 */
using System.Linq;
using Microsoft.Win32;

namespace RENDAREN.Admin;

internal static class SmbSigningPolicy
{
    private const string ServerKey =
        @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
    private const string ClientKey =
        @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation\Parameters";
    private const string ValueName = "RequireSecuritySignature";

    internal static IReadOnlyList<Finding> GetLocalFindings() =>
    [
        ToFinding(Read("server", ServerKey)),
        ToFinding(Read("client", ClientKey)),
    ];

    /// <summary>
    /// A missing key or value counts as NotExplicit rather than an error, and a DWORD other than 0
    /// or 1 is Invalid. Failures of the three caught exception types become Unavailable with the
    /// exception type name as detail; other exceptions propagate.
    /// </summary>
    internal static PolicyObservation Read(string role, string keyPath)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(keyPath);
            if (key == null || !key.GetValueNames()
                .Contains(ValueName, StringComparer.OrdinalIgnoreCase))
                return new PolicyObservation(role, keyPath, PolicyState.NotExplicit);
            if (key.GetValueKind(ValueName) != RegistryValueKind.DWord)
                return new PolicyObservation(
                    role, keyPath, PolicyState.Invalid, "Registry value is not DWORD.");

            // GetValue boxes a DWORD as an int, so the constant patterns 0 and 1 match it
            // directly.
            return key.GetValue(ValueName) switch
            {
                0 => new PolicyObservation(role, keyPath, PolicyState.NotRequired),
                1 => new PolicyObservation(role, keyPath, PolicyState.Required),
                _ => new PolicyObservation(
                    role, keyPath, PolicyState.Invalid,
                    "Registry DWORD is neither 0 nor 1."),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            return new PolicyObservation(
                role, keyPath, PolicyState.Unavailable, ex.GetType().Name);
        }
    }

    internal static Finding ToFinding(PolicyObservation observation)
    {
        // Any role other than "server" gets the client title.
        var title = observation.Role == "server"
            ? Strings.SmbPolicy_Server
            : Strings.SmbPolicy_Client;
        var registryPath = $@"HKLM\{observation.RegistryPath}\{ValueName}";
        // Unreadable or invalid values give NotChecked, an explicit 0 gives Notice, and both 1 and
        // an unset value give Information.
        var state = observation.State == PolicyState.Unavailable ||
            observation.State == PolicyState.Invalid
            ? "NotChecked"
            : observation.State == PolicyState.NotRequired
                ? "Notice"
                : "Information";
        var configured = observation.State switch
        {
            PolicyState.Required => "1 (explicitly required)",
            PolicyState.NotRequired => "0 (not explicitly required)",
            PolicyState.NotExplicit => "not explicitly set",
            PolicyState.Invalid => "invalid",
            _ => "unavailable",
        };
        // For example, an Invalid server value gives
        // "HKLM\SYSTEM\...\LanmanServer\Parameters\RequireSecuritySignature = invalid · Registry
        // value is not DWORD."
        var detail = $"{registryPath} = {configured}" +
            (observation.Detail == null ? "" : " · " + observation.Detail);
        var next = observation.State switch
        {
            PolicyState.Required => Strings.SmbPolicy_RequiredNext,
            PolicyState.NotRequired => Strings.SmbPolicy_OptionalNext,
            PolicyState.NotExplicit => Strings.SmbPolicy_DefaultNext,
            _ => Strings.SmbPolicy_UnavailableNext,
        };

        return new Finding(title, state, detail, next,
            new Dictionary<string, string>
            {
                ["PolicyScope"] = "local",
                ["Registry"] = registryPath,
                ["ConfiguredState"] = observation.State.ToString(),
                ["EffectiveSessionSigningVerified"] = "false",
            }, RecipeId: "smb");
    }

    internal enum PolicyState
    {
        Required,
        NotRequired,
        NotExplicit,
        Invalid,
        Unavailable,
    }

    internal sealed record PolicyObservation(
        string Role, string RegistryPath, PolicyState State, string? Detail = null);
}
