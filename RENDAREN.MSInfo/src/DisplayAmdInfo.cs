/*
 * Enriches a display snapshot with per-target FreeSync, connector and DisplayPort link facts read
 * from AMD's ADL2 library on Windows. Enrich loads the library, resolves its exports and creates
 * an ADL2 context whose memory requests go to the tracked Allocations callback. It reads the
 * adapter table once, then sends each target whose adapter is known through Query. Query pins the
 * target to one ADL adapter and one mapped display, reads capabilities, state and link settings,
 * and hands the collected facts to ApplyAmdFacts, which rebuilds the target's VRR, connector and
 * link fields. Failures in the native stages become per-target reasons through Unknown rather than
 * exceptions.
 */
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace RENDAREN.MSInfo;

internal static partial class DisplayAmdInfo
{
   /// <summary>
   /// Upper bounds on counts reported by native code. A larger count is treated as invalid, which
   /// also keeps buffer sizes computed from it small.
   /// </summary>
   private const int MaximumAdapters = 250;
   private const int MaximumDisplays = 150;

   public static DisplaySnapshot Enrich( DisplaySnapshot snapshot, CancellationToken token )
   {
      // Holds every snapshot adapter keyed by id, ignoring case; duplicate ids make ToDictionary
      // throw. Targets whose adapter is not in it pass through unchanged.
      var amd = snapshot.Adapters.ToDictionary( a => a.Id, StringComparer.OrdinalIgnoreCase );
      if ( !OperatingSystem.IsWindows() )
      {
         return Unavailable( snapshot, amd, Strings.NotAvailable );
      }
      IntPtr library = LoadSystemLibrary( "atiadlxx.dll", IntPtr.Zero, 0x800 );
      // A zero handle, or any of the five required exports missing, marks every known target
      // unavailable with the same reason.
      if ( library == IntPtr.Zero
         || Function<AdlCreate>( library, "ADL2_Main_Control_Create" ) is not { } create
         || Function<AdlDestroy>( library, "ADL2_Main_Control_Destroy" ) is not { } destroy
         || Function<AdlCountAdapters>( library, "ADL2_Adapter_NumberOfAdapters_Get" ) is not { } count
         || Function<AdlGetAdapters>( library, "ADL2_Adapter_AdapterInfo_Get" ) is not { } getAdapters
         || Function<AdlGetDisplays>( library, "ADL2_Display_DisplayInfo_Get" ) is not { } getDisplays )
      {
         return Unavailable( snapshot, amd, "atiadlxx.dll or its ADL2 exports are not available" );
      }
      // Declared before the try, so it is disposed at method exit, after the finally has destroyed
      // the context; buffers the library still holds are freed only once it can no longer use
      // them.
      using var allocations = new Allocations();
      // A nonzero result means creation failed and the context must not be used; the using
      // declaration still frees any buffers handed out during the attempt.
      if ( create( allocations.Callback, 1, out IntPtr context ) != 0 )
      {
         return Unavailable( snapshot, amd, "ADL2_Main_Control_Create failed" );
      }
      try
      {
         // The three remaining exports are optional: a missing one becomes null, and Query treats
         // it as a failed call.
         var native = new Native( context, allocations, getDisplays,
            Function<AdlFreeSyncCaps>( library, "ADL2_Display_FreeSync_Cap" ),
            Function<AdlFreeSyncState>( library, "ADL2_Display_FreeSyncState_Get" ),
            Function<AdlDceGet>( library, "ADL2_Display_DCE_Get" ) );
         // An empty array here (count failure, or zero or over MaximumAdapters) makes every target
         // fall through to "no unique ADL adapter index".
         AdapterInfo[] adapters = Adapters( context, count, getAdapters );
         return snapshot with
         {
            LinkStateCapturedAt = DateTimeOffset.Now,
            Targets = snapshot.Targets.Select( target =>
            {
               // Runs inside the Select, which ToArray forces while the context is alive; a
               // cancelled token throws OperationCanceledException, and the finally still destroys
               // the context.
               token.ThrowIfCancellationRequested();
               return amd.TryGetValue( target.AdapterId, out DisplayAdapter? adapter )
                  ? Query( snapshot, target, adapter, adapters, native ) : target;
            } ).ToArray()
         };
      }
      finally
      {
         destroy( context );
         // Native code holds a function pointer to the callback delegate, so the delegate must
         // stay reachable until destroy has returned, or the collector could reclaim it while ADL2
         // may still call it.
         GC.KeepAlive( allocations.Callback );
      }
   }

