using global::RENDAREN.Devices;

namespace RENDAREN.VendorHost.Core;

/// <summary>
/// Same physical device surfaced natively by a vendor engine. Identity links it
/// to the RENDAREN catalog; NativeIdentity preserves the vendor's own identity object.
/// </summary>
public sealed record VendorDevice(
    DeviceIdentity Identity,
    string? VendorDeviceId,
    string DisplayName,
    object? NativeIdentity = null);
