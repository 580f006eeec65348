/*
 * Describes the category catalogue and collects one category at a time: DirectX diagnostics and
 * hardware sensors have their own readers, and the rest run a WMI query of one class. Each result
 * carries its rows plus any errors, so callers show failures as data rather than exceptions.
 * CaptureSnapshotAsync reuses CollectAsync for four inventory categories and an optional software
 * reader to build a history snapshot. Labels and names come from the resource strings, falling
 * back to the key itself.
 */
using System.Management;

namespace RENDAREN.MSInfo;

/// <summary>The MSInfo32-style categories, read from WMI per category. Where WMI can't be read (any system but
/// Windows) a category comes back empty with its error, the way the view shows any failed category.</summary>
public static class SystemInformationCollector
{
    // Id, WMI class (null: no WMI source), group key.
    static readonly (string Id, string? Wmi, string Group)[] Specs =
    [
        ("summary", "Win32_ComputerSystem", ""),
        ("os", "Win32_OperatingSystem", "Details"), ("bios", "Win32_BIOS", "Details"), ("cpu", "Win32_Processor", "Details"),
        ("memory", "Win32_PhysicalMemory", "Details"), ("sensors", null, "Details"), ("directx", null, "Details"),
        ("conflicts", "Win32_DeviceMemoryAddress", "HardwareResources"), ("dma", "Win32_DMAChannel", "HardwareResources"),
        ("forced", "Win32_PnPEntity", "HardwareResources"), ("io", "Win32_PortResource", "HardwareResources"),
        ("irq", "Win32_IRQResource", "HardwareResources"), ("resourcesmemory", "Win32_DeviceMemoryAddress", "HardwareResources"),
        ("audiocodecs", "Win32_CodecFile", "Multimedia"), ("videocodecs", "Win32_CodecFile", "Multimedia"),
        ("cdrom", "Win32_CDROMDrive", "Components"), ("audio", "Win32_SoundDevice", "Components"),
        ("display", "Win32_VideoController", "Components"), ("infrared", "Win32_InfraredDevice", "Components"),
        ("keyboard", "Win32_Keyboard", "Input"), ("pointing", "Win32_PointingDevice", "Input"),
        ("modem", "Win32_POTSModem", "Components"), ("network", "Win32_NetworkAdapter", "Network"),
        ("protocols", "Win32_NetworkProtocol", "Network"), ("winsock", "Win32_NetworkProtocol", "Network"),
        ("serial", "Win32_SerialPort", "Ports"), ("parallel", "Win32_ParallelPort", "Ports"),
        ("disks", "Win32_DiskDrive", "Storage"), ("volumes", "Win32_LogicalDisk", "Storage"), ("scsi", "Win32_SCSIController", "Storage"),
        ("ide", "Win32_IDEController", "Storage"), ("printing", "Win32_Printer", "Components"),
        ("problemdevices", "Win32_PnPEntity", "Components"), ("devices", "Win32_PnPEntity", "Components"), ("usb", "Win32_USBController", "Components"),
        ("drivers", "Win32_SystemDriver", "Software"), ("environment", "Win32_Environment", "Software"), ("jobs", "Win32_PrintJob", "Software"),
        ("connections", "Win32_NetworkConnection", "Software"), ("services", "Win32_Service", "Software"), ("groups", "Win32_Group", "Software"),
        ("modules", "CIM_ProcessExecutable", "Software"), ("tasks", "Win32_Process", "Software"), ("startup", "Win32_StartupCommand", "Software"),
        ("ole", "Win32_ClassicCOMClassSetting", "Software"), ("wer", "Win32_NTLogEvent", "Software"),
    ];

    // The inventory domains a history snapshot compares, and the category each is read from.
    static readonly string[] HistoryDomains = ["services", "drivers", "startup", "devices"];

    // WMI property names whose row label differs from the name (the dialogs read these labels).
    static readonly Dictionary<string, string> Labels = new()
    {
        ["NumberOfCores"] = "Cores", ["NumberOfLogicalProcessors"] = "LogicalProcessors", ["MaxClockSpeed"] = "MaximumClockMHz",
        ["CurrentClockSpeed"] = "CurrentClockMHz", ["L2CacheSize"] = "L2CacheKiB", ["L3CacheSize"] = "L3CacheKiB",
        ["SocketDesignation"] = "Socket", ["Family"] = "CpuFamily", ["Caption"] = "Name", ["BuildNumber"] = "Build",
        ["OSArchitecture"] = "Architecture", ["LastBootUpTime"] = "LastBoot", ["InstallDate"] = "InstalledOn", ["CSName"] = "ComputerName",
        ["TotalVisibleMemorySize"] = "TotalPhysicalMemory", ["FreePhysicalMemory"] = "AvailablePhysicalMemory",
        ["TotalVirtualMemorySize"] = "TotalVirtualMemory", ["FreeVirtualMemory"] = "AvailableVirtualMemory", ["SizeStoredInPagingFiles"] = "PageFileSpace",
    };

    /// <summary>
    /// Names come from resource key "Category_" plus the id with its first letter upper-cased, e.g.
    /// "cpu" gives "Category_Cpu"; "directx" is special-cased to "Category_DirectX". An empty group
    /// stays empty, otherwise "Group_" plus the group key. Service is "Native" without a WMI class,
    /// else "WMI".
    /// </summary>
    public static IReadOnlyList<InformationCategory> Categories { get; } = Specs
        .Select(s => new InformationCategory(s.Id, Text("Category_" + (s.Id == "directx" ? "DirectX" : char.ToUpperInvariant(s.Id[0]) + s.Id.Substring(1))),
            s.Group.Length == 0 ? "" : Text("Group_" + s.Group)) { Service = s.Wmi is null ? "Native" : "WMI" })
        .ToArray();

