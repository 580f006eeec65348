using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using RENDAREN.MMC.Native;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Hosting;

/// <summary>Reads a registered clipboard format from a snap-in's data object as raw bytes.</summary>
internal static class DataObjectFormats
{
    public static byte[]? TryGetRaw(IDataObject data, string format)
    {
        var request = new FORMATETC { cfFormat = unchecked((short)Win32.RegisterClipboardFormat(format)), dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = TYMED.TYMED_HGLOBAL };
        int size = 4096;
        var medium = new STGMEDIUM { tymed = TYMED.TYMED_HGLOBAL, unionmember = Win32.GlobalAlloc(Win32.GMEM_MOVEABLE, (nuint)size) };
        try
        {
            data.GetDataHere(ref request, ref medium);
            nint pointer = Win32.GlobalLock(medium.unionmember);
            try
            {
                var bytes = new byte[Math.Min((long)Win32.GlobalSize(medium.unionmember), size)];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                return bytes;
            }
            finally { Win32.GlobalUnlock(medium.unionmember); }
        }
        catch (Exception e) when (e is COMException or NotImplementedException or ArgumentException)
        {
            SnapInDiagnostics.Trace($"DataObjectFormats.TryGetRaw({format}): {e.Message}");
            return null;
        }
    }
}
