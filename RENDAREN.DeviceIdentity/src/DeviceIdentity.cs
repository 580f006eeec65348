#nullable enable

using System;
using System.Collections.Generic;

namespace RENDAREN.Devices;

/// <summary>
/// Describes a physical or transport device independently from its current
/// client port or BLE connection handle. Native identifiers are preserved for
/// diagnostics and future plugins. Public immutable value object.
/// </summary>
public sealed record DeviceIdentity
{
    public DeviceIdentity(
        string? PnpInstanceId = null,
        Guid? ContainerId = null,
        ushort? VendorId = null,
        ushort? ProductId = null,
        string? SerialNumber = null,
        ulong? BluetoothAddress = null,
        string? Manufacturer = null,
        string? ProductName = null)
    {
        this.PnpInstanceId = PnpInstanceId;
        this.ContainerId = ContainerId;
        this.VendorId = VendorId;
        this.ProductId = ProductId;
        this.SerialNumber = SerialNumber;
        this.BluetoothAddress = BluetoothAddress;
        this.Manufacturer = Manufacturer;
        this.ProductName = ProductName;
        this.NativeIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Gets the PNP instance ID.</summary>
    public string? PnpInstanceId { get; init; }

    /// <summary>Gets the unique container ID identifier.</summary>
    public Guid? ContainerId { get; init; }

    /// <summary>Gets the USB vendor ID.</summary>
    public ushort? VendorId { get; init; }

    /// <summary>Gets the USB product ID.</summary>
    public ushort? ProductId { get; init; }

    /// <summary>Gets the serial number assigned by the vendor.</summary>
    public string? SerialNumber { get; init; }

    /// <summary>Gets the Bluetooth address as a 48-bit value.</summary>
    public ulong? BluetoothAddress { get; init; }

    /// <summary>Gets the device manufacturer name.</summary>
    public string? Manufacturer { get; init; }

    /// <summary>Gets the product name.</summary>
    public string? ProductName { get; init; }

    /// <summary>The device-specific operating system identifiers.</summary>
    public IReadOnlyDictionary<string, string> NativeIds { get; init; }

    /// <summary>Gets a value indicating whether no identifying value (instance ID, container, vendor, product, serial number, Bluetooth address or native identifier) is set.</summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(PnpInstanceId) &&
        (!ContainerId.HasValue || ContainerId == Guid.Empty) &&
        !VendorId.HasValue &&
        !ProductId.HasValue &&
        string.IsNullOrWhiteSpace(SerialNumber) &&
        (!BluetoothAddress.HasValue || BluetoothAddress == 0) &&
        NativeIds.Count == 0;

    /// <summary>
    /// Gets a stable identity key suitable for rebinding across reconnects.
    /// </summary>
    public string StableKey =>
        ContainerId is { } id && id != Guid.Empty ? $"container:{id:D}" :
        BluetoothAddress is { } address and not 0 ? $"bt:{address:X12}" :
        VendorId is { } vid && ProductId is { } pid && !string.IsNullOrWhiteSpace(SerialNumber) ? $"usb:{vid:X4}:{pid:X4}:{SerialNumber.Trim()}" :
        !string.IsNullOrWhiteSpace(PnpInstanceId) ? $"pnp:{PnpInstanceId.Trim()}" :
        VendorId is { } vid2 && ProductId is { } pid2 ? $"usb:{vid2:X4}:{pid2:X4}" :
        "device:unknown";
}

/// <summary>Specifies which identifier made two device identities match.</summary>
public enum DeviceIdentityMatchKind
{
    None,
    PnpInstanceId,
    ContainerId,
    UsbSerial,
    BluetoothAddress
}

/// <summary>Represents the result of comparing two device identities.</summary>
public readonly record struct DeviceIdentityMatch(DeviceIdentityMatchKind Kind)
{
    /// <summary>Gets a value indicating whether the kind is not none.</summary>
    public bool IsMatch => Kind != DeviceIdentityMatchKind.None;
}

/// <summary>
/// Compares device identities without scanning client names or connection indexes.
/// </summary>
public static class DeviceIdentityMatcher
{
    /// <summary>
    /// Matches in order: PnP instance ID, container, USB serial, then Bluetooth
    /// address. A vendor/product pair alone is intentionally not a match.
    /// </summary>
    public static DeviceIdentityMatch Match(DeviceIdentity? left, DeviceIdentity? right)
    {
        if (left is null || right is null) return new DeviceIdentityMatch(DeviceIdentityMatchKind.None);
        if (SameText(left.PnpInstanceId, right.PnpInstanceId)) return new(DeviceIdentityMatchKind.PnpInstanceId);
        if (left.ContainerId is { } lc && lc != Guid.Empty && right.ContainerId is { } rc && rc != Guid.Empty && lc == rc)
            return new(DeviceIdentityMatchKind.ContainerId);
        if (left is { VendorId: { } lv, ProductId: { } lp } && right is { VendorId: { } rv, ProductId: { } rp } && lv == rv && lp == rp &&
            SameText(left.SerialNumber, right.SerialNumber))
            return new(DeviceIdentityMatchKind.UsbSerial);
        if (left.BluetoothAddress is { } la and not 0 && right.BluetoothAddress == la) return new(DeviceIdentityMatchKind.BluetoothAddress);
        return new(DeviceIdentityMatchKind.None);
    }

    public static bool SameDevice(DeviceIdentity? left, DeviceIdentity? right) => Match(left, right).IsMatch;

    private static bool SameText(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) &&
        string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}