   /// <summary>
   /// Reads the adapter table into one unmanaged buffer of n entries and copies each entry out; any
   /// failure yields an empty array.
   /// </summary>
   private static AdapterInfo[] Adapters( IntPtr context, AdlCountAdapters count, AdlGetAdapters getAdapters )
   {
      if ( count( context, out int n ) != 0 || n <= 0 || n > MaximumAdapters )
      {
         return [];
      }
      int size = Marshal.SizeOf<AdapterInfo>();
      IntPtr buffer = Marshal.AllocHGlobal( size * n );
      try
      {
         // Zero-fills the buffer so bytes the library does not write read back as zeros, not
         // leftover heap data.
         Marshal.Copy( new byte[ size * n ], 0, buffer, size * n );
         // The finally frees the buffer only after PtrToStructure has copied every entry,
         // including its fixed strings, into managed values.
         return getAdapters( context, buffer, size * n ) != 0 ? []
            : Enumerable.Range( 0, n ).Select( i => Marshal.PtrToStructure<AdapterInfo>( buffer + i * size ) ).ToArray();
      }
      finally { Marshal.FreeHGlobal( buffer ); }
   }

   /// <summary>
   /// Every early exit returns the target reset through Unknown with a reason, so a target never
   /// keeps stale AMD fields.
   /// </summary>
   private static DisplayTarget Query( DisplaySnapshot snapshot, DisplayTarget target, DisplayAdapter adapter,
      AdapterInfo[] adapters, Native native )
   {
      // A match needs the adapter to be present, its display name to equal the target's GDI
      // source, and its PnP string to equal the snapshot adapter's id after normalization; zero
      // hits and several hits are both rejected.
      AdapterInfo[] matches = adapters.Where( a => a.Present != 0
         && string.Equals( a.DisplayName, target.SourceDeviceName, StringComparison.OrdinalIgnoreCase )
         && string.Equals( DisplayTelemetry.NormalizePnpId( a.PnpString ),
            DisplayTelemetry.NormalizePnpId( adapter.PnpDeviceId ), StringComparison.OrdinalIgnoreCase ) ).ToArray();
      if ( matches.Length != 1 )
      {
         return Unknown( target, "no unique ADL adapter index for this PnP instance and GDI source" );
      }
      AdapterInfo info = matches[ 0 ];
      // The library allocates the display list through the Allocations callback, so the finally
      // below releases it through the same tracker.
      if ( native.GetDisplays( native.Context, info.AdapterIndex, out int n, out IntPtr list, 0 ) != 0 )
      {
         return Unknown( target, "ADL2_Display_DisplayInfo_Get failed" );
      }
      DisplayInfo[] mapped;
      try
      {
         int size = Marshal.SizeOf<DisplayInfo>();
         // The list must be a block the callback handed out, at least n entries long: with n = 3
         // it must hold 3 × SizeOf<DisplayInfo> bytes. n = 0 skips the check and yields no mapped
         // displays, which CanAssociate then rejects.
         if ( n < 0 || n > MaximumDisplays || n > 0 && !native.Allocations.Contains( list, n * size ) )
         {
            return Unknown( target, "ADL2_Display_DisplayInfo_Get returned an invalid display list" );
         }
         // ADL_DISPLAY_DISPLAYINFO_DISPLAYCONNECTED | ADL_DISPLAY_DISPLAYINFO_DISPLAYMAPPED
         mapped = Enumerable.Range( 0, n ).Select( i => Marshal.PtrToStructure<DisplayInfo>( list + i * size ) )
            .Where( d => ( d.Value & 3 ) == 3 && d.Id.LogicalAdapterIndex == info.AdapterIndex ).ToArray();
      }
      finally { native.Allocations.Release( list ); }
      // mapped[0] below is read only after this passes, since CanAssociate requires exactly one
      // mapped display.
      if ( !CanAssociate( snapshot, target, info.PnpString, info.DisplayName, mapped.Length ) )
      {
         return Unknown( target, "the ADL display is not uniquely mapped to this Windows target" );
      }
      int display = mapped[ 0 ].Id.LogicalIndex;
      var errors = new List<string>();
      // A negative connector type is stored as null.
      var facts = new DisplayAmdFacts( info.PnpString, info.DisplayName, info.AdapterIndex, display )
      {
         ConnectorType = mapped[ 0 ].ConnectorType >= 0 ? mapped[ 0 ].ConnectorType : null
      };
      var caps = new FreeSyncCap();
      // A null export makes the comparison false, so it is recorded as a failure, like a nonzero
      // result. The range is kept only when it is non-negative and ordered, but the capabilities
      // are kept either way.
      if ( native.FreeSyncCaps?.Invoke( native.Context, info.AdapterIndex, display, ref caps ) == 0 )
      {
         facts = facts with { FreeSyncCapabilities = caps.Capabilities };
         if ( caps.MinimumMicroHz >= 0 && caps.MaximumMicroHz >= caps.MinimumMicroHz )
         {
            facts = facts with { FreeSyncMinimumMicroHz = caps.MinimumMicroHz, FreeSyncMaximumMicroHz = caps.MaximumMicroHz };
         }
      }
      else errors.Add( "AMD ADL2 ADL2_Display_FreeSync_Cap failed" );
      // Only the current configuration is kept; the default and range outputs are discarded.
      if ( native.FreeSyncState?.Invoke( native.Context, info.AdapterIndex, display, out int current, out _, out _, out _ ) == 0 )
      {
         facts = facts with { FreeSyncConfiguration = current };
      }
      else errors.Add( "AMD ADL2 ADL2_Display_FreeSyncState_Get failed" );
      // A failed or missing call, or a lane count above 64, leaves the link fields unset without
      // adding an error.
      var dce = new DceSettings { Type = 1 }; // DceSetting_DpSettings
      if ( native.DceGet?.Invoke( native.Context, info.AdapterIndex, display, ref dce ) == 0 && dce.ActiveLanes <= 64 && dce.TotalLanes <= 64 )
      {
         facts = facts with { DpLinkRateCode = dce.Rate, ActiveLaneCount = dce.ActiveLanes, TotalLaneCount = dce.TotalLanes };
      }
      // Errors is set last, so the facts carry every failure collected above. PnpDeviceId is
      // asserted non-null because CanAssociate already required it to be a full AMD PnP id.
      return ApplyAmdFacts( target, adapter.PnpDeviceId!, facts with { Errors = errors } );
   }

