/*
 * Builds per-variable evidence that compares a preboot snapshot with what the OS runtime returns
 * now. Build takes the union of snapshot and varstore keys, reads each one from the OS when access
 * is given, hashes both sides and classifies the pair. FirmwareIdentity.Compare supplies the
 * identity status that separates Changed from Unattributed. Secure-boot databases and
 * password-named variables keep their hash and length but lose their hex.
 */
using System.Security.Cryptography;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Sources;

public enum FirmwareIdentityStatus { Unknown, Match, AlternativeObserved, Mismatch }

/// <summary>Which firmware a capture came from (SMBIOS type 0 vendor, version, date, and anything else that names it).</summary>
public sealed record FirmwareIdentity(string? Vendor, string? Version, string? Date, string? Other)
{
    /// <summary>Match when the versions (and vendors, where both are known) agree; Mismatch when the vendors differ; AlternativeObserved when
    /// only the versions differ; Unknown when a version is missing.</summary>
    public static FirmwareIdentityStatus Compare(FirmwareIdentity a, FirmwareIdentity b)
    {
        static bool Same(string? x, string? y) => string.Equals(x?.Trim(), y?.Trim(), StringComparison.OrdinalIgnoreCase);
        // A vendor difference wins even when the versions agree. A vendor missing on either side
        // skips this check.
        if (!string.IsNullOrWhiteSpace(a.Vendor) && !string.IsNullOrWhiteSpace(b.Vendor) && !Same(a.Vendor, b.Vendor)) return FirmwareIdentityStatus.Mismatch;
        if (string.IsNullOrWhiteSpace(a.Version) || string.IsNullOrWhiteSpace(b.Version)) return FirmwareIdentityStatus.Unknown;
        return Same(a.Version, b.Version) ? FirmwareIdentityStatus.Match : FirmwareIdentityStatus.AlternativeObserved;
    }
}

public sealed record PrebootVariableRecord(string Name, Guid Guid, uint Attributes, byte[] Data);

public enum VariableReadStatus { Success, NotFound, AccessDenied, Unavailable, Failed, NotRead }

public sealed record VariableObservation(string Source, VariableReadStatus Status, uint? Attributes, int? Length, string? Sha256, string? Hex, int NativeError = 0);

/// <summary>One variable seen before boot (the collector's snapshot) and from the OS. Class: Consistent, Changed (same firmware, other bytes),
/// Unattributed (other bytes, firmware not proven the same), PrebootOnly, OsOnly, Unverified (no OS access), Unobserved.</summary>
public sealed record VariablePhaseEvidence(string Group, string Class, string Name, Guid Guid, bool Redacted, VariableObservation? Preboot, VariableObservation? Os);

public static class UefiVariableEvidence
{
    public static readonly Guid ImageSecurityDatabase = new("D719B2CB-3D3A-4596-A3BC-DAD00E67656F");
    private static readonly string[] SecretNames = ["PK", "KEK", "db", "dbx", "dbt", "dbr", "PKDefault", "KEKDefault", "dbDefault", "dbxDefault"];

    /// <summary>
    /// A missing name becomes "" and missing attributes become 0.
    /// </summary>
    public static IReadOnlyList<PrebootVariableRecord> ReadPrebootSnapshot(byte[] data) =>
        [.. HiiEfiVarSnapshotReader.Read(data).Select(x => new PrebootVariableRecord(x.Name ?? "", x.Guid, x.Attributes.GetValueOrDefault(), x.Value))];

    public static IReadOnlyList<VariablePhaseEvidence> Build(IReadOnlyList<PrebootVariableRecord> records, IReadOnlyList<(string Name, Guid Guid)> varStores,
        IUefiVariableAccess? access, FirmwareIdentityStatus identity, string prebootSource, string osSource)
    {
        // Snapshot keys come first, then varstores not already seen. Names compare
        // case-sensitively, so "Setup" and "setup" stay separate keys.
        var keys = records.Select(x => (x.Name, x.Guid)).Concat(varStores).Distinct().ToArray();
        return [.. keys.Select(key =>
        {
            // && binds first, so a variable is redacted under the security-database GUID, for a
            // listed key name under the global GUID, or for any name containing "Password" in any
            // case.
            var redacted = key.Guid == ImageSecurityDatabase || SecretNames.Contains(key.Name) && key.Guid == UefiBootManagerOwnership.GlobalVariable
                || key.Name.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0;
            // VarStore takes precedence over the GUID-based groups.
            var group = varStores.Contains(key) ? "VarStore" : key.Guid == UefiBootManagerOwnership.GlobalVariable ? "Global"
                : key.Guid == ImageSecurityDatabase ? "Security" : "Vendor";
            var record = records.FirstOrDefault(x => x.Name == key.Name && x.Guid == key.Guid);
            var preboot = record is null ? null : Observe(prebootSource, VariableReadStatus.Success, record.Attributes, record.Data, redacted, 0);
            VariableObservation? os = null;
            if (access is not null)
            {
                // Each key gets one OS read, which is not cached.
                var read = access.Read(key.Name, key.Guid);
                os = Observe(osSource, read.Available ? VariableReadStatus.Success : Status(read.NativeError), read.Attributes, read.Data, redacted, read.NativeError);
            }
            var osRead = os?.Status == VariableReadStatus.Success;
            // Preboot data with no OS access is Unverified. With both sides read, equal hashes
            // give Consistent, and different hashes give Changed only when the firmware identity
            // is Match, else Unattributed. A failed OS read leaves PrebootOnly, an OS-only value
            // is OsOnly, and neither side gives Unobserved.
            var @class = (preboot, os) switch
            {
                (not null, null) => "Unverified",
                (not null, _) when osRead => preboot.Sha256 == os!.Sha256 ? "Consistent" : identity == FirmwareIdentityStatus.Match ? "Changed" : "Unattributed",
                (not null, _) => "PrebootOnly",
                (null, _) when osRead => "OsOnly",
                _ => "Unobserved",
            };
            return new VariablePhaseEvidence(group, @class, key.Name, key.Guid, redacted, preboot, os);
        })];
    }

    /// <summary>
    /// The hash is kept even when the variable is redacted, so redacted variables can still be
    /// compared.
    /// </summary>
    private static VariableObservation Observe(string source, VariableReadStatus status, uint? attributes, byte[]? data, bool redacted, int error) =>
        new(source, status, attributes, data?.Length, data is null ? null : Convert.ToHexString(SHA256.HashData(data)),
            data is null || redacted ? null : Convert.ToHexString(data), error);

    /// <summary>
    /// Any error code not listed here becomes Failed.
    /// </summary>
    private static VariableReadStatus Status(int error) => error switch
    {
        203 => VariableReadStatus.NotFound,
        5 or 1314 => VariableReadStatus.AccessDenied,
        WindowsUefiRuntime.ErrorNotSupported or 1 => VariableReadStatus.Unavailable,
        _ => VariableReadStatus.Failed,
    };
}
