using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace RENDAREN.MSInfo;

internal static partial class DisplayAmdInfo
{
   private const int MaximumAdapters = 250;
   private const int MaximumDisplays = 150;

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
      if ( ( facts.RateMbps is not { } mbps )
         || ( facts.ActiveLaneCount is not ( 1 or 2 or 4 ) ) )
      {
         return next with
         {
            LinkBandwidthSource = "AMD ADL2 did not report a supported current DP link rate and active lane count for this target"
         };
      }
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

   internal static double? RateMbps( int code ) => code switch
   {
      1 => 1620.0, 2 => 2160.0, 3 => 2430.0, 4 => 2700.0,
      5 => 4320.0, 6 => 5400.0, 7 => 8100.0, 8 => 10000.0,
      9 => 13500.0, 10 => 20000.0, _ => null
   };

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

   private static DisplaySnapshot Unavailable( DisplaySnapshot snapshot,
      IReadOnlyDictionary<string, DisplayAdapter> amd, string reason ) =>
      snapshot with
      {
         Targets = snapshot.Targets.Select( target =>
            amd.ContainsKey( target.AdapterId ) ? Unknown( target, reason ) : target ).ToArray()
      };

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

   private static DisplayTarget Unknown( DisplayTarget target, string reason ) =>
      Reset( target ) with
      {
         VrrSource = "AMD ADL2: " + reason,
         LinkBandwidthSource = "AMD ADL2: " + reason
      };

   [SuppressMessage( "Performance", "CA1859:Use concrete types when possible for improved performance",
       Justification = "Runtime selects the concrete method from the discovered ADL export." )]
   private static T? Function<T>( IntPtr library, string name ) where T : Delegate
   {
      return NativeLibrary.TryGetExport( library, name, out IntPtr function )
         && function != IntPtr.Zero
            ? Marshal.GetDelegateForFunctionPointer<T>( function ) : null;
   }

   internal static IReadOnlyList<string> Merge( DisplayTarget target, DisplayAmdFacts facts ) =>
      target.Errors.Where( error =>
            !error.StartsWith( "AMD ADL2 ", StringComparison.Ordinal ) )
         .Concat( facts.Errors )
         .Distinct( StringComparer.Ordinal )
         .ToArray();

   [DllImport( "kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, SetLastError = true )]
   private static extern IntPtr LoadSystemLibrary( string path, IntPtr file, uint flags );

   private sealed class Allocations : IDisposable
   {
      private readonly Dictionary<IntPtr, int> buffers = [];
      private readonly object sync = new();
      internal AdlAllocate Callback { get; }

      internal Allocations()
      {
         Callback = Allocate;
      }

      internal IntPtr Allocate( int size )
      {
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

      internal bool Contains( IntPtr buffer, int bytes )
      {
         lock ( sync )
         {
            return buffer != IntPtr.Zero && buffers.TryGetValue( buffer, out int size )
               && bytes <= size;
         }
      }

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