   /// <summary>
   /// Bundles the context, the allocation tracker and the resolved exports for Query. The context
   /// is valid only inside Enrich's try block.
   /// </summary>
   private sealed record Native( IntPtr Context, Allocations Allocations, AdlGetDisplays GetDisplays,
      AdlFreeSyncCaps? FreeSyncCaps, AdlFreeSyncState? FreeSyncState, AdlDceGet? DceGet );

   /// <summary>
   /// Returns the target unchanged, not reset, when the facts belong to another PnP instance or GDI
   /// source. Otherwise all AMD-derived fields are cleared and rebuilt from the facts, so values
   /// from an earlier run never survive.
   /// </summary>
   internal static DisplayTarget ApplyAmdFacts(
      DisplayTarget target, string expectedPnpId, DisplayAmdFacts facts )
   {
      facts.Validate();
      if ( !string.Equals(
         DisplayTelemetry.NormalizePnpId( expectedPnpId ),
         DisplayTelemetry.NormalizePnpId( facts.PnpDeviceId ),
         StringComparison.OrdinalIgnoreCase )
         || !string.Equals(
            target.SourceDeviceName,
            facts.GdiSourceName,
            StringComparison.OrdinalIgnoreCase )
      )
      {
         return target;
      }
      DisplayTarget next = Reset( target ) with { Amd = facts };
      // VrrEnabled is always null: the capability bit gives support and the configured mask gives
      // configuration, but no instantaneous state is read.
      next = next with
      {
         VrrSupported = facts.FreeSyncCapabilities is { } caps
            ? ( caps & 1 ) != 0 : null,
         VrrEnabled = null,
         VrrConfiguredEnabled = facts.ConfiguredEnabled,
         VrrConfiguredSource = "AMD ADL2_Display_FreeSyncState_Get configured static/video/gaming use-case mask; not instantaneous VRR activity",
         VrrSource = "AMD ADL2_Display_FreeSync_Cap, exact full adapter PnP instance and unique GDI source; active VRR frames are not reported",
         PhysicalConnectorKind = facts.ConnectorType == 18
            ? DisplayConnectorKind.UsbC : null,
         PhysicalConnectorSource = facts.ConnectorType == 18
            ? "AMD ADL2 display connector type 18 (USB Type-C), exact PnP instance and unique GDI source" : "",
         Errors = Merge( target, facts )
      };
      // Link fields are filled only when a rate is known and the active lane count is 1, 2 or 4.
      // Otherwise the source explains the gap and the other link fields stay reset.
      if ( ( facts.RateMbps is not { } mbps )
         || ( facts.ActiveLaneCount is not ( 1 or 2 or 4 ) ) )
      {
         return next with
         {
            LinkBandwidthSource = "AMD ADL2 did not report a supported current DP link rate and active lane count for this target"
         };
      }
      // Bandwidth is rate × lanes × 1,000,000, so 5400 Mbps on 4 lanes gives 21,600,000,000 bits
      // per second. Rate codes 8 to 10 are labelled UHBR.
      return next with
      {
         LinkRateMbps = mbps,
         LaneCount = facts.ActiveLaneCount,
         LinkEncoding = facts.Encoding,
         LinkStandard = facts.DpLinkRateCode is >= 8 and <= 10
            ? "DisplayPort UHBR" : "DisplayPort/eDP",
         LinkBandwidthBitsPerSecond = mbps * facts.ActiveLaneCount!.Value * 1_000_000,
         LinkBandwidthSource = "AMD ADL2_Display_DCE_Get current DP rate and active lanes, exact PnP instance and unique GDI source; aggregate raw lane bitrate, not payload throughput"
      };
   }