    /// <summary>
    /// An unknown id yields a default tuple whose Id is null, so it throws. DirectX runs only on
    /// Windows; elsewhere it falls through to NotAvailable because it has no WMI class. Sensors run
    /// on any system. Other WMI categories off Windows return NotAvailable. WMI, COM and access
    /// failures become an error result, while other exceptions fault the returned task.
    /// </summary>
    public static Task<InformationResult> CollectAsync(string id, CancellationToken token = default)
    {
        var spec = Specs.FirstOrDefault(s => s.Id == id);
        if (spec.Id is null) throw new ArgumentException(string.Format(Strings.Cli_UnknownCategory, id), nameof(id));
        if (id == "directx" && OperatingSystem.IsWindows())
            return Task.Run(() =>
            {
                List<InformationRow> rows = []; List<string> errors = [];
                DirectXDiagnostics.Collect(rows, errors, token);
                return new InformationResult(id, DateTimeOffset.Now, rows, errors);
            }, token);
        if (id == "sensors")
            return Task.Run(() =>
            {
                // The hardware provider's sensors, one row a reading; with no hardware its own report says why.
                using var monitor = new Hardware.LibreHardwareMonitorProvider();
                // An empty reading list is reported through the provider's own report text as the
                // only error.
                var rows = Sensors(monitor.Capture().Devices).ToArray();
                return new InformationResult(id, DateTimeOffset.Now, rows, rows.Length == 0 ? [monitor.GetProviderReport().Trim()] : []);
            }, token);
        if (spec.Wmi is null || !OperatingSystem.IsWindows())
            return Task.FromResult(new InformationResult(id, DateTimeOffset.Now, [], [Strings.NotAvailable]));
        return Task.Run(() =>
        {
            try { return new InformationResult(id, DateTimeOffset.Now, QueryWmi(spec.Wmi, token), []); }
            catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            { return new InformationResult(id, DateTimeOffset.Now, [], [string.Format(Strings.NativeQueryFailed, exception.Message)]); }
        }, token);
    }

    /// <summary>
    /// Flattens the device tree recursively, children after each device's own readings. Each
    /// reading becomes one row with the value rounded to two decimals at most (45.678 gives
    /// "45.68"), or NotAvailable when it has no value.
    /// </summary>
    static IEnumerable<InformationRow> Sensors(IEnumerable<Hardware.HardwareDevice> devices) => devices.SelectMany(d => d.Sensors
        .Select(s => new InformationRow(d.Name, $"{s.Name} ({s.Type})", s.Value?.ToString("0.##") ?? Strings.NotAvailable)).Concat(Sensors(d.Children)));

    /// <summary>
    /// Queries every property of every instance in root\cimv2. An instance is named by whichever of
    /// Caption or Name comes first, otherwise by the class and a 1-based counter, e.g.
    /// "Win32_Keyboard 2". Null properties are dropped, arrays are joined with ", ", and names are
    /// mapped through Labels before the resource lookup. Cancellation is checked once per instance.
    /// </summary>
    static InformationRow[] QueryWmi(string wmiClass, CancellationToken token)
    {
        var rows = new List<InformationRow>();
        using var searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT * FROM " + wmiClass);
        using var collection = searcher.Get();
        var index = 0;
        foreach (ManagementBaseObject item in collection)
        {
            token.ThrowIfCancellationRequested();
            index++;
            var name = item.Properties.Cast<PropertyData>().FirstOrDefault(p => p.Name is "Caption" or "Name")?.Value?.ToString() ?? wmiClass + " " + index;
            foreach (PropertyData property in item.Properties)
                if (property.Value is { } value)
                    rows.Add(new InformationRow(name, Text(Labels.TryGetValue(property.Name, out var label) ? label : property.Name), value is Array array ? string.Join(", ", array.Cast<object>()) : value.ToString() ?? ""));
        }
        return rows.ToArray();
    }

    /// <summary>
    /// A domain whose collection reports any error is listed as unavailable and adds no objects.
    /// Rows are grouped into one object per name, keeping the first value when a property repeats.
    /// A missing or failing software reader marks "software" unavailable, but its cancellation
    /// still propagates.
    /// </summary>
    public static async Task<SystemSnapshot> CaptureSnapshotAsync(
        Func<CancellationToken, Task<IReadOnlyList<HistoryObject>>>? software, CancellationToken token)
    {
        var objects = new List<HistoryObject>();
        var unavailable = new List<string>();
        foreach (var domain in HistoryDomains)
        {
            var result = await CollectAsync(domain, token).ConfigureAwait(false);
            if (result.Errors.Count > 0) { unavailable.Add(domain); continue; }
            objects.AddRange(result.Rows.GroupBy(r => r.Object).Select(g => new HistoryObject(domain, g.Key, g.Key,
                g.GroupBy(r => r.Property).ToDictionary(p => p.Key, p => p.First().Value),
                new HistoryNavigation("info", domain))));
        }
        if (software is null) unavailable.Add("software");
        else
        {
            try { objects.AddRange(await software(token).ConfigureAwait(false)); }
            catch (Exception exception) when (exception is not OperationCanceledException) { unavailable.Add("software"); }
        }
        return new SystemSnapshot(Guid.NewGuid(), Environment.MachineName, DateTimeOffset.UtcNow, objects, unavailable);
    }

    /// <summary>
    /// Unknown domains return themselves, except "software", which uses the software group label.
    /// </summary>
    public static string HistoryDomainLabel(string domain) =>
        Categories.FirstOrDefault(c => c.Id == domain)?.Name ?? (domain == "software" ? Text("Group_Software") : domain);

    public static string HistoryFieldLabel(string field) => Text(field);

    static string Text(string key) => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;
}
