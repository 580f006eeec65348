namespace RENDAREN.Network;

/// <summary>
/// A VLAN carried on a link: its id and name.
/// </summary>
public sealed record LinkVlan(int Id, string Name);

/// <summary>
/// A port's PoE state: whether this side supplies the power, whether PoE is supported and enabled,
/// the power class, and the requested and allocated watts.
/// </summary>
public sealed record LinkPower(bool PseSide, bool Supported, bool Enabled, int? PowerClass,
    double? RequestedWatts, double? AllocatedWatts);
