namespace RENDAREN.Network;

/// <summary>A station inside one of the device's wireless LANs (one line in their tooltip).</summary>
public sealed record WifiStation(SnmpStation Station, TopologyNode Node);
