/*
 * Defines device navigation, combinable vendor capability flags, and the integration modes from
 * launch-only to in-process hosting.
 */
namespace RENDAREN.VendorHost.Core;

public interface IVendorNavigation
{
    bool CanOpen(global::RENDAREN.Devices.DeviceIdentity device);

    void Open(global::RENDAREN.Devices.DeviceIdentity device);
}

/// <summary>
/// Each capability is its own bit, so sets combine with bitwise OR, and None is zero.
/// </summary>
[Flags]
public enum VendorCapability
{
    None = 0,
    Launch = 1 << 0,
    SelectDevice = 1 << 1,
    HostWindow = 1 << 2,
    HostManagedSurface = 1 << 3,
    AugmentSurface = 1 << 4,
    ReadDeviceConfiguration = 1 << 5,
    WriteDeviceConfiguration = 1 << 6
}

public enum VendorIntegrationMode
{
    LaunchOnly = 0,
    WindowHost = 1,
    IsolatedManagedHost = 2,
    InProcessManagedSurface = 3
}
