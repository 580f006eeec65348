/*
 * Adds Intel-driver facts to display targets through the IGCL library, loaded at run time. Enrich
 * initializes the library, walks each device and its display outputs, and matches each output to a
 * snapshot target by adapter LUID string and target id, collecting raw struct bytes; the API
 * handle is closed in a finally. IntelFacts reads those bytes into a facts record, and
 * ApplyIntelFacts copies the facts onto the target's VRR, connector and link fields. Every native
 * struct lives in a zero-filled unmanaged Buffer with its size written at offset 0. A failed
 * per-device or per-output call skips that device, output or fact instead of throwing.
 */
using System.Runtime.InteropServices;

namespace RENDAREN.MSInfo;

/// <summary>Intel IGCL (ControlLib.dll) display facts for targets on Intel adapters, matched by adapter LUID and
/// Windows display encoder ID. IGCL structs are read from zeroed buffers larger than the SDK's, by their x64 offsets.</summary>
internal static class DisplayIntelInfo
{
    const int DisplayPropertiesSize = 200, EncoderPropertiesSize = 104, ArcSyncSize = 24, AuxSize = 176, DeviceSize = 320;

    public static DisplaySnapshot Enrich(DisplaySnapshot snapshot, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) return snapshot;
        // If the library or any of the six required exports is missing, the snapshot comes back
        // unchanged.
        var library = LoadSystemLibrary("ControlLib.dll", IntPtr.Zero, 0x800);
        if (library == IntPtr.Zero ||
            Function<CtlInit>(library, "ctlInit") is not { } init || Function<CtlHandle>(library, "ctlClose") is not { } close ||
            Function<CtlEnumerate>(library, "ctlEnumerateDevices") is not { } devices ||
            Function<CtlQuery>(library, "ctlGetDeviceProperties") is not { } deviceProperties ||
            Function<CtlEnumerate>(library, "ctlEnumerateDisplayOutputs") is not { } outputs ||
            Function<CtlQuery>(library, "ctlGetDisplayProperties") is not { } displayProperties)
            return snapshot;
        // These three exports are optional; when one is missing, Query or Dpcd returns null and
        // the matching facts stay empty.
        var encoderProperties = Function<CtlQuery>(library, "ctlGetAdaperDisplayEncoderProperties");
        var arcSync = Function<CtlQuery>(library, "ctlGetIntelArcSyncInfoForMonitor");
        var aux = Function<CtlQuery>(library, "ctlAUXAccess");
        // Init arguments hold their own size, 36, at offset 0.
        using var args = new Buffer(36);
        args.Write(0, 36);
        args.Write(8, 0x0001_0001); // AppVersion CTL_MAKE_VERSION(1, 1)
        // init returns the API handle used to enumerate devices; the finally below closes it.
        if (init(args.Pointer, out var api) != 0) return snapshot;
        // Keyed by target Id, so a later output that matches the same target overwrites the
        // earlier entry.
        var facts = new Dictionary<string, DisplayIntelFacts>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var device in Handles(devices, api))
            {
                token.ThrowIfCancellationRequested();
                using var luid = new Buffer(8);
                using var properties = new Buffer(1024);
                // The device-properties call writes the adapter LUID into the separate 8-byte
                // buffer whose address is at offset 8, with that buffer's size, 8, at offset 16.
                properties.Write(0, DeviceSize);
                Marshal.WriteIntPtr(properties.Pointer, 8, luid.Pointer);
                properties.Write(16, 8);
                if (deviceProperties(device, properties.Pointer) != 0) continue;
                // Formats the high part, then the low part, each as eight hex digits. For example,
                // high 0 and low 0x1A2B give "00000000:00001A2B", the form of the snapshot's
                // AdapterId and the form DisplayNvidiaInfo.TryLuid parses.
                var adapterId = $"{luid.Read(4):X8}:{luid.Read(0):X8}";
                foreach (var output in Handles(outputs, device))
                {
                    var display = Query(displayProperties, output, DisplayPropertiesSize);
                    if (display is null) continue;
                    // Remote-display targets are never enriched; the Windows target id is read
                    // from offset 8 of the display properties.
                    var target = snapshot.Targets.FirstOrDefault(t => !t.IsRdpDisplay && t.TargetId == BitConverter.ToUInt32(display, 8) &&
                        string.Equals(t.AdapterId, adapterId, StringComparison.OrdinalIgnoreCase));
                    if (target is null) continue;
                    // Reads 22 bytes of DPCD, addresses 0x100 through 0x115; the revision byte at
                    // address 0 is read only when this read succeeds.
                    var dpcd = Dpcd(aux, output, 0x100, 22);
                    facts[target.Id] = IntelFacts(adapterId, target.TargetId, display, Query(encoderProperties, output, EncoderPropertiesSize),
                        Query(arcSync, output, ArcSyncSize), dpcd, dpcd is null ? null : Dpcd(aux, output, 0, 1)?[0]);
                }
            }
        }
        finally { close(api); }
        // LinkStateCapturedAt moves to now only when at least one target got facts; targets
        // without facts pass through unchanged.
        return snapshot with
        {
            LinkStateCapturedAt = facts.Count == 0 ? snapshot.LinkStateCapturedAt : DateTimeOffset.Now,
            Targets = snapshot.Targets.Select(t => facts.TryGetValue(t.Id, out var f) ? ApplyIntelFacts(t, f) : t).ToArray()
        };
    }

    /// <summary>ctl_display_properties_t, ctl_adapter_display_encoder_properties_t, ctl_intel_arc_sync_monitor_params_t and
    /// the DPCD bytes as facts.</summary>
    internal static DisplayIntelFacts IntelFacts(string adapterId, uint targetId, byte[] display, byte[]? encoder, byte[]? arcSync, byte[]? dpcd, byte? revision)
    {
        uint At(byte[] bytes, int offset) => BitConverter.ToUInt32(bytes, offset);
        // The display id stored here is the same offset-8 value used to match the target.
        var facts = new DisplayIntelFacts(adapterId, targetId, At(display, 8))
        {
            OutputType = At(display, 24),
            AttachedMuxType = At(display, 28),
            ProtocolConverterOutput = At(display, 32),
            DisplayConfigFlags = At(display, 48),
            FeatureEnabledFlags = At(display, 52),
            FeatureSupportedFlags = At(display, 56),
            AdvancedFeatureEnabledFlags = At(display, 60),
            AdvancedFeatureSupportedFlags = At(display, 64),
            EncoderConfigFlags = encoder is null ? null : At(encoder, 36),
            DpcdLinkConfiguration = dpcd,
            DpcdRevision = revision
        };
        // LinkQueryStatus is set only when the DPCD read succeeded; otherwise it keeps the
        // record's default.
        if (dpcd is not null) facts = facts with { LinkQueryStatus = "Intel IGCL ctlAUXAccess native AUX read of DPCD 0x100-0x115" };
        if (arcSync is null) return facts;
        // NaN, infinities, zero and negative rates become null.
        static double? Hz(float value) => value > 0 && float.IsFinite(value) ? value : null;
        double? min = Hz(BitConverter.ToSingle(arcSync, 8)), max = Hz(BitConverter.ToSingle(arcSync, 12));
        // Byte 5 nonzero marks Arc Sync support. A maximum below the minimum is dropped: min 48
        // with max 40 gives max null, while a null min keeps any positive finite max.
        return facts with { ArcSyncSupported = arcSync[5] != 0, MinimumRefreshHz = min, MaximumRefreshHz = max < min ? null : max };
    }

    internal static DisplayTarget ApplyIntelFacts(DisplayTarget target, DisplayIntelFacts facts)
    {
        var typeC = facts.IsTypeC == true;
        var next = target with
        {
            Intel = facts,
            VrrSupported = (facts.FeatureSupportedFlags & (1u << 3)) != 0,
            VrrEnabled = null,
            VrrSource = "Intel IGCL ctlGetDisplayProperties supported ADAPTIVESYNC_VRR feature, exact adapter LUID and display encoder ID; active VRR frames are not reported",
            VrrConfiguredEnabled = facts.ConfiguredEnabled,
            VrrConfiguredSource = "Intel IGCL ctlGetDisplayProperties enabled ADAPTIVESYNC_VRR feature; configured, not instantaneous VRR activity",
            PhysicalConnectorKind = typeC ? DisplayConnectorKind.UsbC : null,
            PhysicalConnectorSource = typeC ? "Intel IGCL attached display mux type Type-C, exact adapter LUID and display encoder ID" : ""
        };
        // Without both a rate and an active lane count, all link fields are cleared and the source
        // carries LinkQueryStatus.
        if (facts.RateMbps is not { } mbps || facts.ActiveLaneCount is not { } lanes)
            return next with { LinkRateMbps = null, LaneCount = null, LinkEncoding = null, LinkStandard = null, LinkBandwidthBitsPerSecond = null, LinkBandwidthSource = "Intel IGCL: " + facts.LinkQueryStatus };
        return next with
        {
            LinkRateMbps = mbps,
            LaneCount = lanes,
            LinkEncoding = facts.Encoding,
            LinkStandard = facts.Encoding == "128b/132b" ? "DisplayPort UHBR" : "DisplayPort/eDP",
            LinkBandwidthBitsPerSecond = mbps * lanes * 1_000_000,
            LinkBandwidthSource = "Intel IGCL ctlAUXAccess DPCD link rate, lane count and channel coding, exact adapter LUID and display encoder ID; aggregate raw lane bitrate, not payload throughput"
        };
    }

    static byte[]? Query(CtlQuery? query, IntPtr handle, int size)
    {
        // A missing optional export gives null, the same as a failed call.
        if (query is null) return null;
        // The 512-byte buffer is larger than every size passed here, so the call has room for its
        // whole struct; only the declared size is returned.
        using var buffer = new Buffer(512);
        buffer.Write(0, size);
        return query(handle, buffer.Pointer) == 0 ? buffer.Bytes(size) : null;
    }

    /// <summary>
    /// Offset 0 holds the struct size, 16 the DPCD address and 36 the byte count. The data lands at
    /// offset 40, so the result is bytes 40 through 40 + length - 1.
    /// </summary>
    static byte[]? Dpcd(CtlQuery? aux, IntPtr output, int address, int length)
    {
        if (aux is null) return null;
        using var buffer = new Buffer(512);
        buffer.Write(0, AuxSize);
        buffer.Write(8, 1); // CTL_OPERATION_TYPE_READ
        buffer.Write(12, 1); // CTL_AUX_FLAG_NATIVE_AUX
        buffer.Write(16, address);
        buffer.Write(36, length);
        return aux(output, buffer.Pointer) == 0 ? buffer.Bytes(40 + length).Skip(40).ToArray() : null;
    }

    static IntPtr[] Handles(CtlEnumerate enumerate, IntPtr parent)
    {
        uint count = 0;
        // The first call, with null handles, asks for the count; a count of zero or above 64 gives
        // no handles.
        if (enumerate(parent, ref count, null) != 0 || count is 0 or > 64) return [];
        var handles = new IntPtr[count];
        // The count may change between the two calls, so at most the array's length is taken; any
        // failure gives an empty array.
        return enumerate(parent, ref count, handles) == 0 ? handles.Take((int)Math.Min(count, (uint)handles.Length)).ToArray() : [];
    }

    /// <summary>
    /// A missing export gives null instead of throwing.
    /// </summary>
    static T? Function<T>(IntPtr library, string name) where T : Delegate =>
        NativeLibrary.TryGetExport(library, name, out var function) ? Marshal.GetDelegateForFunctionPointer<T>(function) : null;

    sealed class Buffer : IDisposable
    {
        public IntPtr Pointer { get; }
        readonly int size;
        /// <summary>
        /// Zero-fills the allocation so every struct field not written explicitly reads as zero.
        /// </summary>
        public Buffer(int size) { this.size = size; Pointer = Marshal.AllocHGlobal(size); Marshal.Copy(new byte[size], 0, Pointer, size); }
        public void Write(int offset, int value) => Marshal.WriteInt32(Pointer, offset, value);
        public uint Read(int offset) => unchecked((uint)Marshal.ReadInt32(Pointer, offset));
        /// <summary>
        /// A count above the allocation size is clamped, so reads never run past the buffer.
        /// </summary>
        public byte[] Bytes(int count) { var bytes = new byte[Math.Min(count, size)]; Marshal.Copy(Pointer, bytes, 0, bytes.Length); return bytes; }
        public void Dispose() => Marshal.FreeHGlobal(Pointer);
    }

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr LoadSystemLibrary(string path, IntPtr file, uint flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CtlInit(IntPtr args, out IntPtr api);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CtlHandle(IntPtr handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CtlEnumerate(IntPtr parent, ref uint count, [Out] IntPtr[]? handles);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CtlQuery(IntPtr handle, IntPtr data);
}
