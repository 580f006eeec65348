using System.Globalization;
using System.Text.RegularExpressions;

namespace RENDAREN.Boot;

/// <summary>
///     How values read in words: an identifier in an object list is that object's name, a device is what it
///     points at, and the numbers and enumerations keep their own text.
/// </summary>
public static class BcdFormat
{
    /// <summary>A device element — "partition=K:", "boot", "file=[K:]\system\info.wim".</summary>
    public static string Device(BcdSnapshot snapshot, BcdDevice device) => device.DeviceType switch
    {
        BcdDeviceType.Boot => "boot",
        BcdDeviceType.Partition => $"partition={Volume(snapshot, device.Path)}",
        _ when device.Vhd => $"vhd={Inner(snapshot, device)}",
        BcdDeviceType.Locate or BcdDeviceType.LocateEx when device.Parent is { DeviceType: BcdDeviceType.File } file
            => $"vhd={Inner(snapshot, file)}"
               + (device.LocateElement is { } element ? ",locate=custom:" + element.ToString("x8", CultureInfo.InvariantCulture) : ""),
        BcdDeviceType.File => $"file={Inner(snapshot, device)}",
        BcdDeviceType.Ramdisk => $"ramdisk={Inner(snapshot, device)}" + (device.AdditionalOptions is { Length: > 0 } options ? "," + BcdIds.Alias(options, null) : ""),
        BcdDeviceType.QualifiedPartition => $"partition={string.Format(Strings.Device_Qualified, device.PartitionIdentifier, device.DiskSignature)}",
        BcdDeviceType.Locate or BcdDeviceType.LocateEx
            => "locate=" + (device.Path ?? (device.LocateElement is { } custom ? "custom:" + custom.ToString("x8", CultureInfo.InvariantCulture) : "")),
        _ => "unknown",
    };

    static string Inner(BcdSnapshot snapshot, BcdDevice device)
    {
        var parent = device.Parent;
        return (parent is null ? "" : $"[{(parent.DeviceType == BcdDeviceType.Partition ? Volume(snapshot, parent.Path) : Device(snapshot, parent))}]") + device.Path;
    }

    /// <summary>The letter a volume is known by if it has one — BCD keeps the volume's GUID, not its letter.</summary>
    public static string Volume(BcdSnapshot snapshot, string? path) =>
        path is not null && snapshot.Volumes.TryGetValue(path, out var name) ? name : path ?? "";

    /// <summary>
    ///     The partition a device is on — a volume stated in full, or the partition a disk image lies on. Null
    ///     for a qualified partition, whose partition is named by GUID and may not be present at all.
    /// </summary>
    public static string? PartitionOf(BcdDevice? device) => device?.DeviceType switch
    {
        BcdDeviceType.Partition => device.Path,
        BcdDeviceType.File or BcdDeviceType.Ramdisk or BcdDeviceType.Locate or BcdDeviceType.LocateEx => PartitionOf(device.Parent),
        _ => null,
    };

    /// <summary>The file a device points at, where its whole path is stated — a file on a volume stated in full.</summary>
    public static string? FileOn(BcdDevice? device) =>
        device is { DeviceType: BcdDeviceType.Locate or BcdDeviceType.LocateEx, Parent: { DeviceType: BcdDeviceType.File } outer }
            ? FileOn(outer)
            : device is { DeviceType: BcdDeviceType.File or BcdDeviceType.Ramdisk, Path.Length: > 0, Parent.DeviceType: BcdDeviceType.Partition, Parent.Path: { } partition }
                ? $"{partition.TrimEnd('\\')}\\{device.Path!.TrimStart('\\')}" : null;

    /// <summary>
    ///     The SDI file a ramdisk's options name — its whole path, the partition it is on and its path there.
    /// </summary>
    public static (string Path, string? Partition, string File)? SdiFile(BcdEntry options)
    {
        if (options[BcdElements.RamdiskSdiDevice] is not BcdDevice { DeviceType: BcdDeviceType.Partition, Path: { } partition }
            || options[BcdElements.RamdiskSdiPath] is not BcdString { Value.Length: > 0 } path)
            return null;
        return ($"{partition.TrimEnd('\\')}\\{path.Value.TrimStart('\\')}", partition, path.Value);
    }

