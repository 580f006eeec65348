/*
 * Turns a snap-in component object into a callable comparer by querying it for the
 * IResultDataCompare COM interface and binding a managed delegate straight to that interface's
 * Compare vtable entry. TryCreate returns null when the interface is absent; otherwise the new
 * instance owns the queried reference. Every Compare call passes that reference as the native self
 * argument, so Dispose, which releases it and zeroes the field, belongs after the last comparison.
 */
using System;
using System.Runtime.InteropServices;
using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting
{
    /// <summary>
    /// Typed wrapper over an IResultDataCompare COM interface obtained from a snapin's IComponent.
    /// Used by IResultOwnerData callbacks (FindItem/CompareItems) when hNode is the magic
    /// *MMC_MULTISELECT_COOKIE value, where the regular view's CCT can't be used to resolve
    /// cookies (the actual cookies live in the snapin's cookie→item map).
    /// </summary>
    internal sealed class SnapInResultComparer : IDisposable
    {
        /// <summary>
        /// The explicit self parameter and StdCall give the COM method shape; the int return is an
        /// HRESULT where negative means failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CompareNative(
            nint self,
            nint lUserParam,
            nint cookieA,
            nint cookieB,
            ref int pnResult);

        /// <summary>
        /// Not readonly so Dispose can zero it, which makes a repeated Dispose do nothing.
        /// </summary>
        private nint _itf;
        private readonly CompareNative _compare;

        private SnapInResultComparer(nint itf, CompareNative compare)
        {
            _itf = itf;
            _compare = compare;
        }

        public static SnapInResultComparer TryCreate(object component)
        {
            var ifaceId = typeof(IResultDataCompare).GUID;
            var unknown = Marshal.GetIUnknownForObject(component);
            try
            {
                // QueryInterface adds its own reference, so releasing unknown in the finally block
                // leaves itf valid.
                int hr = Marshal.QueryInterface(unknown, ref ifaceId, out var itf);
                if (hr < 0 || itf == nint.Zero)
                {
                    return null;
                }

                try
                {
                    NativePointerGuard.EnsureReadable(itf, $"{ifaceId:B} interface pointer");
                    var vtable = Marshal.ReadIntPtr(itf, 0);
                    NativePointerGuard.EnsureReadable(vtable, $"{ifaceId:B} vtable");
                    // Slots 0 to 2 hold IUnknown's methods, so Compare sits at byte offset 3 times
                    // pointer size, e.g. 24 on 64-bit.
                    var compareSlot = Marshal.ReadIntPtr(vtable, 3 * IntPtr.Size);
                    NativePointerGuard.EnsureExecutable(compareSlot, $"{ifaceId:B} vtable slot 3 (Compare)");
                    var compare = Marshal.GetDelegateForFunctionPointer<CompareNative>(compareSlot);
                    return new SnapInResultComparer(itf, compare);
                }
                catch
                {
                    // Releases the queried reference when any check or binding throws, so the
                    // failure doesn't leak it.
                    Marshal.Release(itf);
                    throw;
                }
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }

        /// <summary>
        /// Calls IResultDataCompare::Compare. <paramref name="column"/> is passed in as the
        /// initial value of the in/out result parameter.
        /// Returns null if the snapin reports an HRESULT failure.
        /// </summary>
        public int? Compare(nint userParam, nint cookieA, nint cookieB, int column)
        {
            var pnResult = column;
            var hr = _compare(_itf, userParam, cookieA, cookieB, ref pnResult);
            return hr < 0 ? null : pnResult;
        }

        public void Dispose()
        {
            if (_itf != nint.Zero)
            {
                Marshal.Release(_itf);
                _itf = nint.Zero;
            }
        }
    }
}
