/*
 * Runs a Bluetooth diagnostics tool either as a command line, as a headless export, or as a
 * window. Main first checks the license, then the module permission, and every refusal returns
 * exit code 78. Export and the window share Capture's data only through the diagnostics file:
 * export writes it with Save, and the window can load one with BluetoothDiagnostics.Load. Capture
 * reads the adapter and paired devices and their GATT data. When given a positive scan time, it
 * also gathers search results and advertising observations.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.Management;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using TextForms;

namespace RENDAREN.Bluetooth;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        args = RendarenApplication.FilterArguments(args);
        ThemeResolver.ApplyLanguage();
        if (CliApplication.IsRequested(args))
        {
            return BluetoothCli.Run(args);
        }
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            // A blocked export writes the reason to stderr and exits without starting the UI, so a
            // script gets no dialog.
            if (args is [ "--export", ..])
            {
                Console.Error.WriteLine(LicenseRuntime.BlockedMessage(AppDomain.CurrentDomain.FriendlyName));
                return 78;
            }
            using var _ = RendarenApplication.Start(presenters: BluetoothTerminalPresenters.Register);
            ApplicationConfiguration.Initialize();
            RendarenMessageBox.Show(
                LicenseRuntime.BlockedMessage(AppDomain.CurrentDomain.FriendlyName),
                AppDomain.CurrentDomain.FriendlyName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 78;
        }
        if (args is [ "--export", ..] && !RendarenPermissions.IsAllowed(RendarenPermission.Module("rendaren.bluetooth")))
        {
            return 78;
        }
        if (args is [ "--export", var output, .. ])
        {
            // The scan time is read only from the exact form "--export out.json --scan 10", which
            // gives 10. A missing or non-numeric value gives 0, and Capture then skips scanning.
            return Export(output, args.Length >= 4 && args[2] == "--scan" && int.TryParse(args[3], out var s) ? s : 0);
        }
        using var terminal = RendarenApplication.Start(presenters: BluetoothTerminalPresenters.Register);
        ApplicationConfiguration.Initialize();
        if (!RendarenPermissions.DemandModule(null, "rendaren.bluetooth", "RENDAREN.Bluetooth"))
        {
            return 78;
        }
        using var form = new RendarenStandaloneForm
        {
            Text = $"RENDAREN.Bluetooth – {Strings.Title}",
            Width = 1200,
            Height = 780,
        };
        using var iconImage = BluetoothIcons.CreateIcon(32);
        // The handle is cloned into an icon the form owns, and only then destroyed below. The
        // borrowed icon does not free the handle itself.
        var iconHandle = iconImage.GetHicon();
        using (var borrowedIcon = Icon.FromHandle(iconHandle))
        {
            form.Icon = (Icon)borrowedIcon.Clone();
        }
        if (OperatingSystem.IsWindows()) DestroyIcon(iconHandle);
        // Form.Icon is disposed when Main returns.
        using var formIcon = form.Icon;
        var view = new BluetoothView
        {
            Dock = DockStyle.Fill,
            StartInMonitor = args.Contains("--monitor"),
        };
        form.Controls.Add(view);
        // A single argument that names an existing file is treated like "--import <path>".
        var importPath = args is [ "--import", var path, .. ] ? path : (args is { Length: 1 } && File.Exists(args[0]) ? args[0] : null);
        if (importPath is not null)
        {
            // Loading waits for Shown so the error box can use the visible form as its owner.
            form.Shown += (_, _) =>
            {
                try
                {
                    view.ShowDiagnostics(BluetoothDiagnostics.Load(importPath), Path.GetFileName(importPath));
                    form.Text = $"RENDAREN.Bluetooth – {Path.GetFileName(importPath)}";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or FormatException)
                {
                    RendarenMessageBox.Show(form, ex.Message, Strings.Diagnostics_OpenTitle);
                }
            };
        }
        RendarenApplication.Run(form);
        return 0;
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private static int Export(string path, int scanSeconds)
    {
        // Warnings go to stderr, leaving stdout for the one summary line.
        var diagnostics = Capture(scanSeconds, line => Console.Error.WriteLine(line));
        diagnostics.Save(path);
        Console.WriteLine($"Adapter: {diagnostics.Adapter?.Name ?? "-"}, paired: {diagnostics.Devices.Count}, found: {diagnostics.Found?.Count ?? 0}, advertising: {diagnostics.Observations?.Count ?? 0}{(diagnostics.Error is null ? "" : ", error: " + diagnostics.Error)}");
        return 0;
    }

    /// <summary>collects adapter, paired/found devices and nearby advertising</summary>
    internal static BluetoothDiagnostics Capture(int scanSeconds, Action<string> warn)
    {
        // The read runs on the thread pool, so blocking this STA thread does not stall its
        // continuations.
        var snapshot = Task.Run(BluetoothInventory.ReadAsync).GetAwaiter().GetResult();
        // read GATT for paired devices first
        Task.WaitAll(snapshot.Devices.Select(d => BluetoothInventory.ReadGattAsync(d, TimeSpan.FromSeconds(5))).ToArray());
        var observations = new Dictionary<ulong, BleObservation>();
        var found = new Dictionary<string, BluetoothDeviceEntry>();
        if (scanSeconds > 0)
        {
            using var search = new BluetoothSearch();
            // Entries are stored under the same lock taken when results are read, so a late event
            // cannot race that read. A later event for an id replaces the earlier one.
            search.Changed += entry => { lock (found) found[entry.Id] = entry; };
            try
            {
                search.Start();
            }
            catch (Exception ex) when (BluetoothInventory.IsWinRtFailure(ex))
            {
                // A failed search only warns; the monitor still runs.
                warn("Search: " + ex.Message);
            }
            using var monitor = new BleMonitor();
            string? stopped = null;
            monitor.Stopped += reason => stopped = reason;
            try
            {
                monitor.Start();
            }
            catch (Exception ex) when (BluetoothInventory.IsWinRtFailure(ex))
            {
                // Setting stopped ends the polling loop at once and leads to the warning below.
                stopped = ex.Message;
            }
            var deadline = DateTime.Now.AddSeconds(scanSeconds);
            // This polls every 250 ms until the deadline or until the monitor stops, so 10 seconds
            // gives about 40 drains.
            while (DateTime.Now < deadline && stopped is null)
            {
                Thread.Sleep(250);
                monitor.Drain(observations);
            }
            monitor.Stop();
            // The final drain picks up observations that arrived after the last poll.
            monitor.Drain(observations);
            search.Stop();
            if (stopped is not null)
            {
                warn("Monitor: " + stopped);
            }
        }
        List<BluetoothDeviceEntry> searchResults;
        lock (found)
        {
            // Paired devices are dropped because the snapshot already lists them.
            searchResults = found.Values.Where(d => !d.IsPaired).OrderBy(d => d.Name).ToList();
        }
        return BluetoothDiagnostics.Capture(snapshot, observations.Values) with { Found = searchResults };
    }
}
