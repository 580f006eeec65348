/*
 * Keeps named VARIANT values in unmanaged buffers it owns. Write copies the caller's VARIANT into
 * a new buffer and replaces any earlier value under that name. Read copies a stored value back
 * out, and Dispose clears and frees every buffer. Names match case-sensitively.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RENDAREN.Windows.Interop;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class NativePropertyBag : INativePropertyBag, IDisposable
{
  private readonly Dictionary<string, IntPtr> values = new(StringComparer.Ordinal);
  internal Action<string> Trace;

  [DllImport("oleaut32.dll")]
  private static extern int VariantCopy(IntPtr destination, IntPtr source);

  [DllImport("oleaut32.dll")]
  private static extern int VariantClear(IntPtr variant);

  public int Read(string name, IntPtr variant, IntPtr errorLog)
  {
    Trace?.Invoke("PropertyBag.Read: " + name);
    // An unknown name returns a failure HRESULT and leaves the caller's VARIANT untouched.
    return values.TryGetValue(name, out var value) ? VariantCopy(variant, value) : unchecked((int)0x80070057);
  }
  public int Write(string name, IntPtr variant)
  {
    Trace?.Invoke("PropertyBag.Write: " + name);
    // 24 and 16 bytes are the VARIANT size in 64-bit and 32-bit processes; zero-filling makes it
    // an empty VARIANT before VariantCopy writes into it.
    var size = IntPtr.Size == 8 ? 24 : 16;
    var copy = Marshal.AllocCoTaskMem(size);
    Marshal.Copy(new byte[size], 0, copy, size);
    var hr = VariantCopy(copy, variant);
    if (hr < 0)
    {
      VariantClear(copy);
      Marshal.FreeCoTaskMem(copy);
      return hr;
    }
    if (values.Remove(name, out var old)) { VariantClear(old); Marshal.FreeCoTaskMem(old); }
    values.Add(name, copy);
    return 0;
  }
  public void Dispose()
  {
    foreach (var value in values.Values)
    {
      VariantClear(value);
      Marshal.FreeCoTaskMem(value);
    }
    values.Clear();
  }
}
