namespace RENDAREN.Network;

/// <summary>
/// Identity and uptime of a FRITZ!Box.
/// </summary>
internal sealed record FritzInfo(string? Manufacturer, string? Model, string? Serial, string? Firmware, long? UptimeSeconds);
