/*
 * Turns the shared default report snapshots, plus USB, Bluetooth, network, boot, startup, hardware
 * inventory and installed-software captures, into report providers that each write one file to a
 * given path. Module-backed providers check the module context first, and give the host's
 * ExportDiagnostic hook the first chance to write the file before falling back to their own
 * capture. The inventory and software captures read WMI and the registry directly. Each one
 * records per-source failures in an errors section of its JSON instead of failing the whole
 * capture. Cancellation is rethrown so the report can stop.
 */
using System.Text.Json;
using RENDAREN.Boot;
using RENDAREN.Bluetooth;
using RENDAREN.Contracts;
using RENDAREN.MSInfo;
using RENDAREN.Network;
using RENDAREN.Usb;
using RENDAREN.Windows.Startup;
using System.Management;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace RENDAREN.App;

/// <summary>Capture functions for system reports. WinGet is deliberately excluded from the offline System report.</summary>
internal static class SystemSnapshotSources
{
    /// <summary>All offline-safe system snapshot sources. Missing distribution modules produce visible errors.</summary>
    internal static IEnumerable<ReportSnapshotProvider> For(ModuleContext context)
    {
        // Wraps a capture so it runs only when the context has the module; a null context or a
        // missing module gives a faulted task with InvalidOperationException instead of a file.
        // When ExportDiagnostic returns true for the tool id (or the provider id when tool is
        // null), the file counts as written and export is not called.
        ReportSnapshotProvider Provider(string id, string name, string extension, string? tool, string module,
            Func<string, CancellationToken, Task> export) =>
            new(id, name, extension, tool, (path, token) => context?.Has(module) == true
                ? (context.ExportDiagnostic?.Invoke(tool ?? id, path) == true
                    ? Task.CompletedTask : export(path, token))
                : Task.FromException(new InvalidOperationException(
                    "Module unavailable: " + module)));

        // Unavailable default sources are left out. Each remaining default is copied with a new
        // Export, and only the one with id "storage" is offered to ExportDiagnostic first; all
        // others call their original export unchanged.
        foreach (var source in ReportSnapshots.Defaults(includeUnavailableSources: false))
        {
            yield return source with
            {
                Export = (path, token) => source.Id == "storage"
                    && context?.ExportDiagnostic?.Invoke("storage", path) == true
                    ? Task.CompletedTask : source.Export(path, token)
            };
        }
        yield return Provider("usb", "USB", ".cpsusb", "usb", "rendaren.usb", (path, _) => Task.Run(() =>
            UsbDiagnostics.Capture(UsbTopology.ReadSnapshot()).Save(path)));
        yield return Provider("bluetooth", "Bluetooth", ".cpsbluetooth", "bluetooth-devices",
            "rendaren.bluetooth", async (path, token) =>
        {
            // The Bluetooth read takes no token, so cancellation is checked after it returns, and
            // a cancelled capture then writes no file.
            var snapshot = await BluetoothInventory.ReadAsync();
            token.ThrowIfCancellationRequested();
            BluetoothDiagnostics.Capture(snapshot).Save(path);
        });
        yield return Provider("network", "Network", ".cpsnetwork", "diagnostics", "rendaren.network", (path, token) => Task.Run(() =>
        {
            // Builds a map from the local capture alone: no peers, neighbors, UPnP or SNMP devices
            // are passed, so the topology holds only what the local adapters, routes and neighbors
            // yield.
            var local = RENDAREN.Network.WindowsCapture.Local(new WindowsWifiLinks()); var map = new MapData(local, Array.Empty<NetworkPeer>(), Array.Empty<LinkNeighbor>(), 0, Array.Empty<UpnpDevice>(), Array.Empty<SnmpDevice>());
            // The source list marks local capture as Success and active discovery as Skipped, so
            // readers of the file can tell that no scan ran.
            new NetworkDiagnostics(DateTimeOffset.UtcNow, Environment.MachineName, false, local.Adapters, local.Routes, local.Neighbors.Count, local.Wifi,
                new LinkCaptureDto(false, 0, 0, null, Array.Empty<LinkNeighbor>()), map.Build(Environment.MachineName).Select(TopologyNodeDto.From).ToArray(), Array.Empty<ConnectionDto>(), null, null,
                new[] { new SourceStatus("local", "Local network", SourceState.Success, "Adapters, routes, neighbors and WLAN association"), new SourceStatus("active", "Active discovery", SourceState.Skipped, "No active scan was run by the system report") }).Save(path);
        }, token));
        yield return Provider("boot", "Boot / BCD", ".cpsboot", "boot-editor", "rendaren.boot", (path, token) => Task.Run(() => new WmiBcdStore().Read().Save(path), token));
        // Tool is null here, so ExportDiagnostic is asked with the provider id "startup".
        yield return Provider("startup", "Startup", ".json", null, "rendaren.windows", (path, token) => Task.Run(() =>
        {
            // Warnings from the startup read go into errors and are written beside the entries, so
            // a partial read still produces a file.
            var errors = new List<string>(); var entries = StartupInventory.Read(withSignatures: true, warnings: errors);
            File.WriteAllText(path, JsonSerializer.Serialize(new { Format = "RENDAREN.Startup", version = 1, createdAt = DateTimeOffset.UtcNow, source = Environment.MachineName, entries, errors }));
        }, token));
        // Inventory and software are built directly rather than through Provider, so they run
        // without a module check and are never offered to ExportDiagnostic.
        yield return new ReportSnapshotProvider("inventory", "Hardware / Plug and Play", ".json", null,
            (path, token) => Task.Run(() => CaptureInventory(path, token), token));
        yield return new ReportSnapshotProvider("software", "Installed software", ".json", null,
            (path, token) => Task.Run(() => CaptureSoftware(path, token), token));
    }

