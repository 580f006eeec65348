/*
 * Captures drive inventory and health history, saves it as indented JSON, and loads it back.
 * Capture takes a snapshot, records health readings and builds per-drive history. Loading accepts
 * either this class's own JSON or a wider report that embeds exactly one storage document; that
 * embedded document is re-parsed through the same checks. Structural checks run before
 * deserialization, and Validate runs after it, so any document that passes has no null required
 * references.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENDAREN.Storage;

public sealed class StorageDiagnostics
{
    /// <summary>
    /// Save writes these two values, and LoadJson compares them against the same literals before
    /// deserializing.
    /// </summary>
    public string Format => "RENDAREN.Storage";
    public int FormatVersion => 1;
    public StorageSnapshot Snapshot { get; init; } = new();
    public List<BenchmarkResult> Benchmarks { get; init; } = new();
    public Dictionary<string, List<HealthSample>> History { get; set; } = new();
    public const string Extension = ".cpsstorage";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate };

    /// <summary>
    /// The reading's timestamp is the current UTC time.
    /// </summary>
    public static StorageDiagnostics Capture() => Of(StorageInventory.Capture(), DateTime.UtcNow);

    /// <summary>
    /// A captured inventory with its drives' histories. Each capture adds its reading to the user history; the machine
    /// history, whose folder only the system and administrators may change, takes a reading a day from a process running as the system.
    /// </summary>
    internal static StorageDiagnostics Of(StorageSnapshot s, DateTime nowUtc)
    {
        // The user history is written on every capture, unlike the machine history, which needs
        // both a system-identity process and SampleDue.
        var user = new HealthHistory(HealthHistory.DefaultPath);
        user.Record(s.Drives, nowUtc);
        if (RunsAsSystem() && MachineHealthHistory.SampleDue(nowUtc)) MachineHealthHistory.Record(s.Drives, nowUtc);
        // The machine history file is read even when this call did not write to it, so a
        // user-level capture still shows the daily readings.
        return new StorageDiagnostics { Snapshot = s, History = HealthHistory.Of(s.Drives, user, new HealthHistory(HealthHistory.MachinePath)) };
    }

    private static bool RunsAsSystem()
    {
        // Off Windows this returns false, so the machine history is never written there.
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }
    /// <summary>
    /// Any existing file at the path is overwritten.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    public static StorageDiagnostics Load(string path) => LoadJson(File.ReadAllText(path));

    private static StorageDiagnostics LoadJson(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A report is any root object whose Format is "RENDAREN.MSInfo" or that has a
            // Categories array, whatever its Format says.
            if (root.ValueKind == JsonValueKind.Object &&
                (root.TryGetProperty("Format", out var msFormat) && msFormat.ValueKind == JsonValueKind.String && msFormat.GetString() == "RENDAREN.MSInfo" ||
                 root.TryGetProperty("Categories", out var categories) && categories.ValueKind == JsonValueKind.Array))
            {
                // A missing FormatVersion is accepted; one that is present must be the integer 1,
                // so 1.5 or "1" throws.
                if (root.TryGetProperty("FormatVersion", out var reportVersion) &&
                    (reportVersion.ValueKind != JsonValueKind.Number || !reportVersion.TryGetInt32(out var reportVersionValue) || reportVersionValue != 1))
                    throw new InvalidDataException(StorageTexts.InvalidDiagnostics);
                JsonElement? storage = null;
                string? storageError = null;
                // If Snapshots is missing or is not an array, nothing is found and the IOException
                // below is thrown.
                if (root.TryGetProperty("Snapshots", out var snapshots) && snapshots.ValueKind == JsonValueKind.Array)
                    foreach (var snapshot in snapshots.EnumerateArray())
                    {
                        if (snapshot.ValueKind != JsonValueKind.Object)
                            throw new InvalidDataException(StorageTexts.InvalidDiagnostics);
                        // Only the entry whose Id is "storage" supplies the error text, and a
                        // later such entry replaces an earlier one.
                        if (snapshot.TryGetProperty("Id", out var id) && id.ValueKind == JsonValueKind.String && id.GetString() == "storage" &&
                            snapshot.TryGetProperty("Error", out var error) && error.ValueKind == JsonValueKind.String)
                            storageError = error.GetString();
                        if (snapshot.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Object &&
                            data.TryGetProperty("Format", out var dataFormat) && dataFormat.ValueKind == JsonValueKind.String && dataFormat.GetString() == "RENDAREN.Storage")
                        {
                            // A second embedded storage document makes the report ambiguous, so it
                            // is rejected instead of choosing one.
                            if (storage.HasValue)
                                throw new InvalidDataException(StorageTexts.InvalidDiagnostics);
                            storage = data;
                        }
                    }
                if (storage.HasValue)
                    return LoadJson(storage.Value.GetRawText());
                // The error text from the report, if there is one, follows a blank line after the
                // standard message; the catch below does not convert this IOException.
                throw new IOException($"{StorageTexts.NoSnapshotInReport}{(storageError is null ? "" : $"\n\n{storageError}")}");
            }
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("Snapshot", out var snapshotProperty) || snapshotProperty.ValueKind != JsonValueKind.Object ||
                !snapshotProperty.TryGetProperty("Drives", out var drives) || drives.ValueKind != JsonValueKind.Array ||
                !root.TryGetProperty("Benchmarks", out var benchmarks) || benchmarks.ValueKind != JsonValueKind.Array ||
                (root.TryGetProperty("Format", out var format) && (format.ValueKind != JsonValueKind.String || format.GetString() != "RENDAREN.Storage") ||
                 root.TryGetProperty("FormatVersion", out var version) && (!version.TryGetInt32(out var value) || value != 1)))
                throw new InvalidDataException(StorageTexts.InvalidDiagnostics);
            var result = JsonSerializer.Deserialize<StorageDiagnostics>(json, Options) ?? throw new InvalidDataException(StorageTexts.InvalidDiagnostics);
            Validate(result);
            return result;
        }
        catch (Exception exception) when (exception is JsonException || exception is InvalidOperationException || exception is FormatException)
        {
            throw new InvalidDataException(StorageTexts.InvalidDiagnostics, exception);
        }
    }

    public static void Validate(StorageDiagnostics data)
    {
        // This rejects a null required reference at any depth, including null entries in drives,
        // volumes, SMART attributes, events, benchmarks and history lists.
        if (data.Snapshot is null || data.Snapshot.Drives is null || data.Benchmarks is null || data.Snapshot.ComputerName is null || data.Benchmarks.Any(result => result is null || result.Target is null) ||
            data.Snapshot.Drives.Any(drive => drive is null || drive.Model is null || drive.SerialNumber is null || drive.InterfaceType is null || drive.PnpDeviceId is null || drive.Volumes.Any(volume => volume is null || volume.DriveLetter is null) || drive.Smart.Any(attribute => attribute is null) || drive.Events.Any(entry => entry is null || entry.Source is null)) || data.History is null || data.History.Any(pair => pair.Value is null || pair.Value.Any(sample => sample is null)))
            throw new InvalidDataException(StorageTexts.InvalidDiagnostics);
    }
}
