/*
 * Identifies a machine by manufacturer, product name, BIOS vendor and BIOS version, all required.
 */
namespace RENDAREN.Firmware.Windows;

public sealed record FirmwareHardwareBinding
{
    public required string SystemManufacturer { get; init; }

    public required string SystemProductName { get; init; }

    public required string BiosVendor { get; init; }

    public required string BiosVersion { get; init; }
}
