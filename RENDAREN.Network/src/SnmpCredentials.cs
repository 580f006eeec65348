using System.Text;

namespace RENDAREN.Network;

/// <summary>Version-neutral SNMP credentials, mapped to SHA-1 or SHA-256 and AES, DES or no privacy at runtime.</summary>
public sealed record SnmpCredentials(
    SnmpVersion Version,
    string Community = "public",
    string? User = null,
    SnmpAuth Auth = SnmpAuth.Sha1,
    string? AuthPassword = null,
    SnmpPrivacy Privacy = SnmpPrivacy.Aes128,
    string? PrivacyPassword = null)
{
    public override string ToString() => Version switch
    {
        SnmpVersion.V3 => "SNMPv3 " + User + " (" + Auth + ", " + Privacy + ")",
        SnmpVersion.V1 => "SNMPv1",
        _ => "SNMPv2c",
    };

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(ToString());
        return true;
    }
}
