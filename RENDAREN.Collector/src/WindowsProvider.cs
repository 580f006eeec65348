/*
 * Collects Windows inventory in three progress steps into the shared Collected: OS names from the
 * CurrentVersion registry key, fixed ready drives with a finding for each nearly full one, and
 * installed programs from both registry views of the Uninstall key. Each step records an Ok
 * capability. Nothing is awaited, so the returned task is already complete. Off Windows only host
 * facts and an unsupported os capability are filled in.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>
/// The Windows collector run by RENDAREN.Service: the system, its volumes and its installed
/// programs, read from the registry and the file system. Off Windows it collects nothing and
/// says so.
/// </summary>
public sealed class WindowsProvider(ICommandRunner runner, string toolDirectory) : IPlatformProvider, IReportsProgress
{
    const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    public Action<string, int, int>? Progress { get; set; }

    public ICommandRunner Runner { get; } = runner;
    public string ToolDirectory { get; } = toolDirectory;

    public static HostFacts Host()
    {
        var host = Collection.Host();
        // Off Windows the runtime's facts are returned without touching the registry.
        if (!OperatingSystem.IsWindows()) return host;
        using var system = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        // ProductName and CurrentBuild fall back to the runtime's values; build 22631 gives
        // "10.0.22631". Model and Manufacturer are null when the BIOS key or value is absent.
        return host with
        {
            OsName = Value(CurrentVersion, "ProductName") ?? host.OsName,
            OsVersion = Value(CurrentVersion, "CurrentBuild") is { } build ? $"10.0.{build}" : host.OsVersion,
            Model = system?.GetValue("SystemProductName") as string,
            Manufacturer = system?.GetValue("SystemManufacturer") as string,
        };
    }

    public Task CollectAsync(Collected into, AgentPolicy policy, CancellationToken stop)
    {
        // Set before the platform check so even an unsupported report carries host facts.
        into.Host = Host();
        if (!OperatingSystem.IsWindows())
        {
            into.Capabilities.Add(new Capability("os", CapabilityState.Unsupported, "windows", "Not a Windows system."));
            return Task.CompletedTask;
        }
        var now = DateTimeOffset.UtcNow;
        // Steps are numbered 0 to 2 of a count of 3.
        Progress?.Invoke("system", 0, 3);
        into.Inventory["os"] = new JsonObject
        {
            ["prettyName"] = Value(CurrentVersion, "ProductName"),
            ["displayVersion"] = Value(CurrentVersion, "DisplayVersion"),
            ["build"] = Value(CurrentVersion, "CurrentBuild"),
        };
        into.Capabilities.Add(new Capability("os", CapabilityState.Ok, "registry"));

        Progress?.Invoke("storage", 1, 3);
        var volumes = new JsonArray();
        // IsReady is checked because size and format cannot be read from a drive that is not
        // ready.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            volumes.Add(new JsonObject { ["name"] = drive.Name, ["format"] = drive.DriveFormat, ["size"] = drive.TotalSize, ["free"] = drive.AvailableFreeSpace });
            // The id drops the trailing backslash, so C:\ gives windows.disk-full.C:; with 100 GB
            // total and 4 GB free the share is 0.04, an error reading "96 % full".
            if (Unix.Full($"windows.disk-full.{drive.Name.TrimEnd('\\')}", drive.Name, drive.TotalSize, drive.AvailableFreeSpace, "DriveInfo", "storage", now) is { } full)
                into.Findings.Add(full);
        }
        into.Inventory["volumes"] = volumes;
        into.Capabilities.Add(new Capability("storage.usage", CapabilityState.Ok, "DriveInfo"));

        Progress?.Invoke("software", 2, 3);
        var programs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both views are read because 32-bit programs register apart; the case-insensitive sorted
        // set merges a name listed in both.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            foreach (var name in root?.GetSubKeyNames() ?? [])
            {
                using var entry = root!.OpenSubKey(name);
                // Entries without a DisplayName, or with SystemComponent set to 1, are skipped;
                // Trim removes the trailing space when there is no version.
                if (entry?.GetValue("DisplayName") is string display && entry.GetValue("SystemComponent") is not 1)
                    programs.Add($"{display} {entry.GetValue("DisplayVersion")}".Trim());
            }
        }
        // Count is the number of distinct names, not of registry entries.
        into.Inventory["packages"] = new JsonObject { ["manager"] = "windows", ["count"] = programs.Count, ["installed"] = new JsonArray([.. programs.Select(p => (JsonNode)p)]) };
        into.Capabilities.Add(new Capability("packages", CapabilityState.Ok, "registry"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the key for each call; a missing key or value gives null.
    /// </summary>
    static string? Value(string key, string name)
    {
        using var opened = Registry.LocalMachine.OpenSubKey(key);
        return opened?.GetValue(name)?.ToString();
    }
}
