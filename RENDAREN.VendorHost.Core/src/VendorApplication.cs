/*
 * Describes an installed vendor application and the deepest integration mode verified for it.
 */
namespace RENDAREN.VendorHost.Core;

public sealed record VendorApplication(
    string VendorId,
    string ProductId,
    string DisplayName,
    Version? Version,
    string InstallPath,
    VendorIntegrationMode MaximumVerifiedMode);
