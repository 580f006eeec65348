/*
 * Runs the vendor-specific readers over a display snapshot: NVIDIA first, then AMD, then Intel,
 * each receiving the output of the one before. EnrichVendor narrows the work to adapters whose PnP
 * id carries the vendor's PCI id, calls the reader, and merges back only that vendor's adapters
 * and targets. Remote-display targets are left as they were. DisplayNvidiaInfo is the NVIDIA
 * reader: it loads NvAPI and resolves functions by numeric id through its query export. For each
 * local target on an NVIDIA adapter, it resets the vendor fields, then fills display id, VRR flags
 * and DisplayPort link facts from the driver.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace RENDAREN.MSInfo;

internal static class DisplayVendorCapture
{
	public static DisplaySnapshot Enrich(DisplaySnapshot snapshot, CancellationToken token)
	{
		// Order matters, since each reader sees the facts and errors merged by the earlier ones.
		foreach (var (vendor, capture) in new (ushort Vendor, Func<DisplaySnapshot, CancellationToken, DisplaySnapshot> Capture)[]
		{
			(0x10DE, DisplayNvidiaInfo.Enrich),
			(0x1002, DisplayAmdInfo.Enrich),
			(0x8086, DisplayIntelInfo.Enrich)
		}) snapshot = EnrichVendor(snapshot, vendor, capture, token);
		return snapshot;
	}

	internal static DisplaySnapshot EnrichVendor(DisplaySnapshot snapshot, ushort vendor, Func<DisplaySnapshot, CancellationToken, DisplaySnapshot> capture, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		var adapters = snapshot.Adapters.Where(adapter => HasPciVendor(adapter, vendor)).ToArray();
		// With no adapter of this vendor, the reader is never called.
		if (adapters.Length == 0) return snapshot;
		var ids = adapters.Select(adapter => adapter.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var targets = snapshot.Targets.Where(target => ids.Contains(target.AdapterId)).ToArray();
		// Adapters whose targets are all remote displays skip the reader; adapters with no targets
		// at all still run it.
		if (targets.Length != 0 && targets.All(target => target.IsRdpDisplay)) return snapshot;
		// NVIDIA gets the full snapshot and filters its own targets; the other readers see only
		// this vendor's adapters and its non-remote targets.
		var vendorInput = vendor == 0x10DE ? snapshot : snapshot with
		{
			Adapters = adapters,
			// AMD and Intel can enrich physical targets on mixed NVIDIA systems; NVIDIA owns its RDP targets and
			// supplies the dedicated model for any local panels attached through the same NVIDIA adapter.
			Targets = targets.Where(t => !t.IsRdpDisplay).ToArray()
		};
		var enriched = capture(vendorInput, token);
		// Only entries for this vendor's adapters are taken back, so facts a reader writes onto
		// other adapters' targets are discarded. Duplicate ids would make ToDictionary throw.
		var adapterFacts = enriched.Adapters.Where(adapter => ids.Contains(adapter.Id))
			.ToDictionary(adapter => adapter.Id, StringComparer.OrdinalIgnoreCase);
		var targetFacts = enriched.Targets.Where(target => ids.Contains(target.AdapterId)).ToDictionary(target => target.Id, StringComparer.OrdinalIgnoreCase);
		return snapshot with
		{
			Adapters = snapshot.Adapters.Select(adapter => adapterFacts.GetValueOrDefault(adapter.Id) ?? adapter).ToArray(),
			Targets = snapshot.Targets.Select(target => target.IsRdpDisplay ? target : targetFacts.GetValueOrDefault(target.Id) ?? target).ToArray(),
			LinkStateCapturedAt = enriched.LinkStateCapturedAt ?? snapshot.LinkStateCapturedAt,
			Errors = snapshot.Errors.Concat(enriched.Errors).Distinct(StringComparer.Ordinal).ToArray()
		};
	}

	internal static bool HasPciVendor(DisplayAdapter adapter, ushort vendor)
	{
		// For example, vendor 0x8086 requires the normalized id to begin with "PCI\VEN_8086&"; a
		// null id gives false.
		var id = DisplayTelemetry.NormalizePnpId(adapter.PnpDeviceId);
		return id?.StartsWith($"PCI\\VEN_{vendor:X4}&", StringComparison.OrdinalIgnoreCase) == true;
	}
}

internal static partial class DisplayNvidiaInfo
{
	private const int MaximumDisplays = 128;

	public static DisplaySnapshot Enrich(DisplaySnapshot snapshot, CancellationToken token)
	{
		if (!OperatingSystem.IsWindows()) return snapshot;
		var library = LoadSystemLibrary("nvapi64.dll", IntPtr.Zero, 0x800);
		// A missing library or export marks every target with the reason through Unavailable,
		// which also clears earlier NVIDIA facts.
		if (library == IntPtr.Zero || !NativeLibrary.TryGetExport(library, "nvapi_QueryInterface", out var export)) return Unavailable(snapshot, "NVIDIA NvAPI (nvapi64.dll) is not available");
		var query = Marshal.GetDelegateForFunctionPointer<NvQuery>(export);
		// Each NvAPI function is looked up by its numeric id; an id with no function gives null.
		if (Function<NvStatus>(query, 0x0150E828) is not { } initialize || initialize() != 0) return Unavailable(snapshot, "NVIDIA NvAPI_Initialize failed");
		try
		{
			// These four may be null: Query records missing id functions as an error and treats
			// missing VRR or port functions as no data.
			var ids = Function<NvTargetDisplayIds>(query, 0xE7E5F89E);
			var identity = Function<NvDisplayIdentity>(query, 0xBAE8AA5E);
			var port = Function<NvDisplayPort>(query, 0xC64FF367);
			var vrr = Function<NvVrr>(query, 0xDF8FDA57);
			var nvidia = snapshot.Adapters.Where(adapter => DisplayVendorCapture.HasPciVendor(adapter, 0x10DE)).Select(adapter => adapter.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// ToArray runs inside the try, so every target is queried before the finally block's
			// call.
			return snapshot with
			{
				LinkStateCapturedAt = DateTimeOffset.Now,
				Targets = snapshot.Targets.Select(target =>
				{
					token.ThrowIfCancellationRequested();
					// Remote targets, targets on other adapters and ids that don't parse as a LUID
					// pass through untouched. The rest are reset first, so stale vendor facts
					// never survive a failed query.
					return target.IsRdpDisplay || !nvidia.Contains(target.AdapterId) || !TryLuid(target.AdapterId, out var luid) ? target : Query(Reset(target), luid, ids, identity, port, vrr);
				}).ToArray()
			};
		}
		finally { Function<NvStatus>(query, 0xD22BDD7E)?.Invoke(); }
	}

	static DisplayTarget Query(DisplayTarget target, AdapterLuid luid, NvTargetDisplayIds? ids, NvDisplayIdentity? identity, NvDisplayPort? port, NvVrr? vrr)
	{
		if (ids is null || identity is null) return target with { Errors = [.. target.Errors, "NVIDIA NvAPI has no display-ID functions"] };
		// The version field packs the struct size with version 1; see Version.
		var info = new TargetInfo { Version = Version<TargetInfo>(1), Adapter = luid, TargetId = target.TargetId };
		var status = ids(ref info);
		// Exactly one display id is required; zero or several are recorded as an error naming the
		// status and the count.
		if (status != 0 || info.DisplayIdCount != 1) return target with { Errors = [.. target.Errors, $"NVIDIA NvAPI_DISP_GetDisplayIdsFromTarget returned status {status} with {info.DisplayIdCount} display IDs"] };
		var display = new DisplayInfo { Version = Version<DisplayInfo>(1) };
		if ((status = identity(info.FirstDisplayId, ref display)) != 0) return target with { Errors = [.. target.Errors, $"NVIDIA NvAPI_DISP_GetDisplayIdInfoByDisplayId returned status {status}"] };
		var vrrInfo = new VrrInfo { Version = Version<VrrInfo>(1) };
		// VRR flags are null when the function is missing or fails.
		uint? vrrFlags = vrr is not null && vrr(info.FirstDisplayId, ref vrrInfo) == 0 ? vrrInfo.Flags : null;
		var dp = new DisplayPortInfo { Version = Version<DisplayPortInfo>(1) };
		// Counts as DisplayPort only when the call succeeds and bit 0 of its flags is set.
		var isDp = port is not null && port(IntPtr.Zero, info.FirstDisplayId, ref dp) == 0 && (dp.Flags & 1) != 0;
		// The adapter and target id come from the driver's display info, so ApplyNvidiaFacts can
		// reject a display that maps to another target.
		var next = ApplyNvidiaFacts(target, display.Adapter.ToString(), display.TargetId, info.FirstDisplayId, vrrFlags, isDp ? dp.CurrentRate : null, isDp ? dp.CurrentLanes : null, isDp);
		// Reset cleared VendorDisplayId, so a non-null value means ApplyNvidiaFacts accepted the
		// match; only then is the DPCD version stored.
		return isDp && next.VendorDisplayId is not null ? next with { VendorDpcdVersion = dp.DpcdVersion } : next;
	}

	[DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern IntPtr LoadSystemLibrary(string path, IntPtr file, uint flags);

	internal static DisplayTarget ApplyNvidiaFacts(DisplayTarget target, string adapterId, uint targetId, uint displayId, uint? vrrFlags, uint? currentLinkRate, uint? currentLaneCount, bool isDisplayPort)
	{
		// A mismatched adapter or target id, or display id 0, returns the target as it arrived.
		if (!target.AdapterId.Equals(adapterId, StringComparison.OrdinalIgnoreCase) || target.TargetId != targetId || displayId == 0) return target;
		target = target with { VendorDisplayId = displayId, VendorLinkRateCode = currentLinkRate, VendorLaneCount = currentLaneCount };
		// Bit 0 sets VrrEnabled. Any of bits 0, 1 or 4 (mask 0x13) sets VrrSupported to true;
		// otherwise it stays null.
		if (vrrFlags is { } vrr) target = target with { VrrFlags = vrr, VrrEnabled = (vrr & 1) != 0, VrrSupported = (vrr & 0x13) != 0 ? true : null, VrrSource = "NVIDIA NvAPI_Disp_GetVRRInfo, exact adapter LUID and Windows target ID; absent possible flag is not proof of unsupported VRR" };
		// Link facts need DisplayPort, a known rate code and 1, 2 or 4 lanes. For example, code 20
		// on 4 lanes gives 5400 Mbps, and 5400 × 4 × 1,000,000 = 21.6 Gbit/s raw.
		if (isDisplayPort && currentLinkRate is { } rateCode && currentLaneCount is 1 or 2 or 4 && NvidiaRateMbps(rateCode) is { } rate)
		{
			// Codes 8, 9, 12 and 16 have a rate in NvidiaRateMbps but fall to the generic name
			// here.
			var standard = rateCode switch { 6 => "DisplayPort RBR", 10 => "DisplayPort HBR", 20 => "DisplayPort HBR2", 30 => "DisplayPort HBR3", _ => "DisplayPort/eDP intermediate rate" };
			target = target with { LinkRateMbps = rate, LaneCount = currentLaneCount, LinkEncoding = "8b/10b", LinkStandard = standard, LinkBandwidthBitsPerSecond = rate * currentLaneCount.Value * 1_000_000, LinkBandwidthSource = "NVIDIA NvAPI_GetDisplayPortInfo current rate/lane count, exact adapter LUID and target ID; raw aggregate lane bitrate, not usable payload throughput" };
		}
		else if (isDisplayPort) target = target with { LinkBandwidthSource = $"NVIDIA NvAPI_GetDisplayPortInfo returned an unavailable or unsupported current link format (rate code {currentLinkRate}, lanes {currentLaneCount})" };
		return target;
	}

	/// <summary>
	/// Each listed code is the per-lane rate in Mbps divided by 270 (20 × 270 = 5400); any other
	/// code gives null and so no link facts.
	/// </summary>
	internal static double? NvidiaRateMbps(uint rate) => rate switch
	{
		6 => 1620,
		8 => 2160,
		9 => 2430,
		10 => 2700,
		12 => 3240,
		16 => 4320,
		20 => 5400,
		30 => 8100,
		_ => null
	};

	/// <summary>
	/// Applies to every target; EnrichVendor then keeps only those on NVIDIA adapters.
	/// </summary>
	private static DisplaySnapshot Unavailable(DisplaySnapshot snapshot, string reason) => snapshot with { Targets = snapshot.Targets.Select(target => Unknown(target, reason)).ToArray() };

	/// <summary>
	/// Clears every field the NVIDIA path can set and drops its earlier "NVIDIA " errors, so each
	/// run starts from the QueryDisplayConfig baseline.
	/// </summary>
	private static DisplayTarget Reset(DisplayTarget target) => target with { VendorDisplayId = null, VendorLinkRateCode = null, VendorLaneCount = null, VendorDpcdVersion = null, VrrFlags = null, VrrSupported = null, VrrEnabled = null, LinkRateMbps = null, LaneCount = null, LinkEncoding = null, LinkStandard = null, LinkBandwidthBitsPerSecond = null, VrrSource = "QueryDisplayConfig does not report per-monitor gaming VRR support or active state", LinkBandwidthSource = "QueryDisplayConfig does not report negotiated link rate, lane count or DSC", Errors = target.Errors.Where(error => !error.StartsWith("NVIDIA ", StringComparison.Ordinal)).ToArray() };
	/// <summary>
	/// Same as Reset, with the reason appended to both source strings.
	/// </summary>
	private static DisplayTarget Unknown(DisplayTarget target, string reason) => Reset(target) with { VrrSource = $"QueryDisplayConfig does not report per-monitor gaming VRR support or active state; {reason}", LinkBandwidthSource = $"QueryDisplayConfig does not report negotiated link rate, lane count or DSC; {reason}" };
	private static T? Function<T>(NvQuery query, uint id) where T : Delegate { var p = query(id); return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(p); }
	/// <summary>
	/// The low 16 bits hold the struct size and the bits above hold the version: for VrrInfo's 24
	/// bytes, 24 | 1 &lt;&lt; 16 = 0x10018.
	/// </summary>
	private static uint Version<T>(uint version) where T : struct => (uint)Marshal.SizeOf<T>() | (version << 16);
	/// <summary>
	/// Parses two colon-separated hex parts, high first, reinterpreting the high part as signed;
	/// any other shape fails, and the caller skips the target.
	/// </summary>
	private static bool TryLuid(string value, out AdapterLuid luid)
	{
		luid = default;
		var parts = value.Split(':');
		if (parts.Length != 2 || !uint.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var high) || !uint.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var low)) return false;
		luid = new AdapterLuid { Low = low, High = unchecked((int)high) };
		return true;
	}
	private struct AdapterLuid : IEquatable<AdapterLuid>
	{
		/// <summary>
		/// ToString writes the same form TryLuid parses, so a driver-reported LUID compares
		/// directly with a target's AdapterId.
		/// </summary>
		public uint Low; public int High; public bool Equals(AdapterLuid other) => Low == other.Low && High == other.High; public override string ToString() => $"{unchecked((uint)High):X8}:{Low:X8}";
	}
	[StructLayout(LayoutKind.Sequential, Size = 32)] private struct DisplayInfo { public uint Version; public AdapterLuid Adapter; public uint TargetId; }
	private struct DisplayPortInfo { public uint Version, DpcdVersion, MaximumRate, MaximumLanes, CurrentRate, CurrentLanes, ColorFormat, DynamicRange, Colorimetry, BitsPerChannel, Flags; }
	[StructLayout(LayoutKind.Sequential, Size = 24)] private struct VrrInfo { public uint Version, Flags; }
	/// <summary>
	/// Only the fields read here are mapped at explicit offsets inside the 548-byte block; the rest
	/// starts zeroed.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 548)] private struct TargetInfo { [FieldOffset(0)] public uint Version; [FieldOffset(4)] public AdapterLuid Adapter; [FieldOffset(12)] public uint TargetId; [FieldOffset(16)] public uint FirstDisplayId; [FieldOffset(528)] public uint DisplayIdCount; }
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvStatus();
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr NvQuery(uint id);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvTargetDisplayIds(ref TargetInfo target);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvDisplayPort(IntPtr displayHandle, uint displayId, ref DisplayPortInfo info);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvVrr(uint displayId, ref VrrInfo info);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NvDisplayIdentity(uint displayId, ref DisplayInfo identity);
}
