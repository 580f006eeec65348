/*
 * COM enumerator over a shell folder's child item IDs, read by ShellFolder one PIDL at a time;
 * PreserveSig makes each method hand back its HRESULT as an int instead of throwing.
 */
using System.Runtime.InteropServices;

namespace RENDAREN.Windows.Interop;

[ComImport]
[Guid("000214F2-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IEnumIDList
{
  [PreserveSig] int Next(uint count, out IntPtr pidl, out uint fetched);
  [PreserveSig] int Skip(uint count);
  [PreserveSig] int Reset();
  [PreserveSig] int Clone(out IEnumIDList copy);
}
