/*
 * Declares immutable records holding plans and captured state for two round-trip tests: changing
 * an HII setting's value, and writing then reading back a firmware variable.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using RENDAREN.Firmware;
using RENDAREN.Management;

namespace RENDAREN.Firmware.Cli;

internal sealed record HiiSettingRoundTripPlan(
    string Kind,
    string ExportRelativePath,
    string Prompt,
    ulong NewValue,
    string? FormSetTitle = null);

/// <summary>
/// Pairs the setting's original value with its test value under a phase label.
/// </summary>
internal sealed record HiiSettingRoundTripState(
    string Phase,
    string SettingId,
    string Prompt,
    ulong OriginalValue,
    ulong TestValue);

internal sealed record FirmwarePersistenceTestPlan(
    string Kind,
    string VariableName,
    string VendorGuid,
    string? TestStrategy = null,
    string? TestValueHex = null);

/// <summary>
/// Keeps write and readback outcomes separately, each with its own native error code.
/// </summary>
internal sealed record FirmwarePersistenceTestState(
    string VariableName,
    Guid VendorGuid,
    bool OriginalExists,
    uint Attributes,
    string OriginalValue,
    string TestValue,
    string Write,
    int WriteNativeError,
    string Readback,
    int ReadbackNativeError,
    DateTimeOffset StartedAtUtc);
