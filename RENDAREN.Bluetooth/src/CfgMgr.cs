/*
 * Reads Plug and Play device-tree data through cfgmgr32: finding a devnode by instance id, listing
 * the instance ids under an enumerator, walking a devnode's subtree, and collecting a node's
 * registry and typed properties into a BluetoothFunction or a text dump. Most readers follow the
 * same two-call pattern: a first call with no buffer reports the needed size, and a second call
 * fills a buffer of exactly that size. Property returns the raw type and bytes, and the typed
 * helpers and Format decode them as little-endian values. A failure or an empty result yields null
 * or an empty collection rather than an exception.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Bluetooth;

/// <summary>
/// Reads device node (devnode) data of a local Bluetooth adapter or function:
/// name, class, service, manufacturer, driver version, provider and date, install date, problem code and battery level.
/// </summary>
internal static class CfgMgr
{
    /// <summary>
    /// Legacy registry property codes for CM_Get_DevNode_Registry_PropertyW, read as UTF-16 strings
    /// by RegistryString.
    /// </summary>
    private const uint CM_DRP_DEVICEDESC = 0x1;
    private const uint CM_DRP_SERVICE = 0x5;
    private const uint CM_DRP_CLASS = 0x8;
    private const uint CM_DRP_MFG = 0xC;
    private const uint CM_DRP_FRIENDLYNAME = 0xD;

    /// <summary>
    /// Locate flags: NORMAL finds only present devnodes, while PHANTOM also finds nodes that are
    /// registered but not present.
    /// </summary>
    private const uint CM_LOCATE_DEVNODE_NORMAL = 0x0;
    private const uint CM_LOCATE_DEVNODE_PHANTOM = 0x1;
    private const uint CM_GETIDLIST_FILTER_ENUMERATOR = 0x1;
    private const uint DN_HAS_PROBLEM = 0x00000400;

    // subset of DEVPROPTYPE
    private const uint DEVPROP_TYPE_BYTE = 0x3;
    private const uint DEVPROP_TYPE_UINT16 = 0x5;
    private const uint DEVPROP_TYPE_INT32 = 0x6;
    private const uint DEVPROP_TYPE_UINT32 = 0x7;
    private const uint DEVPROP_TYPE_UINT64 = 0x9;
    private const uint DEVPROP_TYPE_GUID = 0xd;
    private const uint DEVPROP_TYPE_FILETIME = 0x10;
    private const uint DEVPROP_TYPE_BOOLEAN = 0x11;
    private const uint DEVPROP_TYPE_STRING = 0x12;
    private const uint DEVPROP_TYPE_STRING_LIST = 0x2012;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Child(out uint child, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Sibling(out uint sibling, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List_SizeW(out uint length, string filter, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_ListW(string filter, char[] buffer, uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_IDW(uint devInst, char[] buffer, int length, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_Registry_PropertyW")]
    private static extern int CM_Get_DevNode_Registry_PropertyW(
        uint devInst, uint property, out uint type, byte[]? buffer, ref uint length, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode, EntryPoint = "CM_Get_DevNode_PropertyW")]
    private static extern int CM_Get_DevNode_PropertyW(
        uint devInst, ref DevPropKey key, out uint type, byte[]? buffer, ref uint size, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Property_Keys(
        uint devInst, [Out] DevPropKey[]? keys, ref uint count, uint flags);

    /// <summary>
    /// Mirrors the native DEVPROPKEY layout of a 16-byte GUID followed by a 32-bit id, so it can be
    /// passed by ref and filled as an array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevPropKey
    {
        public Guid FormatId;
        public uint Id;
    }

    /// <summary>
    /// Returns null on any nonzero CONFIGRET, so the caller cannot tell a missing node from another
    /// error.
    /// </summary>
    public static uint? Locate(string instanceId)
    {
        return CM_Locate_DevNodeW(out var devInst, instanceId, CM_LOCATE_DEVNODE_NORMAL) == 0 ? devInst : null;
    }

    /// <summary>devnode of the declared but not present instance (e.g. audio profile when the accessory is off)</summary>
    public static uint? LocatePhantom(string instanceId)
    {
        return CM_Locate_DevNodeW(out var devInst, instanceId, CM_LOCATE_DEVNODE_PHANTOM) == 0 ? devInst : null;
    }

    /// <summary>all PnP instances from an enumerator</summary>
    public static IReadOnlyList<string> InstanceIds(string enumerator)
    {
        // Length is counted in chars and includes the final terminator of the multi-string, so a
        // value of 1 or less means no ids to read.
        if (CM_Get_Device_ID_List_SizeW(out var length, enumerator, CM_GETIDLIST_FILTER_ENUMERATOR) != 0 || length <= 1)
        {
            return Array.Empty<string>();
        }
        var buffer = new char[length];
        if (CM_Get_Device_ID_ListW(enumerator, buffer, length, CM_GETIDLIST_FILTER_ENUMERATOR) != 0)
        {
            return Array.Empty<string>();
        }
        // The buffer holds ids separated by NULs and ends with an extra NUL, so "A\0B\0\0" splits
        // to ["A", "B"] once empty entries are dropped.
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public static string? InstanceId(uint devInst)
    {
        // Gives room for 512 chars; an id that does not fit makes the call fail and the method
        // return null.
        var buffer = new char[512];
        return CM_Get_Device_IDW(devInst, buffer, buffer.Length, 0) != 0
            ? null
            : new string(buffer).TrimEnd('\0');
    }

    /// <summary>all descendants of a devnode, depth first</summary>
    public static IEnumerable<uint> Descendants(uint devInst)
    {
        // A node with no child ends the sequence at once, so a leaf yields nothing.
        if (CM_Get_Child(out var child, devInst, 0) != 0)
        {
            yield break;
        }
        // Pre-order traversal: each child is yielded before its own subtree, and then the next
        // sibling follows. The iterator is lazy, so native calls run only while it is enumerated,
        // and the recursion goes as deep as the tree.
        do
        {
            yield return child;
            foreach (var deeper in Descendants(child))
            {
                yield return deeper;
            }
        } while (CM_Get_Sibling(out child, child, 0) == 0);
    }

    /// <summary>reads adapter (or audio) function data from devnode</summary>
    public static BluetoothFunction Function(uint devInst, string instanceId)
    {
        var function = new BluetoothFunction
        {
            InstanceId = instanceId,
            Name = RegistryString(devInst, CM_DRP_FRIENDLYNAME) ?? RegistryString(devInst, CM_DRP_DEVICEDESC),
            DeviceClass = RegistryString(devInst, CM_DRP_CLASS),
            Service = RegistryString(devInst, CM_DRP_SERVICE),
            Manufacturer = RegistryString(devInst, CM_DRP_MFG),
            DriverVersion = PropertyString(devInst, DriverProperties, 3),
            DriverProvider = PropertyString(devInst, DriverProperties, 9),
            DriverDate = PropertyFileTime(devInst, DriverProperties, 2),
            FirstInstalled = PropertyFileTime(devInst, InstallProperties, 101),
        };
        // ProblemCode is assigned only when the status call succeeds and DN_HAS_PROBLEM is set;
        // otherwise the method leaves it as it is.
        if (CM_Get_DevNode_Status(out var status, out var problem, devInst, 0) == 0
            && (status & DN_HAS_PROBLEM) != 0)
        {
            function.ProblemCode = (int)problem;
        }
        // Accepts only a BYTE-typed value that is exactly one byte long and no more than 100, so
        // 0x64 gives 100 while 0xFF is ignored.
        if (Property(devInst, BatteryProperty, 2) is (DEVPROP_TYPE_BYTE, [var level]) && level <= 100)
        {
            function.Battery = level; // 104ea319-6ee2-4701-bd47-8ddbf425bbe5,2
        }
        return function;
    }

    /// <summary>all properties of the devnode as text — key "{FormatId} Id"</summary>
    public static Dictionary<string, string> RawProperties(uint devInst)
    {
        // Produces entries such as "{guid} 2" mapped to "0x12: Some name", where the hex number is
        // the DEVPROPTYPE and the text is at most 256 chars plus an ellipsis.
        var properties = new Dictionary<string, string>();
        uint count = 0;
        // This size query's return code is ignored; only the reported count matters, and zero ends
        // the method with an empty result.
        CM_Get_DevNode_Property_Keys(devInst, null, ref count, 0);
        if (count == 0)
        {
            return properties;
        }
        var keys = new DevPropKey[count];
        if (CM_Get_DevNode_Property_Keys(devInst, keys, ref count, 0) != 0)
        {
            return properties;
        }
        // Take(count) keeps only the number of keys that the second call reports as filled, in
        // case it is fewer than the array length.
        foreach (var key in keys.Take((int)count))
        {
            if (Property(devInst, key.FormatId, key.Id) is { } value)
            {
                var text = Format(value.Type, value.Value);
                properties[$"{{{key.FormatId}}} {key.Id}"] = $"0x{value.Type:X}: {(text.Length > 256 ? text[..256] + "…" : text)}";
            }
        }
        return properties;
    }

    /// <summary>
    /// Decodes little-endian values by DEVPROPTYPE. Any unlisted type, or a buffer shorter than the
    /// type needs, falls back to a hex dump of the raw bytes.
    /// </summary>
    private static string Format(uint type, byte[] value)
    {
        return type switch
        {
            DEVPROP_TYPE_STRING => Encoding.Unicode.GetString(value).TrimEnd('\0'),
            DEVPROP_TYPE_STRING_LIST => string.Join("; ", Encoding.Unicode.GetString(value).Split('\0', StringSplitOptions.RemoveEmptyEntries)),
            DEVPROP_TYPE_BOOLEAN when value.Length >= 1 => value[0] != 0 ? "true" : "false",
            DEVPROP_TYPE_BYTE when value.Length >= 1 => value[0].ToString(),
            DEVPROP_TYPE_UINT16 when value.Length >= 2 => BinaryPrimitives.ReadUInt16LittleEndian(value).ToString(),
            DEVPROP_TYPE_INT32 when value.Length >= 4 => BinaryPrimitives.ReadInt32LittleEndian(value).ToString(),
            DEVPROP_TYPE_UINT32 when value.Length >= 4 => BinaryPrimitives.ReadUInt32LittleEndian(value).ToString(),
            DEVPROP_TYPE_UINT64 when value.Length >= 8 => BinaryPrimitives.ReadUInt64LittleEndian(value).ToString(),
            DEVPROP_TYPE_FILETIME when value.Length >= 8 => DateTime.FromFileTimeUtc(BinaryPrimitives.ReadInt64LittleEndian(value)).ToString("u"),
            DEVPROP_TYPE_GUID when value.Length >= 16 => new Guid(value).ToString(),
            _ => Convert.ToHexString(value),
        };
    }

    private static string? RegistryString(uint devInst, uint property)
    {
        uint length = 0;
        // The first call only measures. length is a byte count, so a 10-char name plus its
        // terminator reports 22.
        CM_Get_DevNode_Registry_PropertyW(devInst, property, out _, null, ref length, 0);
        if (length == 0)
        {
            return null;
        }
        var buffer = new byte[length];
        if (CM_Get_DevNode_Registry_PropertyW(devInst, property, out _, buffer, ref length, 0) != 0)
        {
            return null;
        }
        // Decodes only the reported length and drops trailing NULs, so a value made only of
        // terminators becomes null.
        var text = Encoding.Unicode.GetString(buffer, 0, (int)length).TrimEnd('\0');
        return text.Length > 0 ? text : null;
    }

    /// <summary>number property of a devnode (UINT16/UINT32 or byte)</summary>
    public static int? Number(uint devInst, Guid formatId, uint id) =>
        Property(devInst, formatId, id) is var (type, value)
            ? type switch
            {
                DEVPROP_TYPE_BYTE when value.Length >= 1 => value[0],
                DEVPROP_TYPE_UINT16 when value.Length >= 2 => BinaryPrimitives.ReadUInt16LittleEndian(value),
                DEVPROP_TYPE_UINT32 when value.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(value) <= int.MaxValue => (int)BinaryPrimitives.ReadUInt32LittleEndian(value),
                _ => null,
            }
            : null;

    /// <summary>
    /// Only DEVPROP_TYPE_STRING values count; a string that is empty after the trailing NULs are
    /// removed gives null.
    /// </summary>
    private static string? PropertyString(uint devInst, Guid formatId, uint id) =>
        Property(devInst, formatId, id) is ({ } type, var value) && type == DEVPROP_TYPE_STRING
        && Encoding.Unicode.GetString(value).TrimEnd('\0') is { Length: > 0 } text
            ? text
            : null;

    /// <summary>
    /// Needs at least 8 bytes, read as a FILETIME count of 100-ns ticks since 1601 UTC.
    /// </summary>
    private static DateTime? PropertyFileTime(uint devInst, Guid formatId, uint id) =>
        Property(devInst, formatId, id) is ({ } type, var value) && type == DEVPROP_TYPE_FILETIME && value.Length >= 8
            ? DateTime.FromFileTimeUtc(BinaryPrimitives.ReadInt64LittleEndian(value))
            : null;

    /// <summary>
    /// Shared raw reader: size query first, then a buffer of that size. A zero size or a failing
    /// second call gives null, and the type comes from the second call.
    /// </summary>
    private static (uint Type, byte[] Value)? Property(uint devInst, Guid formatId, uint id)
    {
        var key = new DevPropKey { FormatId = formatId, Id = id };
        uint length = 0;
        CM_Get_DevNode_PropertyW(devInst, ref key, out _, null, ref length, 0);
        if (length == 0)
        {
            return null;
        }
        var buffer = new byte[length];
        return CM_Get_DevNode_PropertyW(devInst, ref key, out var type, buffer, ref length, 0) != 0
            ? null
            : (type, buffer);
    }

    /// <summary>
    /// Property-set format ids; Function pairs each one with a numeric id to form a full property
    /// key.
    /// </summary>
    private static readonly Guid DriverProperties = new("a8b865dd-2e3d-4094-ad97-e593a70c75d6");
    private static readonly Guid InstallProperties = new("83da6326-97a6-4088-9453-a1923f573b29");
    private static readonly Guid BatteryProperty = new("104ea319-6ee2-4701-bd47-8ddbf425bbe5");
}