    /// <summary>The letter behind a path, or words for the system partition the firmware doesn't name.</summary>
    public static string VolumeInWords(BcdSnapshot snapshot, string path) =>
        snapshot.Volumes.TryGetValue(path, out var volume) ? volume
            : snapshot.SystemPartition is not null && string.Equals(path, snapshot.SystemPartition, StringComparison.OrdinalIgnoreCase)
                ? string.Format(Strings.Device_SystemPartition, path) : path;

    /// <summary>
    ///     An entry's name for a translated projection — its description with the id alongside, or the id alone;
    ///     an entry that isn't in the store is marked missing.
    /// </summary>
    public static string EntryName(BcdSnapshot snapshot, string id)
    {
        var alias = BcdIds.Alias(id, snapshot.CurrentId);
        if (snapshot.Find(id) is not { } entry)
            return $"{alias} ({Strings.Value_Missing})";
        var description = entry.Description;
        return description is { Length: > 0 } ? $"{description} {alias}" : alias;
    }

    /// <summary>An element's value for a translated projection.</summary>
    public static string Value(BcdSnapshot snapshot, BcdEntry owner, uint type, BcdValue value) => value switch
    {
        BcdString { Value: var v } => v,
        BcdBoolean { Value: var v } => v ? Strings.Yes : Strings.No,
        BcdInteger i when BcdElementCatalog.Find(owner.Type, type)?.Values?.TryGetValue(i.Value, out var label) == true => label,
        BcdInteger size when type == BcdElements.Timeout && BcdTypes.ScopeOf(owner.Type) == BcdElementScope.BootManager
            => string.Format(Strings.Value_Seconds, size.Value),
        BcdInteger size when type == BcdElements.TruncatePhysicalMemory => $"0x{size.Value:x} ({size.Value / 1024 / 1024} MB)",
        BcdInteger i => i.Value.ToString(CultureInfo.CurrentCulture),
        BcdObjectRef r => EntryName(snapshot, r.Id),
        BcdObjectList { Ids.Count: 0 } => Strings.Value_Empty,
        BcdObjectList l => string.Join(", ", l.Ids.Select(id => EntryName(snapshot, id))),
        BcdIntegerList l => string.Join(", ", l.Values.Select(n => "0x" + n.ToString("x", CultureInfo.InvariantCulture))),
        BcdDevice d => Device(snapshot, d),
        BcdUnknown u => string.Format(Strings.Value_Unknown, u.ActualType.ToString("x8", CultureInfo.InvariantCulture)),
        _ => value.ToString() ?? "",
    };

    /// <summary>An element's value as bcdedit accepts it, identifiers written out.</summary>
    public static string Bcdedit(BcdSnapshot snapshot, BcdEntry owner, uint type, BcdValue value) => value switch
    {
        BcdString { Value: var v } => Quote(v),
        BcdBoolean { Value: var v } => v ? "Yes" : "No",
        BcdInteger i when BcdElementCatalog.Find(owner.Type, type)?.Values?.TryGetValue(i.Value, out var label) == true => label,
        BcdInteger i => i.Value.ToString(CultureInfo.InvariantCulture),
        BcdObjectRef r => BcdIds.Alias(r.Id, snapshot.CurrentId),
        BcdObjectList l => string.Join(" ", l.Ids.Select(id => BcdIds.Alias(id, snapshot.CurrentId))),
        BcdIntegerList l => string.Join(" ", l.Values.Select(n => n.ToString(CultureInfo.InvariantCulture))),
        BcdDevice d => Device(snapshot, d),
        _ => "?",
    };

    /// <summary>A value as a bcdedit command line takes it — quoted because it stays one argument.</summary>
    public static string Quote(string text) =>
        "\"" + Regex.Replace(Regex.Replace(text, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"";
}
