// Stand-ins for .NET 5+ runtime APIs that net48 lacks (CPUID intrinsics, NativeLibrary), used by CpuNative and DisplayAmdInfo.
using System.Runtime.InteropServices;

namespace System.Runtime.Intrinsics.X86
{
    /// <summary>net48 has no CPUID intrinsic: CpuNative takes its "not available" path.</summary>
    internal static class X86Base
    {
        public static bool IsSupported => false;
        public static (int Eax, int Ebx, int Ecx, int Edx) CpuId(int functionId, int subFunctionId) => throw new PlatformNotSupportedException();
    }
}

namespace System.Runtime.Intrinsics.Arm
{
    internal static class AdvSimd { public static bool IsSupported => false; }
    internal static class Aes { public static bool IsSupported => false; }
    internal static class Crc32 { public static bool IsSupported => false; }
    internal static class Sha1 { public static bool IsSupported => false; }
    internal static class Sha256 { public static bool IsSupported => false; }
    internal static class Dp { public static bool IsSupported => false; }
    internal static class Rdm { public static bool IsSupported => false; }
}

namespace RENDAREN.MSInfo
{
    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        public static bool TryGetExport(IntPtr handle, string name, out IntPtr address)
            => (address = GetProcAddress(handle, name)) != IntPtr.Zero;
    }
}

// Namespaces the files import that hold nothing of their own in this build.
namespace RENDAREN.Sysinfo { }
namespace RENDAREN.Storage.Core { }
namespace RENDAREN.ExternalTools.Tools { }
namespace RENDAREN.ExternalTools.Localization { }
namespace RENDAREN.ExternalTools.SystemInformation { }
namespace RENDAREN.Theming.Presets { }
namespace RENDAREN.UI.WinForms.Controls { }
namespace RENDAREN.UI.WinForms.Themes { }

namespace RENDAREN.MSInfo
{
    /// <summary>Orders grid cell values: empty first, numbers by value, text by the current culture.</summary>
    internal static class GridValues
    {
        public static int Compare(object? left, object? right)
        {
            string a = Convert.ToString(left) ?? "", b = Convert.ToString(right) ?? "";
            if (a.Length == 0 || b.Length == 0) return a.Length.CompareTo(b.Length);
            return double.TryParse(a, out var x) && double.TryParse(b, out var y) ? x.CompareTo(y)
                : string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
