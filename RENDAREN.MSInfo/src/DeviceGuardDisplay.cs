/*
 * Turns Device Guard property names and raw values into display text. Label maps a property name
 * to its caption. Format turns a number, or an array of numbers, into a name followed by the code
 * in brackets, using a table chosen by the same property names.
 */
using System.Linq;

namespace RENDAREN.MSInfo;

/// <summary>Friendly labels and code decoding for the Device Guard properties reported by Win32_DeviceGuard.</summary>
internal static class DeviceGuardDisplay
{
    /// <summary>
    /// Names not listed are returned unchanged, so an unexpected property still shows under its raw
    /// name.
    /// </summary>
    internal static string Label(string property) => property switch
    {
        "VirtualizationBasedSecurityStatus" => Strings.VirtualizationBasedSecurity,
        "SecurityServicesConfigured" => Strings.SecurityServicesConfigured,
        "SecurityServicesRunning" => Strings.SecurityServicesRunning,
        "RequiredSecurityProperties" => Strings.RequiredSecurityProperties,
        "AvailableSecurityProperties" => Strings.AvailableSecurityProperties,
        "CodeIntegrityPolicyEnforcementStatus" => Strings.CodeIntegrityPolicyKernelMode,
        "UsermodeCodeIntegrityPolicyEnforcementStatus" => Strings.CodeIntegrityPolicyUserMode,
        _ => property,
    };

    /// <summary>
    /// Array elements go back through this method and are joined with ", ". For example, {1, 2} for
    /// SecurityServicesRunning becomes "Credential Guard (1)", then the HVCI label with "(2)".
    /// </summary>
    internal static string Format(string property, object? value)
    {
        if (value is null) return Strings.NotAvailable;
        if (value is Array array)
        {
            if (array.Length == 0) return Strings.NoneGiven;
            return string.Join(", ", array.Cast<object>().Select(v => Format(property, v)));
        }
        // Values that do not parse as an unsigned 32-bit number under the invariant culture, such
        // as -1, are shown as text after the unknown-value label and are not decoded.
        if (!uint.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out var number))
            return Strings.UnknownValue + " " + Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture);

        // An unmatched code and an unlisted property both end as null, which sends the number to
        // the unknown-code format. Code 8 has a name only for AvailableSecurityProperties, so in
        // RequiredSecurityProperties it shows as an unknown code.
        var name = property switch
        {
            "VirtualizationBasedSecurityStatus" => number switch
            {
                0 => Strings.NotEnabled,
                1 => Strings.EnabledButNotRunning,
                2 => Strings.EnabledAndRunning,
                _ => null!,
            },
            "CodeIntegrityPolicyEnforcementStatus" or "UsermodeCodeIntegrityPolicyEnforcementStatus" => number switch
            {
                0 => Strings.Off,
                1 => Strings.AuditMode,
                2 => Strings.Enforced,
                _ => null!,
            },
            "SecurityServicesConfigured" or "SecurityServicesRunning" => number switch
            {
                0 => Strings.None,
                1 => "Credential Guard",
                2 => Strings.MemoryIntegrityHVCI,
                3 => "System Guard Secure Launch",
                4 => Strings.SMMFirmwareMeasurement,
                5 => Strings.KernelModeHardwareEnforcedStackProtection,
                6 => Strings.KernelModeHardwareEnforcedStackProtectionAuditMode,
                7 => Strings.HypervisorEnforcedPagingTranslation,
                _ => null!,
            },
            "RequiredSecurityProperties" or "AvailableSecurityProperties" => number switch
            {
                0 => Strings.None,
                1 => Strings.HypervisorSupport,
                2 => Strings.SecureBoot,
                3 => Strings.DMAProtection,
                4 => Strings.SecureMemoryOverwrite,
                5 => Strings.NXProtection,
                6 => Strings.SMMSecurityMitigations,
                7 => "MBEC/GMET",
                8 when property == "AvailableSecurityProperties" => Strings.APICVirtualization,
                _ => null!,
            },
            _ => null,
        };
        return name is null ? string.Format(Strings.UnknownCode, number) : $"{name} ({number})";
    }
}
