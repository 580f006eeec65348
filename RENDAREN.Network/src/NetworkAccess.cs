using System.Text.Json.Serialization;

namespace RENDAREN.Network;

/// <summary>
/// One stored credential the scan can use against devices: an SNMP community,
/// an SNMPv3 user, a certificate, a domain or a login.
/// </summary>
public sealed record NetworkAccess(
    string Id,
    AccessKind Kind,
    string Address = "",
    string User = "",
    string Secret = "",
    string Secret2 = "",
    string Method = "",
    string Scope = "",
    SnmpAuth Auth = SnmpAuth.Sha256,
    SnmpPrivacy Privacy = SnmpPrivacy.Aes128,
    bool Remember = true,
    string? Certificate = null)
{
    /// <summary>A fresh line, in <see cref="Kind"/> with its fields empty.</summary>
    public static NetworkAccess Create(AccessKind kind) => new(Guid.NewGuid().ToString("N"), kind);

    [JsonIgnore]
    public bool IsSnmp => Kind is AccessKind.Snmp or AccessKind.SnmpV3;

    /// <summary>The SNMP half, where that is the kind.</summary>
    [JsonIgnore]
    public SnmpCredentials? Snmp => Kind switch
    {
        AccessKind.Snmp when Secret.Length > 0
            => new SnmpCredentials(SnmpVersion.V2c, Secret, null, SnmpAuth.Sha1, null, SnmpPrivacy.Aes128, null),

        AccessKind.SnmpV3 when User.Length > 0 =>
            new SnmpCredentials(SnmpVersion.V3, "", User, Auth, Secret,
                                Privacy, Privacy == SnmpPrivacy.None ? null : Secret2),

        _ => null,
    };

    public override string ToString() => ManagementAccess.Title(this, false);

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(ToString());
        return true;
    }
}

/// <summary>
/// Everything the access methods are offering this scan.
/// </summary>
public sealed record AccessBook(
    IReadOnlyList<NetworkAccess> Accesses,
    string SnmpAddresses)
{
    public static readonly AccessBook Empty = new([], "");

    /// <summary>The SNMP credentials among them.</summary>
    [JsonIgnore]
    public IReadOnlyList<SnmpCredentials> Snmp
        => Accesses.Select(a => a.Snmp).OfType<SnmpCredentials>().ToArray();

    /// <summary>The methods that are not SNMP.</summary>
    [JsonIgnore]
    public IReadOnlyList<NetworkAccess> Management
        => Accesses.Where(a => !a.IsSnmp).ToArray();
}

/// <summary>
/// The answer one method gave during a scan.
/// </summary>
public sealed record AccessResult(
    string Id,
    AccessKind Kind,
    string Title,
    bool Answered,
    string Error,
    IReadOnlyList<DiscoveredDevice> Devices,
    IReadOnlyList<string> Steps,
    string? Certificate = null);

/// <summary>The adapters of the scanning machine and whether it reaches the internet.</summary>
public sealed record AccessContext(
    IReadOnlyList<NetworkAdapterInfo> Adapters,
    bool Internet = false)
{
    public string? Gateway => Adapters
        .Where(a => a.Connected)
        .SelectMany(a => a.Gateways)
        .FirstOrDefault(g => System.Net.IPAddress.TryParse(g, out var ip) && ip.AddressFamily
                                                                          == System.Net.Sockets.AddressFamily.InterNetwork);

    /// <summary>
    /// Whether an address is loopback, one of this machine's own, or on the
    /// link of a connected adapter.
    /// </summary>
    public bool IsLocal(System.Net.IPAddress ip)
        => System.Net.IPAddress.IsLoopback(ip) || SnmpInventory.IsLocal(ip) || Adapters
            .Where(a => a.Connected)
            .Any(a => DiscoveredDevices.OnLink(a, ip.ToString()));
}

internal sealed class AccessException(string message) : Exception(message);
