namespace RENDAREN.Network;

/// <summary>What a WS-Discovery (WSD) printer or device identifies itself as.</summary>
public sealed record WsdMetadata(
    string Manufacturer,
    string Model,
    string FriendlyName,
    string Firmware,
    string Serial,
    string Computer);
