namespace RENDAREN.Network;

/// <summary>Facts reported for an observed device.</summary>
public sealed record ObservedEndpoint(
    bool Self = false,
    string? ChassisId = null, string? PortId = null, string? PortDescription = null,
    string? Mac = null, IReadOnlyList<string>? Addresses = null,
    string? Name = null, string? Serial = null, string? Model = null, string? Vendor = null);

/// <summary>The interface, subnet or VLAN an observation is about.</summary>
public sealed record ObservationScope(string? Interface = null, string? Subnet = null, int? Vlan = null);

/// <summary>Physical characteristics observed on a link.</summary>
public sealed record ObservedLink(
    long? SpeedMbps = null, bool? FullDuplex = null,
    int? SignalDbm = null, int? SignalPercent = null, int? Mtu = null)
{
    /// <summary>No field reported anything.</summary>
    public bool IsEmpty => SpeedMbps is null && FullDuplex is null && SignalDbm is null
        && SignalPercent is null && Mtu is null;
}
