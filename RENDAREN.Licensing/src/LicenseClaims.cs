/*
 * License payload: holder, product, type, issue and validity times, optional expiry and
 * maintenance end, granted capabilities.
 */
namespace RENDAREN.Licensing;

public sealed record LicenseClaims(
    int Schema,
    string LicenseId,
    string Product,
    string LicensedTo,
    string LicenseType,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? MaintenanceUntilUtc,
    string[] Capabilities);
