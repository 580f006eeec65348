using global::RENDAREN.Devices;

namespace RENDAREN.VendorHost.Core;

public interface IVendorApplicationAdapter
{
    string Id { get; }

    string DisplayName { get; }

    /// <summary>
    /// Discovery identifies installed vendor applications before any device is
    /// probed. It must not mutate or message vendor hardware sessions.
    /// </summary>
    VendorDetectionResult Detect();

    bool CanHandle(DeviceIdentity device);

    /// <summary>
    /// Runtime enumeration requires a verified compatible vendor installation.
    /// </summary>
    IReadOnlyList<VendorDevice> EnumerateDevices();

    /// <summary>
    /// Choose the maximum integration depth the installed vendor version has
    /// been verified to support. Default callers should use manifest/native
    /// launch unless configured capabilities support deeper hosting.
    /// </summary>
    VendorIntegrationMode SelectIntegrationMode(VendorApplication application);
}
