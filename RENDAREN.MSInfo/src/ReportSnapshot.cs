/*
 * Captures report payloads by having each provider export a file to a temporary path, reading it
 * back as a JSON object and keeping a detached copy, with start and end times and any error
 * message, in a ReportSnapshot. CaptureAsync runs providers one after another in enumeration
 * order. A failing provider records its message and capture moves on, while cancellation ends the
 * whole run. Defaults yields two working providers and, optionally, placeholder providers that
 * always fail with a fixed message, so they show up as errored entries.
 */
namespace RENDAREN.MSInfo;

using System.IO;
using System.Text.Json;

/// <summary>A captured report or a captured provider failure.</summary>
public sealed record ReportSnapshot(
    string Id,
    string Name,
    string Extension,
    string? ToolId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    JsonElement? Data,
    string? Error)
{
    /// <summary>
    /// Only a JSON object counts as captured; a null Data or any other value kind does not.
    /// </summary>
    public bool Captured => Data is { ValueKind: JsonValueKind.Object };

    /// <summary>A report is partial when an error was recorded or any captured source did not complete.</summary>
    public bool Partial => Captured && (Error is not null || HasIssues(Data!.Value));

    /// <summary>
    /// An issue is a top-level Error or Errors member that is a non-blank string, a non-empty array
    /// or a non-empty object. It is also any object in a Sources array whose State is neither the
    /// string "Done" nor the integer 2. Examples: "Running" is an issue, 2 is not, and 2.5 is,
    /// because TryGetInt32 fails. A source with no State is not an issue.
    /// </summary>
    private static bool HasIssues(JsonElement data)
    {
        foreach (var name in new[] { "Error", "Errors" })
            if (data.TryGetProperty(name, out var issues) &&
                ((issues.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(issues.GetString())) ||
                 (issues.ValueKind == JsonValueKind.Array && issues.GetArrayLength() > 0) ||
                 (issues.ValueKind == JsonValueKind.Object && issues.EnumerateObject().Any())))
                return true;

        if (data.TryGetProperty("Sources", out var sources) && sources.ValueKind == JsonValueKind.Array)
            foreach (var source in sources.EnumerateArray())
                if (source.ValueKind == JsonValueKind.Object && source.TryGetProperty("State", out var state) &&
                    (state.ValueKind != JsonValueKind.String || state.GetString() != "Done") &&
                    (state.ValueKind != JsonValueKind.Number || !state.TryGetInt32(out var value) || value != 2))
                    return true;
        return false;
    }

    public void Export(string path)
    {
        // With nothing captured, the recorded error message becomes the exception text, falling
        // back to a generic message.
        if (!Captured)
            throw new InvalidDataException(Error ?? Strings.Snapshot_Unavailable);
        File.WriteAllText(path, Data!.Value.GetRawText());
    }
}

/// <summary>Produces the JSON payload for one report.</summary>
public sealed record ReportSnapshotProvider(
    string Id,
    string Name,
    string Extension,
    string? ToolId,
    Func<string, CancellationToken, Task> Export);

/// <summary>Captures report payloads without requiring callers to materialize files.</summary>
public static class ReportSnapshots
{
    /// <summary>
    /// Exports each provider to its normal report file in a temporary
    /// location, validates the resulting JSON object, and retains the payload.
    /// </summary>
    public static async Task<IReadOnlyList<ReportSnapshot>> CaptureAsync(
        IEnumerable<ReportSnapshotProvider> providers,
        IProgress<string>? progress = null,
        CancellationToken token = default)
    {
        var results = new List<ReportSnapshot>();
        foreach (var provider in providers)
        {
            // Cancellation seen here propagates out of CaptureAsync, so snapshots gathered so far
            // are not returned.
            token.ThrowIfCancellationRequested();
            progress?.Report(provider.Name);
            var started = DateTimeOffset.UtcNow;
            // A fresh GUID in the name keeps concurrent or repeated captures from sharing a
            // temporary file.
            var temporary = Path.Combine(
                Path.GetTempPath(),
                "RENDAREN-snapshot-" + Guid.NewGuid().ToString("N") + ".json");
            JsonElement? payload = null;
            string? error = null;
            try
            {
                await provider.Export(temporary, token);
                // This is checked again because a provider can finish without ever observing the
                // token.
                token.ThrowIfCancellationRequested();
                using var document = JsonDocument.Parse(await File.ReadAllTextAsync(temporary, token));
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException(Strings.InvalidReport);
                // Clone is required because the document is disposed at the end of this block, and
                // the root element would otherwise point into released memory.
                payload = document.RootElement.Clone();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets OperationCanceledException escape, while every other failure
                // becomes this snapshot's error and capture continues.
                error = ex.Message;
            }
            finally
            {
                // The temporary file is removed whether export succeeded, failed or was cancelled.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
            results.Add(new ReportSnapshot(provider.Id, provider.Name, provider.Extension,
                provider.ToolId, started, DateTimeOffset.UtcNow, payload, error));
        }
        return results;
    }

    /// <summary>
    /// Returns the built-in snapshot providers. When requested, sources without
    /// a provider are listed with an explicit unavailable state so that bundle
    /// metadata stays complete.
    /// </summary>
    public static IEnumerable<ReportSnapshotProvider> Defaults(bool includeUnavailableSources = true)
    {
        // The token passed to Task.Run only prevents the work from starting; a capture already
        // running is not interrupted.
        yield return new("storage", "Storage", ".cpsstorage", "storage",
            (path, token) => Task.Run(() => Storage.StorageDiagnostics.Capture().Save(path), token));
        yield return new("hardware", "Hardware / Sensors", ".json", null, (path, token) => Task.Run(() =>
        {
            using var monitor = new Hardware.LibreHardwareMonitorProvider();
            // The hardware payload is wrapped in an object with a format name and version, so it
            // passes the object-root check in CaptureAsync.
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(
                new { Format = "RENDAREN.Hardware", FormatVersion = 1, Snapshot = monitor.Capture(), ProviderReport = monitor.GetProviderReport() }));
        }, token));
        // When callers ask for only the working providers, enumeration stops here.
        if (!includeUnavailableSources)
            yield break;
        // These sources have no exporter here; each placeholder fails at once, so CaptureAsync
        // records a snapshot with this message and no data.
        foreach (var provider in new[]
        {
            (Id: "usb", Name: "USB", Extension: ".cpsusb", ToolId: "usb"),
            (Id: "bluetooth", Name: "Bluetooth", Extension: ".cpsbluetooth", ToolId: "bluetooth-devices"),
            (Id: "network", Name: "Network", Extension: ".cpsnetwork", ToolId: (string?)null),
            (Id: "boot", Name: "Boot / BCD", Extension: ".cpsboot", ToolId: "boot-editor"),
            (Id: "startup", Name: "Startup", Extension: ".json", ToolId: (string?)null),
            (Id: "inventory", Name: "Hardware / Plug and Play", Extension: ".json", ToolId: (string?)null),
            (Id: "software", Name: "Installed software", Extension: ".json", ToolId: (string?)null)
        })
            yield return new(provider.Id, provider.Name, provider.Extension, provider.ToolId,
                (_, _) => Task.FromException(new InvalidOperationException(Strings.Snapshot_SuiteSource)));
    }
}
