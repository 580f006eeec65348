/*
 * Carries the target of a NAVIGATE line and the device parsed from that same line.
 */
using RENDAREN.Devices;

namespace RENDAREN.VendorHost.Runtime;

public sealed class VendorNavigationRequestedEventArgs(string target, DeviceIdentity device) : EventArgs
{
    public string Target { get; } = target;
    public DeviceIdentity Device { get; } = device;
}
