/*
 * Holds one discovered UPnP device's address, description fields, SERVER header and optional WAN
 * service, and derives a display label and type checks from them.
 */
namespace RENDAREN.Network;

public sealed record UpnpDevice(
    string Address,
    string? Name,
    string? Manufacturer,
    string? Model,
    string? DeviceType,
    string Server,
    UpnpService? Wan = null,
    string? Serial = null
)
{
    /// <summary>
    /// Falls back from Name to Manufacturer and Model joined by a space (nulls dropped), then to
    /// Address when both are null.
    /// </summary>
    public string Label =>
        Name ?? (string.Join(' ', new[] { Manufacturer, Model }.Where(s => s != null)) is { Length: > 0 } s ? s : Address);

    /// <summary>
    /// A null DeviceType yields false through the == true comparison.
    /// </summary>
    public bool IsGateway => DeviceType?.Contains("InternetGatewayDevice", StringComparison.OrdinalIgnoreCase) == true;
    public bool IsAccessPoint => DeviceType?.Contains("WLANAccessPoint", StringComparison.OrdinalIgnoreCase) == true;
}
