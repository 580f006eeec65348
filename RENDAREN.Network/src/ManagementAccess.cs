namespace RENDAREN.Network;

/// <summary>The kinds of management access and their display names.</summary>
public static class ManagementAccess
{
    public static readonly IReadOnlyList<AccessKind> Kinds = [AccessKind.Snmp, AccessKind.SnmpV3, AccessKind.FritzBox, AccessKind.UniFi, AccessKind.Omada, AccessKind.MikroTik, AccessKind.OpnSense, AccessKind.FortiGate];

    /// <summary>The display name of an access kind.</summary>
    public static string KindTitle(AccessKind kind) => kind switch
    {
        AccessKind.Snmp => "SNMP v1/v2c",
        AccessKind.SnmpV3 => "SNMPv3",
        AccessKind.FritzBox => "AVM FRITZ!Box",
        AccessKind.UniFi => "Ubiquiti UniFi",
        AccessKind.Omada => "TP-Link Omada",
        AccessKind.MikroTik => "MikroTik RouterOS",
        AccessKind.OpnSense => "OPNsense",
        AccessKind.FortiGate => "Fortinet FortiGate",
        _ => kind.ToString()
    };

    /// <summary>Kind and address, and for SNMPv3 the user when asked for.</summary>
    public static string Title(NetworkAccess access, bool user = false) =>
        KindTitle(access.Kind) + (access.Address.Trim() is { Length: > 0 } address ? " · " + address : "")
        + (user && access.Kind == AccessKind.SnmpV3 && access.User.Length > 0 ? " · " + access.User : "");

    /// <summary>One port name of the ports list, of a descriptive table where there is one.</summary>
    internal static string PortName(string? name, long? index) => name is { Length: > 0 } ? name : index is > 0 and var port ? "Port " + port : "";
}
