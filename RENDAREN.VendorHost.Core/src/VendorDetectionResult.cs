/*
 * Reports whether a vendor application is installed, its capabilities, and an optional reason.
 */
namespace RENDAREN.VendorHost.Core;

public sealed record VendorDetectionResult(
    bool Installed,
    VendorApplication Application,
    VendorCapability Capabilities,
    string? Reason = null);
