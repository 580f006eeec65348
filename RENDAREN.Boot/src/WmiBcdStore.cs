/*
 * Reads and writes boot configuration stores through the WMI BcdStore and BcdObject classes. Each
 * operation opens the store again through Open and makes provider calls through Call, which throws
 * BcdStoreException when a call does not return true. Read copies every object and element into a
 * BcdSnapshot, turning each element class into a BcdValue. It then adds the drive-letter map and
 * checks whether each referenced path exists. The kernel32 volume functions give the
 * device-to-letter and device-to-root mappings that PathForms and OpenFirst use to find a spelling
 * of a store path that the provider accepts.
 */
namespace RENDAREN.Boot;

using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

/// <summary>
/// A store read and written through the BCD provider of Windows (root\WMI BcdStore and BcdObject); an empty
/// file is the system store. Off Windows the provider does not exist: the store is not available there.
/// </summary>
public sealed class WmiBcdStore(string file = "") : IBcdStore
{
    const string Scope = @"\\.\root\WMI";

    public string StoreFile { get; } = file;

    /// <summary>
    /// An empty file name means the system store; a caller may still set Origin explicitly through
    /// init.
    /// </summary>
    public StoreOrigin Origin { get; init; } = file.Length == 0 ? StoreOrigin.System : StoreOrigin.File;

    /// <summary>The letter of the volume a discovered store lies on.</summary>
    public string? Volume { get; init; }

    /// <summary>Whether this process may use the provider: Windows, with administrator rights.</summary>
    public static bool IsElevated => OperatingSystem.IsWindows() && Admin();

    /// <summary>
    /// Checks the current process token for the built-in Administrators role, and disposes the
    /// identity afterwards.
    /// </summary>
    static bool Admin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Whether the provider can write <paramref name="value"/> back: no unknown values, and devices only of the kinds it sets.</summary>
    public static bool CanWrite(BcdValue value) => value switch
    {
        BcdUnknown => false,
        BcdDevice d => d.DeviceType is BcdDeviceType.Boot or BcdDeviceType.Partition or BcdDeviceType.File or BcdDeviceType.Ramdisk
                           || d.DeviceType == BcdDeviceType.QualifiedPartition && d.PartitionStyle == 1
                       ? d.Parent is null || CanWrite(d.Parent) : false,
        _ => true,
    };

    /// <summary>The drive letters and the devices behind them.</summary>
    public static IReadOnlyList<(string DevicePath, string DriveLetter)> DosVolumes()
    {
        // Walks the letters A to Z. QueryDosDevice returns the number of characters it wrote, so a
        // positive result means the letter is mapped, and the buffer then holds its device path,
        // e.g. "C:" with "\Device\HarddiskVolume3". Off Windows the loop condition fails at once
        // and the list comes back empty.
        var volumes = new List<(string, string)>();
        var buffer = new StringBuilder(1024);
        for (var letter = 'A'; letter <= 'Z' && OperatingSystem.IsWindows(); letter++)
            if (QueryDosDevice(letter + ":", buffer, buffer.Capacity) > 0)
                volumes.Add((buffer.ToString(), letter + ":"));
        return volumes;
    }

