using global::RENDAREN.Devices;

namespace RENDAREN.VendorHost.Core;

public interface IVendorManagedSurface : IDisposable
{
    /// <summary>
    /// Toolkit-neutral object. A concrete mode adapter asserts its toolkit
    /// contract before host/composition use it.
    /// </summary>
    object Content { get; }

    DeviceIdentity Device { get; }

    VendorCapability Capabilities { get; }
}