   /// <summary>
   /// Maps a DP link rate code to a per-lane rate in Mbps. Code 6 gives 5400.0, and anything
   /// outside 1 to 10, including 0, gives null.
   /// </summary>
   internal static double? RateMbps( int code ) => code switch
   {
      1 => 1620.0, 2 => 2160.0, 3 => 2430.0, 4 => 2700.0,
      5 => 4320.0, 6 => 5400.0, 7 => 8100.0, 8 => 10000.0,
      9 => 13500.0, 10 => 20000.0, _ => null
   };

   /// <summary>
   /// Accepts only a normalized id that starts with PCI\VEN_1002&amp; and has exactly three
   /// non-empty backslash-separated parts. "PCI\VEN_1002&amp;DEV_X\Y" passes;
   /// "PCI\VEN_1002&amp;DEV_X" fails, and so does the same id with a trailing backslash. The
   /// null-conditional call covers a null result from normalization.
   /// </summary>
   internal static bool FullAmdPnpId( string? value )
   {
      string id = DisplayTelemetry.NormalizePnpId( value );
      if ( id?.StartsWith( "PCI\\VEN_1002&", StringComparison.OrdinalIgnoreCase )
         != true )
      {
         return false;
      }
      string[] parts = id.Split( '\\' );
      return parts is [_, _, _] && parts.All( part => part.Length > 0 );
   }

   /// <summary>
   /// True only when every link is unambiguous: one snapshot adapter with the target's id; both PnP
   /// ids in full AMD form and equal; an active target whose non-blank source matches the native
   /// GDI name; one mapped display; and one active target on that source. Two active targets cloned
   /// onto the same source therefore both fail.
   /// </summary>
   internal static bool CanAssociate( DisplaySnapshot snapshot,
      DisplayTarget target, string nativePnpId, string nativeGdiSourceName,
      int mappedDisplayCount )
   {
      var adapters = snapshot.Adapters.Where( adapter =>
         string.Equals( adapter.Id, target.AdapterId,
            StringComparison.OrdinalIgnoreCase ) ).ToArray();
      return adapters.Length == 1
         && FullAmdPnpId( nativePnpId )
         && FullAmdPnpId( adapters[ 0 ].PnpDeviceId )
         && string.Equals(
            DisplayTelemetry.NormalizePnpId( nativePnpId ),
            DisplayTelemetry.NormalizePnpId( adapters[ 0 ].PnpDeviceId ),
            StringComparison.OrdinalIgnoreCase )
         && target.Active
         && mappedDisplayCount == 1
         && !string.IsNullOrWhiteSpace( target.SourceDeviceName )
         && string.Equals( nativeGdiSourceName, target.SourceDeviceName,
            StringComparison.OrdinalIgnoreCase )
         && snapshot.Targets.Count( other => other.Active
            && string.Equals( other.SourceDeviceName,
               target.SourceDeviceName, StringComparison.OrdinalIgnoreCase ) ) == 1;
   }