    /// <summary>Every volume, with a root its files can be reached under.</summary>
    public static IEnumerable<(string Device, string Root)> VolumeRoots()
    {
        if (!OperatingSystem.IsWindows()) yield break;
        var name = new StringBuilder(260);
        var device = new StringBuilder(1024);
        var find = FindFirstVolume(name, name.Capacity);
        // A handle of -1 means the volume enumeration could not start, so nothing is yielded.
        if (find == new IntPtr(-1)) yield break;
        try
        {
            do
            {
                // \\?\Volume{guid}\ → Volume{guid} for QueryDosDevice.
                var volume = name.ToString();
                // Volumes without a device name are skipped. The root for
                // "\Device\HarddiskVolume3" becomes "\\?\GLOBALROOT\Device\HarddiskVolume3\".
                if (QueryDosDevice(volume.Substring(4).TrimEnd('\\'), device, device.Capacity) > 0)
                    yield return (device.ToString(), @"\\?\GLOBALROOT" + device + @"\");
            }
            while (FindNextVolume(find, name, name.Capacity));
        }
        finally
        {
            // Runs even when the caller stops iterating early, because disposing the iterator
            // executes this finally block.
            FindVolumeClose(find);
        }
    }

    /// <summary>The spellings a store file on a volume can be opened under: its letter, its root, its device.</summary>
    public static IEnumerable<string> PathForms(string device, string? letter, string prefix, string display)
    {
        // The forms are kept in order of preference (letter, prefix, raw device), and Distinct
        // keeps the first of any case-insensitive duplicates. For example, device
        // "\Device\HarddiskVolume1", letter "C:", prefix "C:\" and display "\EFI\store" give
        // "C:\EFI\store" twice, so only one is kept, followed by
        // "\\?\GLOBALROOT\Device\HarddiskVolume1\EFI\store".
        var forms = new List<string>();
        if (letter is not null) forms.Add(letter + display);
        forms.Add(prefix.TrimEnd('\\') + display);
        forms.Add(@"\\?\GLOBALROOT" + device + display);
        return forms.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The first form the provider opens, or null.</summary>
    public static WmiBcdStore? OpenFirst(IEnumerable<string> forms)
    {
        // Each form is opened only as a test and the handle is disposed at once. The returned
        // store keeps just the path and opens it again for every operation. Failures are swallowed
        // so the next form is tried, and null means none opened.
        foreach (var form in forms)
        {
            try
            {
                using var store = Open(form);
                return new WmiBcdStore(form);
            }
            catch (Exception ex) when (ex is BcdStoreException or ManagementException or NotSupportedException or COMException)
            {
            }
        }
        return null;
    }

    static ManagementObject Open(string file)
    {
        // Stops before any System.Management call off Windows.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var type = new ManagementClass(Scope, "BcdStore", null);
        // OpenStore is called on the class itself, and an empty file name opens the system store.
        var result = Call(type, "OpenStore", ("File", file));
        return (ManagementObject)result["Store"];
    }

    static ManagementBaseObject Call(ManagementObject target, string method, params (string Name, object? Value)[] arguments)
    {
        using var parameters = target.GetMethodParameters(method);
        foreach (var (name, value) in arguments) parameters[name] = value;
        var result = target.InvokeMethod(method, parameters, null);
        // Anything other than a boolean true, including false or a missing value, throws with the
        // method name. The result is returned undisposed because callers read its output values
        // such as Store, Object or Objects.
        if (result["ReturnValue"] is not true) throw new BcdStoreException(method);
        return result;
    }

    /// <summary>
    /// Opens one object by identifier; if the provider refuses, Call throws.
    /// </summary>
    ManagementObject Object(ManagementObject store, string id)
        => (ManagementObject)Call(store, "OpenObject", ("Id", id))["Object"];

    public BcdSnapshot Read()
    {
        using var store = Open(StoreFile);
        var snapshot = new BcdSnapshot { StoreFile = StoreFile, Origin = Origin, StoreVolume = Volume };
        // Each object is disposed once its identifier, type and elements have been copied.
        // Elements are stored by type through the indexer, so a repeated type keeps the last
        // value.
        foreach (ManagementObject o in (ManagementBaseObject[])Call(store, "EnumerateObjects", ("Type", 0u))["Objects"])
        {
            using (o)
            {
                var entry = new BcdEntry { Id = (string)o["Id"], Type = Convert.ToUInt32(o["Type"]) };
                foreach (ManagementBaseObject element in (ManagementBaseObject[])Call(o, "EnumerateElements")["Elements"])
                    entry.Elements[Convert.ToUInt32(element["Type"])] = Value(element);
                snapshot.Entries.Add(entry);
            }
        }
        // Only the system store is asked for the current entry. A refused lookup leaves CurrentId
        // unset instead of failing the read.
        if (StoreFile.Length == 0)
        {
            try
            {
                using var current = Object(store, BcdIds.Current);
                snapshot.CurrentId = (string)current["Id"];
            }
            catch (BcdStoreException)
            {
            }
        }
        var manager = snapshot.BootManager;
        // A UEFI store is one with a firmware boot manager, or one whose boot manager application
        // path ends in ".efi" in any case, e.g. "\EFI\Microsoft\Boot\bootmgfw.efi". A missing
        // manager or path yields null, and "== true" turns that into false.
        snapshot.Uefi = snapshot.FirmwareBootManager is not null
            || (manager?[BcdElements.ApplicationPath] as BcdString)?.Value.EndsWith(".efi", StringComparison.OrdinalIgnoreCase) == true;
        snapshot.SystemPartition = BcdFormat.PartitionOf(manager?[BcdElements.ApplicationDevice] as BcdDevice);
        // Maps each device path to its letter, so a device mapped from two letters keeps the later
        // one.
        foreach (var (device, letter) in DosVolumes())
            snapshot.Volumes[device] = letter;
        // Probes every partition and image file named by a device element, and each entry's file
        // path and SDI file, so the snapshot records which of them exist.
        foreach (var entry in snapshot.Entries)
        {
            foreach (var device in entry.Elements.Values.OfType<BcdDevice>())
            {
                if (BcdFormat.PartitionOf(device) is { } partition) Probe(snapshot, partition);
                if (BcdFormat.FileOn(device) is { } image) Probe(snapshot, image);
            }
            if (BcdFindings.FilePath(entry) is { } path) Probe(snapshot, path);
            if (BcdFormat.SdiFile(entry) is { } sdi) Probe(snapshot, sdi.Path);
        }
        return snapshot;
    }

    /// <summary>Whether a path on a device exists, reached under the device's root.</summary>
    static void Probe(BcdSnapshot snapshot, string path)
    {
        // Each path is tested at most once per snapshot. When a test throws, nothing is recorded,
        // so a later reference to the same path tries again.
        if (snapshot.PathExists.ContainsKey(path)) return;
        try
        {
            // The paths are device-relative, e.g. "\Device\HarddiskVolume2\Windows" becomes
            // "\\?\GLOBALROOT\Device\HarddiskVolume2\Windows".
            var full = @"\\?\GLOBALROOT" + path;
            snapshot.PathExists[path] = File.Exists(full) || Directory.Exists(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Integer lists arrive as strings and are parsed as ulong. Any other element class becomes
    /// BcdUnknown carrying ActualType when present, or 0 otherwise. CanWrite rejects BcdUnknown, so
    /// SetElement will not write such a value back.
    /// </summary>
    static BcdValue Value(ManagementBaseObject element) => element.ClassPath.ClassName switch
    {
        "BcdStringElement" => new BcdString((string)element["String"]),
        "BcdBooleanElement" => new BcdBoolean((bool)element["Boolean"]),
        "BcdIntegerElement" => new BcdInteger(Convert.ToUInt64(element["Integer"])),
        "BcdObjectElement" => new BcdObjectRef((string)element["Id"]),
        "BcdObjectListElement" => new BcdObjectList((string[])element["Ids"]),
        "BcdIntegerListElement" => new BcdIntegerList(((string[])element["Integers"]).Select(ulong.Parse).ToList()),
        "BcdDeviceElement" => Device((ManagementBaseObject)element["Device"]),
        _ => new BcdUnknown(Field(element, "ActualType") is { } actual ? Convert.ToUInt32(actual) : 0),
    };

    /// <summary>
    /// Device classes carry different property sets, so a missing property yields null instead of
    /// going through the indexer, which throws for an unknown name.
    /// </summary>
    static object? Field(ManagementBaseObject data, string name) => data.Properties.Cast<PropertyData>().Any(p => p.Name == name) ? data[name] : null;

    /// <summary>
    /// Follows Parent recursively, so a nested device becomes a chain of BcdDevice objects. An
    /// empty AdditionalOptions is stored as null.
    /// </summary>
    static BcdDevice Device(ManagementBaseObject data)
    {
        string? Text(string name) => Field(data, name) as string;
        var options = Text("AdditionalOptions");
        return new BcdDevice(Convert.ToInt32(data["DeviceType"]))
        {
            Path = Text("Path"),
            AdditionalOptions = options is { Length: > 0 } ? options : null,
            Parent = Field(data, "Parent") is ManagementBaseObject parent ? Device(parent) : null,
            DiskSignature = Text("DiskSignature"),
            PartitionIdentifier = Text("PartitionIdentifier"),
            PartitionStyle = Field(data, "PartitionStyle") is { } style ? Convert.ToInt32(style) : null,
            LocateType = Field(data, "Type") is { } locate ? Convert.ToInt32(locate) : null,
            LocateElement = Field(data, "Element") is { } custom ? Convert.ToUInt32(custom) : null,
        };
    }

    /// <summary>
    /// Opens the store and the object, runs the action on the object, and then disposes both. A
    /// missing identifier throws before the action runs.
    /// </summary>
    void With(string id, Action<ManagementObject> action)
    {
        using var store = Open(StoreFile);
        using var o = Object(store, id);
        action(o);
    }

    /// <summary>
    /// Only success matters here, so the created object is disposed straight away.
    /// </summary>
    public void CreateObject(string id, uint type)
    {
        using var store = Open(StoreFile);
        ((ManagementObject)Call(store, "CreateObject", ("Id", id), ("Type", type))["Object"]).Dispose();
    }

    public string CopyObject(string sourceId)
    {
        using var store = Open(StoreFile);
        // Copies within the same store by naming this store as the source. The new identifier is
        // returned, and a copy without one throws.
        using var copy = (ManagementObject)Call(store, "CopyObject", ("SourceStoreFile", StoreFile), ("SourceId", sourceId), ("Flags", 0u))["Object"];
        return copy["Id"] as string ?? throw new BcdStoreException("CopyObject");
    }

    public void DeleteObject(string id)
    {
        using var store = Open(StoreFile);
        Call(store, "DeleteObject", ("Id", id));
    }

    public void SetElement(string id, uint type, BcdValue value)
    {
        // Rejects unknown values and unsupported device kinds before the store is opened, so
        // nothing is written.
        if (!CanWrite(value)) throw new NotSupportedException(string.Format(Strings.Store_CannotWrite, value.GetType().Name));
        With(id, o =>
        {
            switch (value)
            {
                case BcdString s: Call(o, "SetStringElement", ("Type", type), ("String", s.Value)); break;
                case BcdBoolean b: Call(o, "SetBooleanElement", ("Type", type), ("Boolean", b.Value)); break;
                // Integers are passed as decimal strings, e.g. 5 becomes "5".
                case BcdInteger i: Call(o, "SetIntegerElement", ("Type", type), ("Integer", i.Value.ToString())); break;
                case BcdObjectRef r: Call(o, "SetObjectElement", ("Type", type), ("Id", r.Id)); break;
                case BcdObjectList l: Call(o, "SetObjectListElement", ("Type", type), ("Ids", l.Ids.ToArray())); break;
                case BcdIntegerList l: Call(o, "SetIntegerListElement", ("Type", type), ("Integers", l.Values.Select(v => v.ToString()).ToArray())); break;
                // The order of these cases matters: qualified partitions first, then VHDs with a
                // parent, then any other device with a parent, and last the plain devices. A
                // qualified partition without a style is sent as style 1.
                case BcdDevice { DeviceType: BcdDeviceType.QualifiedPartition } q:
                    Call(o, "SetQualifiedPartitionDeviceElement", ("Type", type), ("PartitionStyle", (uint)(q.PartitionStyle ?? 1)),
                        ("DiskSignature", q.DiskSignature), ("PartitionIdentifier", q.PartitionIdentifier));
                    break;
                // A VHD without a parent is not caught here and falls through to the plain
                // partition call.
                case BcdDevice { Vhd: true, Parent: { } parent } v:
                    Call(o, "SetVhdDeviceElement", ("Type", type), ("Path", v.Path ?? ""), ("ParentDeviceType", (uint)parent.DeviceType),
                        ("ParentAdditionalOptions", parent.AdditionalOptions ?? ""), ("ParentPath", parent.Path ?? ""), ("CustomLocate", v.LocateElement ?? 0u));
                    break;
                // Only one parent level is passed; a grandparent is not sent.
                case BcdDevice { Parent: { } parent } d:
                    Call(o, "SetFileDeviceElement", ("Type", type), ("DeviceType", (uint)d.DeviceType), ("AdditionalOptions", d.AdditionalOptions ?? ""), ("Path", d.Path ?? ""),
                        ("ParentDeviceType", (uint)parent.DeviceType), ("ParentAdditionalOptions", parent.AdditionalOptions ?? ""), ("ParentPath", parent.Path ?? ""));
                    break;
                // Boot, partition and other parentless devices end here, with a null path or
                // options sent as an empty string.
                case BcdDevice d:
                    Call(o, "SetPartitionDeviceElement", ("Type", type), ("DeviceType", (uint)d.DeviceType), ("AdditionalOptions", d.AdditionalOptions ?? ""), ("Path", d.Path ?? ""));
                    break;
            }
        });
    }

    public void DeleteElement(string id, uint type) => With(id, o => Call(o, "DeleteElement", ("Type", type)));

    /// <summary>
    /// Writes this store, which may be the system store when StoreFile is empty, to the given file.
    /// </summary>
    public void Export(string file)
    {
        using var store = Open(StoreFile);
        Call(store, "ExportStore", ("File", file));
    }

    public void Import(string file)
    {
        using var store = Open(StoreFile);
        Call(store, "ImportStore", ("File", file));
    }

    /// <summary>
    /// Returns the number of characters stored in targetPath, or 0 when the name is not mapped or
    /// the call fails.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int QueryDosDevice(string deviceName, StringBuilder targetPath, int max);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindFirstVolume(StringBuilder name, int length);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern bool FindNextVolume(IntPtr find, StringBuilder name, int length);

    [DllImport("kernel32.dll")]
    static extern bool FindVolumeClose(IntPtr find);
}
