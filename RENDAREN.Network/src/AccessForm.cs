using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RENDAREN.Network;

/// <summary>The fields an access wizard shows for a device kind: where the device
/// is, how the wizard signs in to it, and how the inputs are labelled.</summary>
public sealed record AccessForm(
    string? Address, string? AddressExample,
    IReadOnlyList<(string Value, string Label)> Methods,
    string? User, string? Secret, string? Secret2,
    string? Scope, bool SnmpV3, string Hint)
{
    /// <summary>The protocol's presentation: the strings its wizard shows and the
    /// method keys it offers.</summary>
    public static AccessForm For(AccessKind kind, string method) => kind switch
    {
        AccessKind.Snmp => new(null, null, Array.Empty<(string, string)>(),
            null, DiscoveryStrings.Snmp_Community, null, null, false, DiscoveryStrings.Access_HintSnmp),
        AccessKind.SnmpV3 => new(null, null, Array.Empty<(string, string)>(),
            DiscoveryStrings.Snmp_User, DiscoveryStrings.Snmp_AuthPassword, DiscoveryStrings.Snmp_PrivacyPassword, null,
            true, DiscoveryStrings.Access_HintSnmpV3),
        AccessKind.FritzBox => new(DiscoveryStrings.Access_Address, "192.168.178.1", Array.Empty<(string, string)>(),
            DiscoveryStrings.Access_UserOptional, DiscoveryStrings.Access_Password, null, null, false, DiscoveryStrings.Access_HintFritz),
        AccessKind.UniFi => new(DiscoveryStrings.Access_Address, "192.168.1.1", (method == "account"
            ? new[] { ("key", DiscoveryStrings.Access_MethodKey), ("account", DiscoveryStrings.Access_MethodAccount) }
            : new[] { ("key", DiscoveryStrings.Access_MethodKey), ("account", DiscoveryStrings.Access_MethodAccount) }),
            method == "account" ? DiscoveryStrings.Access_User : null,
            method == "account" ? DiscoveryStrings.Access_Password : DiscoveryStrings.Access_ApiKey, null, DiscoveryStrings.Access_Site, false, DiscoveryStrings.Access_HintUniFi),
        AccessKind.Omada => new(DiscoveryStrings.Access_Address, "192.168.0.10:8043", (method == "account"
            ? new[] { ("openapi", DiscoveryStrings.Access_MethodOpenApi), ("account", DiscoveryStrings.Access_MethodAccount) }
            : new[] { ("openapi", DiscoveryStrings.Access_MethodOpenApi), ("account", DiscoveryStrings.Access_MethodAccount) }),
            method == "account" ? DiscoveryStrings.Access_User : DiscoveryStrings.Access_ClientId,
            method == "account" ? DiscoveryStrings.Access_Password : DiscoveryStrings.Access_ClientSecret, null, DiscoveryStrings.Access_Site, false, DiscoveryStrings.Access_HintOmada),
        AccessKind.MikroTik => new(DiscoveryStrings.Access_Address, "192.168.88.1",
            new[] { ("rest", DiscoveryStrings.Access_MethodRest), ("api-ssl", "API-SSL (8729)"), ("api", DiscoveryStrings.Access_MethodApi) },
            DiscoveryStrings.Access_User, DiscoveryStrings.Access_Password, null, null, false, DiscoveryStrings.Access_HintMikroTik),
        AccessKind.OpnSense => new(DiscoveryStrings.Access_Address, "192.168.1.1", Array.Empty<(string, string)>(),
            DiscoveryStrings.Access_ApiKey, DiscoveryStrings.Access_ApiSecret, null, null, false, DiscoveryStrings.Access_HintOpnSense),
        AccessKind.FortiGate => new(DiscoveryStrings.Access_Address, "192.168.1.99", Array.Empty<(string, string)>(),
            null, DiscoveryStrings.Access_ApiToken, null, null, false, DiscoveryStrings.Access_HintFortiGate),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}
