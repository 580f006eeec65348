/*
 * Wraps a MemoryStream as a COM IStream so snap-ins can read and write their saved state. Read,
 * write, seek and resize pass straight to the inner stream, and counts or positions go back only
 * through pointers the caller supplies. Commit, Revert and the lock calls do nothing, and CopyTo
 * throws.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RENDAREN.MMC.Hosting;

/// <summary>An IStream over a MemoryStream: how the console hands saved state to the snap-ins it runs as managed objects.</summary>
internal sealed class ManagedStream(MemoryStream inner) : IStream
{
    public byte[] ToArray() => inner.ToArray();

    public void Read(byte[] pv, int cb, IntPtr pcbRead) { int n = inner.Read(pv, 0, cb); if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n); }
    /// <summary>
    /// Reports cb as written, since MemoryStream.Write either writes every byte or throws.
    /// </summary>
    public void Write(byte[] pv, int cb, IntPtr pcbWritten) { inner.Write(pv, 0, cb); if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb); }
    /// <summary>
    /// The cast relies on the COM seek origins 0, 1 and 2 matching SeekOrigin Begin, Current and
    /// End.
    /// </summary>
    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { long p = inner.Seek(dlibMove, (SeekOrigin)dwOrigin); if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, p); }
    public void SetSize(long libNewSize) => inner.SetLength(libNewSize);
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
    public void Commit(int grfCommitFlags) { }
    public void Revert() { }
    public void LockRegion(long libOffset, long cb, int dwLockType) { }
    public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
    public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) => pstatstg = new() { cbSize = inner.Length, type = 2 };
    /// <summary>
    /// The clone gets a copy of the bytes, but it starts at position 0 rather than at this stream's
    /// position.
    /// </summary>
    public void Clone(out IStream ppstm) => ppstm = new ManagedStream(new MemoryStream(inner.ToArray()));
}