    private static ReportSnapshotProvider Missing(string id, string name, string extension, string? tool) =>
        new(id, name, extension, tool, (_, _) => Task.FromException(
            new InvalidOperationException("Module unavailable in this distribution: " + id)));

    /// <summary>
    /// Queries each listed WMI class in turn and writes every row as a name-to-value dictionary
    /// grouped by class.
    /// </summary>
    private static void CaptureInventory(string path, CancellationToken token)
    {
        var groups = new Dictionary<string, List<Dictionary<string, object?>>>();
        var errors = new Dictionary<string, string>();
        string[] classes =
        {
            "Win32_ComputerSystem", "Win32_ComputerSystemProduct", "Win32_BIOS", "Win32_BaseBoard",
            "Win32_Processor", "Win32_CacheMemory", "Win32_PhysicalMemory", "Win32_PortConnector",
            "Win32_OperatingSystem", "Win32_PnPEntity", "Win32_PnPSignedDriver", "Win32_DiskDrive",
            "Win32_DiskPartition", "Win32_LogicalDisk", "Win32_VideoController", "Win32_SoundDevice",
            "Win32_NetworkAdapter", "Win32_NetworkAdapterConfiguration", "Win32_Service", "Win32_SystemDriver",
            "Win32_Process", "Win32_QuickFixEngineering"
        };
        foreach (var cls in classes)
        {
            // Cancellation is checked between classes, and the catch filter lets
            // OperationCanceledException propagate instead of being logged as a class error.
            token.ThrowIfCancellationRequested();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM " + cls);
                // A 20-second timeout bounds each class query, so one slow provider cannot hold up
                // the whole capture.
                searcher.Options.Timeout = TimeSpan.FromSeconds(20);
                using var results = searcher.Get();
                var rows = new List<Dictionary<string, object?>>();
                // Each object is disposed once its properties are copied; embedded objects become
                // MOF text so the serializer receives a string rather than a live WMI object.
                foreach (ManagementObject obj in results)
                    using (obj) rows.Add(obj.Properties.Cast<PropertyData>().ToDictionary(p => p.Name,
                        p => p.Value is ManagementBaseObject b ? b.GetText(TextFormat.Mof) : p.Value));
                // A class appears in Classes only when its query succeeded; a failed class appears
                // only in errors, keyed by class name with the exception message.
                groups[cls] = rows;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                errors[cls] = error.Message;
            }
        }
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Format = "RENDAREN.Inventory", version = 1, source = Environment.MachineName,
            createdAt = DateTimeOffset.UtcNow, Classes = groups, errors
        }));
    }

    /// <summary>
    /// Reads the Uninstall registry key from three views (HKLM 64-bit, HKLM 32-bit and HKCU
    /// 64-bit), then appends packaged startup apps, and writes all of them with any errors.
    /// </summary>
    private static void CaptureSoftware(string path, CancellationToken token)
    {
        var rows = new List<object>();
        var errors = new List<string>();
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // This pair is skipped, so four hive and view combinations yield three reads.
                if (hive == RegistryHive.CurrentUser && view == RegistryView.Registry32) continue;
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = baseKey.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                    // A view with no Uninstall key is skipped without recording an error.
                    if (uninstall is null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        token.ThrowIfCancellationRequested();
                        using var app = uninstall.OpenSubKey(name);
                        if (app is null) continue;
                        // Values are read with DoNotExpandEnvironmentNames, so strings such as
                        // install paths keep their environment placeholders unexpanded.
                        rows.Add(new
                        {
                            hive = hive.ToString(), view = view.ToString(), key = name,
                            properties = app.GetValueNames().ToDictionary(n => n, n => app.GetValue(
                                n, null, RegistryValueOptions.DoNotExpandEnvironmentNames))
                        });
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // An error is prefixed with its hive and view, for example
                    // "LocalMachine/Registry32: …", and the other views still run.
                    errors.Add(hive + "/" + view + ": " + error.Message);
                }
            }
        // The packaged read shares the errors list, so its failures land in the same errors array.
        var packages = PackagedStartup.ReadPackages(errors).ToArray();
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Format = "RENDAREN.Software", version = 1, source = Environment.MachineName,
            createdAt = DateTimeOffset.UtcNow, installed = rows,
            startupPackages = packages, errors
        }));
    }
}
