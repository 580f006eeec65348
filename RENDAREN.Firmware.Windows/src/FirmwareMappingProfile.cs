/*
 * Loads a JSON mapping profile from disk, validates it, and compares its hardware identity with a
 * snapshot of the running system. Load resolves the path, deserializes with lenient options, and
 * then runs Validate. Validate rejects blank identity fields and builds both mapping backends over
 * a backend that never reads or writes, so the mapping checks run without touching firmware. Match
 * trims both sides and compares four identity fields case-insensitively, adding one message per
 * mismatch; an empty list means the profile matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Windows;

/// <summary>
/// A complete, versioned hardware/firmware mapping profile.
/// </summary>
/// <remarks>
/// Create a new profile only after capturing and testing the target firmware. Keep profiles small and
/// explicit; never infer polarity, indices, or raw values from names alone.
/// </remarks>
public sealed record FirmwareMappingProfile
{
    public required FirmwareHardwareBinding Hardware { get; init; }

    public IReadOnlyList<HiiNameValueProviderMapping> NameValueMappings { get; init; } = [];

    public IReadOnlyList<HiiBufferProviderMapping> BufferMappings { get; init; } = [];
}

public sealed record FirmwareMappingProfileMatch(
    bool Matches,
    IReadOnlyList<string> Mismatches)
{
    /// <summary>
    /// Mismatch messages are joined with "; ". For example, a wrong vendor and a wrong version give
    /// "BIOSVendor: expected 'A', current 'B'; BIOSVersion: expected '1', current '2'".
    /// </summary>
    public string Detail => Matches
        ? "Mapping profile matches the current hardware and BIOS version."
        : string.Join("; ", Mismatches);
}

public static class FirmwareMappingProfileFile
{
    /// <summary>
    /// These options are shared by every Load call, so profiles that contain comments or trailing
    /// commas still parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public static FirmwareMappingProfile Load(string path)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full))
            throw new FileNotFoundException("Firmware mapping profile not found.", full);
        // Malformed JSON throws JsonException here, and a missing required Hardware member also
        // throws. Only a literal JSON null reaches the null check below.
        FirmwareMappingProfile? profile = JsonSerializer.Deserialize<FirmwareMappingProfile>(File.ReadAllText(full), Json);
        if (profile is null)
            throw new InvalidDataException("Firmware mapping profile is empty or invalid.");
        Validate(profile);
        return profile;
    }

    public static FirmwareMappingProfileMatch Match(
        FirmwareMappingProfile profile,
        FirmwareSystemSnapshot system)
    {
        List<string> mismatches = [];
        Compare("SystemManufacturer", profile.Hardware.SystemManufacturer, system.SystemManufacturer, mismatches);
        Compare("SystemProductName", profile.Hardware.SystemProductName, system.SystemProductName, mismatches);
        Compare("BIOSVendor", profile.Hardware.BiosVendor, system.BiosVendor, mismatches);
        Compare("BIOSVersion", profile.Hardware.BiosVersion, system.BiosVersion, mismatches);
        return new FirmwareMappingProfileMatch(mismatches.Count == 0, mismatches);
    }

    private static void Validate(FirmwareMappingProfile profile)
    {
        void Require(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidDataException($"Mapping profile requires non-empty hardware field '{name}'.");
        }
        // An explicit "Hardware": null satisfies the required keyword but leaves the property
        // null, so it is checked here.
        if (profile.Hardware is null)
            throw new InvalidDataException("Mapping profile requires hardware identity.");
        Require(profile.Hardware.SystemManufacturer, nameof(profile.Hardware.SystemManufacturer));
        Require(profile.Hardware.SystemProductName, nameof(profile.Hardware.SystemProductName));
        Require(profile.Hardware.BiosVendor, nameof(profile.Hardware.BiosVendor));
        Require(profile.Hardware.BiosVersion, nameof(profile.Hardware.BiosVersion));
        // An explicit JSON null for either list overrides the [] initializer, hence the fallback.
        // The constructed backends are discarded, so only whatever their constructors check takes
        // effect.
        _ = new MappedHiiNameValueBackend(new ValidationOnlyBackend(), profile.NameValueMappings ?? []);
        _ = new MappedHiiBufferBackend(new ValidationOnlyBackend(), profile.BufferMappings ?? []);
    }

    private static void Compare(
        string field,
        string expected,
        string actual,
        ICollection<string> mismatches)
    {
        string left = expected.Trim();
        // A null system value becomes "", which is reported as a mismatch. For example, " HP "
        // against "hp" trims and compares equal.
        string right = actual?.Trim() ?? string.Empty;
        if (!string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
            mismatches.Add($"{field}: expected '{left}', current '{right}'");
    }

    /// <summary>
    /// Reads always report unavailable and writes always fail, so the validation in Validate cannot
    /// change any setting.
    /// </summary>
    private sealed class ValidationOnlyBackend : IHiiNameValueBackend
    {
        public string Name => "Mapping profile validator";
        public HiiNameValueBackendReadResult Read(HiiNameValueTarget target) =>
            new(false, Detail: "validation only");
        public HiiNameValueBackendWriteResult Write(HiiNameValueTarget target, ulong expectedValue, ulong newValue) =>
            new(false, "validation only");
    }
}
