using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.UI.WinForms;
using Microsoft.Win32;

namespace RENDAREN.Bluetooth;

/// <summary>
/// A saved picture of the Bluetooth stack — the adapter and every paired device with
/// its evidence — carrying the machine's identity, so it can be opened on another
/// computer. Loading it gives back a <see cref="Snapshot"/> the viewer presents with
/// the exact code that presents a live scan of the same hardware.
/// </summary>
/// <param name="Found">
/// Devices found by the snapshot's scan but not yet in Windows. Optional for old
/// diagnostics.
/// </param>
/// <param name="Observations">
/// Bluetooth Low Energy advertisements collected while a diagnostics capture ran.
/// Optional for old diagnostics.
/// </param>
public sealed record BluetoothDiagnostics(
    DateTime Captured,
    string Computer,
    string? Manufacturer,
    string? Model,
    string Windows,
    BluetoothAdapterInfo? Adapter,
    IReadOnlyList<BluetoothDeviceEntry> Devices)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public const string Extension = ".cpsbluetooth";

    public string Format => "RENDAREN.Bluetooth";

    public int FormatVersion => 1;

    public IReadOnlyList<BleObservation>? Observations { get; init; }

    public IReadOnlyList<BluetoothDeviceEntry>? Found { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// The captured picture back in live shape, so the viewer built for a scan renders
    /// it unchanged.
    /// </summary>
    [JsonIgnore]
    public BluetoothSnapshot Snapshot => new(Adapter, Devices) { Error = Error };

    public static BluetoothDiagnostics Capture(
        BluetoothSnapshot snapshot,
        IEnumerable<BleObservation>? observations = null) =>
        new(DateTime.Now,
            Environment.MachineName,
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer", null) as string,
            Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", null) as string,
            $"{Environment.OSVersion.VersionString}" +
                $" ({Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null)})",
            snapshot.Adapter,
            snapshot.Devices)
        {
            Observations = observations?.OrderBy(o => o.Address).ToList(),
            Error = snapshot.Error,
        };

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Options));

    public static BluetoothDiagnostics Load(string path)
    {
        var json = DiagnosticFiles.ReadJson(path, "RENDAREN.Bluetooth");
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty(nameof(Devices), out var devices)
                || devices.ValueKind != JsonValueKind.Array
                || root.TryGetProperty(nameof(Format), out var formatProperty)
                    && (formatProperty.ValueKind != JsonValueKind.String
                        || formatProperty.GetString() != "RENDAREN.Bluetooth")
                || root.TryGetProperty(nameof(FormatVersion), out var versionProperty)
                    && (!versionProperty.TryGetInt32(out var version) || version != 1))
            {
                throw new InvalidDataException(Strings.Diagnostics_Invalid);
            }
            var data = JsonSerializer.Deserialize<BluetoothDiagnostics>(json, Options)
                       ?? throw new InvalidDataException(Strings.Diagnostics_Invalid);
            Validate(data);
            return data;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException(Strings.Diagnostics_Invalid, exception);
        }
    }

    public static void Validate(BluetoothDiagnostics data)
    {
        if (data.Devices is null || data.Computer is null || data.Windows is null
            || data.Adapter is { Diagnostics: null }
            || data.Devices.Concat(data.Found ?? []).Any(device => device is null
                || device.Id is null || device.Name is null
                || device.Functions is null || device.GattServices is null
                || device.CodServices is null || device.Diagnostics is null
                || device.Functions.Any(function => function is null || function.InstanceId is null))
            || data.Observations?.Any(observation => observation is null
                || observation.Advertisement is null || observation.ScanResponse is null
                || observation.Samples is null) == true)
        {
            throw new InvalidDataException(Strings.Diagnostics_Invalid);
        }
    }
}