   /// <summary>
   /// Gives each target whose adapter id is in the dictionary the same reason; other targets pass
   /// through unchanged.
   /// </summary>
   private static DisplaySnapshot Unavailable( DisplaySnapshot snapshot,
      IReadOnlyDictionary<string, DisplayAdapter> amd, string reason ) =>
      snapshot with
      {
         Targets = snapshot.Targets.Select( target =>
            amd.ContainsKey( target.AdapterId ) ? Unknown( target, reason ) : target ).ToArray()
      };

   /// <summary>
   /// Clears every AMD-derived field and drops errors prefixed "AMD ADL2 ", so a later run replaces
   /// these errors rather than adding to them. The source fields get default wording, which Unknown
   /// overrides.
   /// </summary>
   private static DisplayTarget Reset( DisplayTarget target ) =>
      target with
      {
         Amd = null,
         VrrSupported = null,
         VrrEnabled = null,
         VrrConfiguredEnabled = null,
         VrrConfiguredSource = "",
         PhysicalConnectorKind = null,
         PhysicalConnectorSource = "",
         LinkRateMbps = null,
         LaneCount = null,
         LinkEncoding = null,
         LinkStandard = null,
         LinkBandwidthBitsPerSecond = null,
         VrrSource = "AMD ADL2 per-display FreeSync facts are unavailable",
         LinkBandwidthSource = "AMD ADL2 current per-display link information is unavailable",
         Errors = target.Errors.Where( error =>
            !error.StartsWith( "AMD ADL2 ", StringComparison.Ordinal ) ).ToArray()
      };

   /// <summary>
   /// Used for every rejection. The reason goes into both source fields, not into Errors.
   /// </summary>
   private static DisplayTarget Unknown( DisplayTarget target, string reason ) =>
      Reset( target ) with
      {
         VrrSource = "AMD ADL2: " + reason,
         LinkBandwidthSource = "AMD ADL2: " + reason
      };

   /// <summary>
   /// Returns null when the export is absent or resolves to a zero address, so callers handle a
   /// missing export with a pattern test or a null-conditional call.
   /// </summary>
   [SuppressMessage( "Performance", "CA1859:Use concrete types when possible for improved performance",
       Justification = "Runtime selects the concrete method from the discovered ADL export." )]
   private static T? Function<T>( IntPtr library, string name ) where T : Delegate
   {
      return NativeLibrary.TryGetExport( library, name, out IntPtr function )
         && function != IntPtr.Zero
            ? Marshal.GetDelegateForFunctionPointer<T>( function ) : null;
   }

   /// <summary>
   /// Drops old "AMD ADL2 " errors before adding the facts' errors, then removes exact duplicates.
   /// </summary>
   internal static IReadOnlyList<string> Merge( DisplayTarget target, DisplayAmdFacts facts ) =>
      target.Errors.Where( error =>
            !error.StartsWith( "AMD ADL2 ", StringComparison.Ordinal ) )
         .Concat( facts.Errors )
         .Distinct( StringComparer.Ordinal )
         .ToArray();

