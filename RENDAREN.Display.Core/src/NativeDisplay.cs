/*
 * Reads and changes the Windows display layout through the CCD API. Read turns the active paths
 * and modes into one DisplayMonitor per source, adding names, refresh rate, color info and the
 * modes the device lists, and reports whether changes are possible in this session. Preview
 * applies a change without saving it, and Commit saves whatever is live at that moment. Restore
 * reapplies and saves a snapshot taken by CaptureRestorePoint, so a guard can return to the
 * earlier layout after a preview. The nested structs mirror the native layouts the imported calls
 * fill.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace RENDAREN.Display;

/// <summary>
/// The Windows display configuration (CCD: QueryDisplayConfig/SetDisplayConfig). Elsewhere the state
/// is empty and read-only ("Unavailable") and nothing can be changed.
/// </summary>
public sealed class NativeDisplay : IDisplayBackend
{
    /// <summary>
    /// ActivePaths limits queries to active paths; Invalid marks a path's mode index as unused.
    /// </summary>
    const uint ActivePaths = 2, Invalid = 0xFFFFFFFF;
    /// <summary>
    /// SetDisplayConfig flags, combined per call; only Commit and Restore add SaveToDatabase.
    /// </summary>
    const uint Apply = 0x80, UseSupplied = 0x20, SaveToDatabase = 0x200, AllowChanges = 0x400, TopologyClone = 0x2, TopologyExtend = 0x4;

    public DisplayState Read()
    {
        if (!OperatingSystem.IsWindows()) return new([], false, "Unavailable");
        var (paths, modes) = Query();
        var monitors = new List<DisplayMonitor>();
        // Paths that share an adapter and a source are one desktop area. A cloned source has
        // several paths, so the group count is its number of targets.
        foreach (var group in paths.GroupBy(p => (p.Source.AdapterId.Low, p.Source.AdapterId.High, p.Source.Id)))
        {
            var path = group.First();
            var source = modes[path.Source.ModeInfoIdx];
            var device = SourceName(path);
            var target = TargetName(path);
            // Prefers the target mode's signal rate and falls back to the path's refresh rate; a
            // zero denominator gives 0. Example: 59940/1000 gives 59.94.
            double hertz = path.Target.ModeInfoIdx != Invalid && modes[path.Target.ModeInfoIdx].VSyncDenominator != 0
                ? (double)modes[path.Target.ModeInfoIdx].VSyncNumerator / modes[path.Target.ModeInfoIdx].VSyncDenominator
                : path.Target.RefreshRate.Denominator == 0 ? 0 : (double)path.Target.RefreshRate.Numerator / path.Target.RefreshRate.Denominator;
            var color = new AdvancedColorInfo { Header = Header(9, Marshal.SizeOf<AdvancedColorInfo>(), path.Target.AdapterId, path.Target.Id) };
            // Advanced color info is optional: if the query fails, both color values are null.
            bool hasColor = DisplayConfigGetDeviceInfo(ref color) == 0;
            // The number comes from the trailing digits of the GDI name, e.g. \\.\DISPLAY2 gives
            // 2. Without digits it is the monitor's position in the list plus one.
            int number = int.TryParse(new string(device.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()), out var n) ? n : monitors.Count + 1;
            monitors.Add(new DisplayMonitor(
                $"{path.Source.AdapterId.High:X8}{path.Source.AdapterId.Low:X8}-{path.Source.Id}", device,
                string.IsNullOrEmpty(target.FriendlyName) ? device : target.FriendlyName, number,
                source.PositionX, source.PositionY, (int)source.Width, (int)source.Height, hertz, Bits(source.PixelFormat),
                (int)Math.Max(0, path.Target.Rotation - 1), source.PositionX == 0 && source.PositionY == 0, 0, Modes(device),
                group.Count(), hasColor ? (int)color.BitsPerColorChannel : null, hasColor ? (color.Value & 2) != 0 : null, target.DevicePath ?? ""));
        }
        // A nonzero result from the system-metric query gives "Remote". Otherwise, a process
        // session different from the active console session gives "Session". Changes are allowed
        // only when no reason was found.
        var reason = GetSystemMetrics(0x1000) != 0 ? "Remote"
            : ProcessIdToSessionId((uint)Environment.ProcessId, out var session) && session != WTSGetActiveConsoleSessionId() ? "Session" : null;
        return new(monitors, reason is null, reason);
    }

    /// <summary>
    /// The snapshot is the raw path and mode arrays boxed as an object. Restore casts it back, so
    /// only a value from this class fits.
    /// </summary>
    public object CaptureRestorePoint() => Windows(Query);

    public void Preview(DisplayChange change)
    {
        var (paths, modes) = Windows(Query);
        // A topology request applies clone or extend with no arrays and ignores the monitor edits;
        // any value but "clone" means extend.
        if (change.Topology is not null)
        {
            Check(SetDisplayConfig(0, null, 0, null, Apply | (change.Topology == "clone" ? TopologyClone : TopologyExtend)));
            return;
        }
        for (int i = 0; i < paths.Length; i++)
        {
            var id = $"{paths[i].Source.AdapterId.High:X8}{paths[i].Source.AdapterId.Low:X8}-{paths[i].Source.Id}";
            if (change.Monitors.FirstOrDefault(e => e.Id == id) is not { } edit) continue;
            // ref edits the mode entry inside the array, so the changes reach SetDisplayConfig.
            ref var source = ref modes[paths[i].Source.ModeInfoIdx];
            source.Width = (uint)edit.Width; source.Height = (uint)edit.Height;
            source.PositionX = edit.X; source.PositionY = edit.Y;
            // Inverse of Bits; any other depth becomes the 32-bit format.
            source.PixelFormat = edit.BitsPerPixel switch { 8 => 1u, 16 => 2u, 24 => 3u, _ => 4u };
            paths[i].Target.Rotation = (uint)edit.Rotation + 1;
            // An exact rate is sent in thousandths, e.g. 59.94 as 59940/1000; otherwise whole
            // hertz over 1.
            paths[i].Target.RefreshRate = edit.ExactHertz is { } exact ? new Rational { Numerator = (uint)Math.Round(exact * 1000), Denominator = 1000 } : new Rational { Numerator = (uint)edit.Hertz, Denominator = 1 };
            // Unlinks the old target mode, leaving the path's new refresh rate to describe the
            // signal.
            paths[i].Target.ModeInfoIdx = Invalid;
        }
        // Applied without SaveToDatabase, so the preview is not persisted until Commit or Restore.
        Check(SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, Apply | UseSupplied | AllowChanges));
    }

    public void Commit()
    {
        var (paths, modes) = Windows(Query);
        // Re-queries the live configuration, which is the preview, and applies it again with
        // SaveToDatabase.
        Check(SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, Apply | UseSupplied | AllowChanges | SaveToDatabase));
    }

    public void Restore(object restorePoint)
    {
        var (paths, modes) = Windows(() => ((PathInfo[], ModeInfo[]))restorePoint);
        // Writes the snapshot back and persists it, replacing the preview.
        Check(SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, Apply | UseSupplied | AllowChanges | SaveToDatabase));
    }

    static T Windows<T>(Func<T> action) => OperatingSystem.IsWindows() ? action() : throw new PlatformNotSupportedException("Display configuration needs Windows.");

    static (PathInfo[] Paths, ModeInfo[] Modes) Query()
    {
        // Sizes and query are two calls; if the layout changes between them, the loop starts over.
        while (true)
        {
            Check(GetDisplayConfigBufferSizes(ActivePaths, out var pathCount, out var modeCount));
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            int result = QueryDisplayConfig(ActivePaths, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero);
            if (result == 122) continue; // the configuration changed between the two calls
            Check(result);
            // The arrays are trimmed to the counts the query reported.
            return (paths.Take((int)pathCount).ToArray(), modes.Take((int)modeCount).ToArray());
        }
    }

    static void Check(int result)
    {
        // Any nonzero status becomes a Win32Exception carrying that code.
        if (result != 0) throw new Win32Exception(result);
    }

    static int Bits(uint format) => format switch { 1 => 8, 2 => 16, 3 => 24, 4 => 32, _ => 0 };

    /// <summary>
    /// The size comes from Marshal.SizeOf of the requested struct, so the header matches the layout
    /// being filled.
    /// </summary>
    static DeviceInfoHeader Header(uint type, int size, Luid adapter, uint id) => new() { Type = type, Size = (uint)size, AdapterId = adapter, Id = id };

    static string SourceName(PathInfo path)
    {
        var name = new SourceDeviceName { Header = Header(1, Marshal.SizeOf<SourceDeviceName>(), path.Source.AdapterId, path.Source.Id) };
        // A failing source-name query throws and ends Read, whereas the target name below is
        // best-effort.
        Check(DisplayConfigGetDeviceInfo(ref name));
        return name.GdiDeviceName;
    }

    static TargetDeviceName TargetName(PathInfo path)
    {
        var name = new TargetDeviceName { Header = Header(2, Marshal.SizeOf<TargetDeviceName>(), path.Target.AdapterId, path.Target.Id) };
        // On failure it returns default. Its null FriendlyName makes Read fall back to the device
        // name, and its null DevicePath becomes "".
        return DisplayConfigGetDeviceInfo(ref name) == 0 ? name : default;
    }

    static DisplayMode[] Modes(string device)
    {
        var modes = new List<DisplayMode>();
        // Size is set before enumeration, and the same struct is reused for each index.
        var mode = new DevMode { Size = (ushort)Marshal.SizeOf<DevMode>() };
        // Enumerates mode indexes from 0 until the call returns false.
        for (int i = 0; EnumDisplaySettingsEx(device, i, ref mode, 0); i++)
            modes.Add(new((int)mode.PelsWidth, (int)mode.PelsHeight, (int)mode.DisplayFrequency, (int)mode.BitsPerPel));
        // Repeats are dropped according to DisplayMode's equality.
        return modes.Distinct().ToArray();
    }

    /// <summary>
    /// Luid holds a 64-bit adapter id as its low and high halves, like the native LUID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct Luid { public uint Low; public int High; }
    [StructLayout(LayoutKind.Sequential)] struct Rational { public uint Numerator, Denominator; }
    [StructLayout(LayoutKind.Sequential)] struct PathSource { public Luid AdapterId; public uint Id, ModeInfoIdx, StatusFlags; }
    [StructLayout(LayoutKind.Sequential)]
    struct PathTarget { public Luid AdapterId; public uint Id, ModeInfoIdx, OutputTechnology, Rotation, Scaling; public Rational RefreshRate; public uint ScanLineOrdering; public int TargetAvailable; public uint StatusFlags; }
    [StructLayout(LayoutKind.Sequential)] struct PathInfo { public PathSource Source; public PathTarget Target; public uint Flags; }
    // DISPLAYCONFIG_MODE_INFO: the union holds a source mode (size, pixel format, position) or a target's video signal.
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    struct ModeInfo
    {
        [FieldOffset(0)] public uint InfoType; [FieldOffset(4)] public uint Id; [FieldOffset(8)] public Luid AdapterId;
        [FieldOffset(16)] public uint Width; [FieldOffset(20)] public uint Height; [FieldOffset(24)] public uint PixelFormat;
        [FieldOffset(28)] public int PositionX; [FieldOffset(32)] public int PositionY;
        [FieldOffset(32)] public uint VSyncNumerator; [FieldOffset(36)] public uint VSyncDenominator;
    }
    [StructLayout(LayoutKind.Sequential)] struct DeviceInfoHeader { public uint Type, Size; public Luid AdapterId; public uint Id; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SourceDeviceName { public DeviceInfoHeader Header; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string GdiDeviceName; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct TargetDeviceName
    {
        public DeviceInfoHeader Header; public uint Flags, OutputTechnology; public ushort ManufactureId, ProductCodeId; public uint ConnectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DevicePath;
    }
    [StructLayout(LayoutKind.Sequential)] struct AdvancedColorInfo { public DeviceInfoHeader Header; public uint Value, ColorEncoding, BitsPerColorChannel; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra; public uint Fields;
        public int PositionX, PositionY; public uint Orientation, FixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels; public uint BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public uint IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    /// <summary>
    /// The imported calls return 0 on success, which Check enforces wherever a failure must stop
    /// the operation.
    /// </summary>
    [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint paths, [Out] PathInfo[] pathArray, ref uint modes, [Out] ModeInfo[] modeArray, IntPtr topology);
    [DllImport("user32.dll")] static extern int SetDisplayConfig(uint paths, [In] PathInfo[]? pathArray, uint modes, [In] ModeInfo[]? modeArray, uint flags);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref SourceDeviceName info);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref TargetDeviceName info);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref AdvancedColorInfo info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool EnumDisplaySettingsEx(string device, int mode, ref DevMode devMode, uint flags);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("kernel32.dll")] static extern bool ProcessIdToSessionId(uint process, out uint session);
    [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
}
