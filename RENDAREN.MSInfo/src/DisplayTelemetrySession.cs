/*
 * Keeps one GPU-only sensor provider alive across captures and serializes every capture and the
 * disposal through a one-slot semaphore. The provider is built lazily and rebuilt when the adapter
 * inventory changes. A construction failure is cached until the inventory changes or becomes
 * empty, instead of being retried. Disposal marks the object closed at once and queues provider
 * teardown behind any running capture.
 */
using RENDAREN.Hardware;

namespace RENDAREN.MSInfo;

/// <summary>
/// Owns one vendor-sensor connection for the display page instead of repeatedly
/// loading and closing LibreHardwareMonitor's kernel telemetry driver.
/// </summary>
public sealed class DisplayTelemetrySession : IDisposable, IAsyncDisposable
{
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly object disposeSync = new();
    private Task? closeTask;
    /// <summary>
    /// Nonzero once disposed; read with Volatile and set with Interlocked.
    /// </summary>
    private int disposed;

    private LibreHardwareMonitorProvider? provider;
    private string? initializationError;
    /// <summary>
    /// Sorted list of adapter id, normalized identifier and path from the last capture; a different
    /// list forces a new provider.
    /// </summary>
    private string? inventoryKey;

    public Task<DisplaySnapshot> CaptureAsync(
        DisplaySnapshot snapshot,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        return Task.Run(async () =>
        {
            await gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because Dispose may have run while this capture
                // was queued.
                ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
                token.ThrowIfCancellationRequested();
                // An empty inventory releases the provider and resets all cached state.
                if (snapshot.Adapters.Count == 0)
                {
                    provider?.Dispose();
                    provider = null;
                    initializationError = null;
                    inventoryKey = null;
                    return snapshot;
                }

                // Sorting makes the key independent of adapter order, so reordering alone does not
                // rebuild the provider.
                var currentInventory = string.Join('\n', snapshot.Adapters
                    .Select(adapter => $"{adapter.Id}|{DisplayTelemetry.NormalizePnpId(adapter.PnpDeviceId)}|{adapter.DevicePath}")
                    .Order(StringComparer.OrdinalIgnoreCase));
                if (!string.Equals(currentInventory, inventoryKey, StringComparison.OrdinalIgnoreCase))
                {
                    provider?.Dispose();
                    provider = null;
                    initializationError = null;
                    inventoryKey = currentInventory;
                }

                if (provider is null && initializationError is null)
                {
                    try { provider = new LibreHardwareMonitorProvider(gpuOnly: true); }
                    catch (Exception ex) { initializationError = ex.Message; }
                }
                token.ThrowIfCancellationRequested();
                if (provider is null)
                    return DisplayTelemetry.Unavailable(snapshot, "GPU telemetry unavailable: " + initializationError);

                // Cancellation is rethrown; any other capture error becomes an unavailable
                // snapshot instead of an exception.
                try
                {
                    var hardware = provider.Capture();
                    token.ThrowIfCancellationRequested();
                    return DisplayTelemetry.Associate(snapshot, hardware);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    return DisplayTelemetry.Unavailable(snapshot, "GPU telemetry unavailable: " + ex.Message);
                }
            }
            finally { gate.Release(); }
        }, token);
    }

    public void Dispose()
    {
        lock (disposeSync)
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Teardown waits on the gate, so the provider is disposed only after any in-flight
            // capture finishes.
            closeTask = Task.Run(async () =>
            {
                await gate.WaitAsync().ConfigureAwait(false);
                try { provider?.Dispose(); provider = null; }
                finally { gate.Release(); }
            });
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        // Returning the close task makes awaiting DisposeAsync wait for provider teardown; the
        // lock pairs with the one in Dispose to read closeTask.
        lock (disposeSync) return new ValueTask(closeTask ?? Task.CompletedTask);
    }
}