   /// <summary>
   /// A load failure returns a zero handle, which Enrich checks.
   /// </summary>
   [DllImport( "kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true )]
   private static extern IntPtr LoadSystemLibrary( string path, IntPtr file, uint flags );

   /// <summary>
   /// Records each block handed to ADL2 with its size, so pointers the library returns can be
   /// checked against real allocations, and every block is freed by Dispose at the latest. The lock
   /// covers access from both the callback and managed callers.
   /// </summary>
   private sealed class Allocations : IDisposable
   {
      private readonly Dictionary<IntPtr, int> buffers = [];
      private readonly object sync = new();
      internal AdlAllocate Callback { get; }

      internal Allocations()
      {
         // Creates the delegate once and keeps it in the property, so the instance given to native
         // code is the one kept alive.
         Callback = Allocate;
      }

      internal IntPtr Allocate( int size )
      {
         // Sizes of zero or less, or above 8 MiB, get a zero pointer. Out of memory also returns
         // zero instead of throwing into native code.
         if ( size <= 0 || size > 8 * 1024 * 1024 )
         {
            return IntPtr.Zero;
         }
         try
         {
            IntPtr pointer = Marshal.AllocHGlobal( size );
            lock ( sync )
            {
               buffers.Add( pointer, size );
            }
            Marshal.Copy( new byte[ size ], 0, pointer, size );
            return pointer;
         }
         catch ( OutOfMemoryException ) { return IntPtr.Zero; }
      }

      /// <summary>
      /// True only for a tracked, non-zero block that is at least bytes long.
      /// </summary>
      internal bool Contains( IntPtr buffer, int bytes )
      {
         lock ( sync )
         {
            return buffer != IntPtr.Zero && buffers.TryGetValue( buffer, out int size )
               && bytes <= size;
         }
      }

      /// <summary>
      /// Untracked pointers, including zero, are ignored, so releasing the same pointer twice frees
      /// it only once.
      /// </summary>
      internal void Release( IntPtr buffer )
      {
         lock ( sync )
         {
            if ( buffers.Remove( buffer ) )
            {
               Marshal.FreeHGlobal( buffer );
            }
         }
      }

      public void Dispose()
      {
         lock ( sync )
         {
            foreach ( IntPtr pointer in buffers.Keys )
            {
               Marshal.FreeHGlobal( pointer );
            }
            buffers.Clear();
         }
      }
   }

   /// <summary>
   /// The allocation callback uses stdcall, while the library exports use cdecl; each convention
   /// must match the native side.
   /// </summary>
   [UnmanagedFunctionPointer( CallingConvention.StdCall )]
   private delegate IntPtr AdlAllocate( int size );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlCreate(
      AdlAllocate allocate, int presentAdapters, out IntPtr context );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlDestroy( IntPtr context );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlGetAdapters(
      IntPtr context, IntPtr adapters, int bytes );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlGetDisplays(
      IntPtr context,
      int adapter,
      out int count,
      out IntPtr displays,
      int forceDetect );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlCountAdapters(
      IntPtr context, out int count );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlFreeSyncCaps(
      IntPtr context,
      int adapter,
      int display,
      ref FreeSyncCap caps );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlFreeSyncState(
      IntPtr context,
      int adapter,
      int display,
      out int current,
      out int defaults,
      out int minimumMicroHz,
      out int maximumMicroHz );

   [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
   private delegate int AdlDceGet(
      IntPtr context,
      int adapter,
      int display,
      ref DceSettings settings );

   /// <summary>
   /// The size reserves room for the whole native structure, so writes past the four mapped fields
   /// stay inside the value passed by ref.
   /// </summary>
   [StructLayout( LayoutKind.Explicit, Size = 88 )]
   private struct DceSettings
   {
      [FieldOffset( 0 )]
      public int Type;

      [FieldOffset( 4 )]
      public int Rate;

      [FieldOffset( 8 )]
      public uint ActiveLanes;

      [FieldOffset( 12 )]
      public uint TotalLanes;
   }

   /// <summary>
   /// Field order and sizes must match the native entry, because Adapters strides the buffer by
   /// this struct's marshalled size.
   /// </summary>
   [StructLayout( LayoutKind.Sequential )]
   private struct AdapterInfo
   {
      public int Size;
      public int AdapterIndex;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string Udid;
      public int Bus;
      public int Device;
      public int Function;
      public int Vendor;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string Name;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string DisplayName;
      public int Present;
      public int Exists;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string DriverPath;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string DriverPathExt;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string PnpString;
      public int OsDisplayIndex;
   }

   /// <summary>
   /// Without an attribute the struct is sequential, and DisplayId is embedded inline at its start.
   /// Value holds the flag bits Query tests.
   /// </summary>
   private struct DisplayInfo
   {
      public DisplayId Id;
      public int ControllerIndex;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string Name;
      [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
      public string Manufacturer;
      public int Type;
      public int OutputType;
      public int ConnectorType;
      public int Mask;
      public int Value;
   }

   private struct DisplayId
   {
      public int LogicalIndex;
      public int PhysicalIndex;
      public int LogicalAdapterIndex;
      public int PhysicalAdapterIndex;
   }

   /// <summary>
   /// The size covers the whole native structure, while only the capability flags and the
   /// micro-hertz range are mapped.
   /// </summary>
   [StructLayout( LayoutKind.Explicit, Size = 32 )]
   private struct FreeSyncCap
   {
      [FieldOffset( 0 )]
      public int Capabilities;

      [FieldOffset( 4 )]
      public int MinimumMicroHz;

      [FieldOffset( 8 )]
      public int MaximumMicroHz;
   }
}
