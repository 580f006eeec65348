using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Saves a snap-in's state as a byte blob and applies such a blob to a
/// freshly created snap-in instance or control, through
/// <c>IPersistStream</c>, <c>IPersistStreamInit</c> or
/// <c>IPersistStorage</c>.
///
/// The stream interfaces are called over their raw vtables rather than
/// by name, so that a refusal (<c>E_NOINTERFACE</c>) can be told apart
/// from a failing call.
/// </summary>
internal static class SnapInPersistence
{
    /// <summary>Wraps <paramref name="data"/> in an ordinary stream (<c>SHCreateMemStream</c>).</summary>
    [DllImport("shlwapi.dll", EntryPoint = "SHCreateMemStream")]
    private static extern nint SHCreateMemStream(byte[] pInit, uint cbInit);

    [DllImport("ole32.dll", EntryPoint = "CreateILockBytesOnHGlobal")]
    private static extern int CreateILockBytesOnHGlobal(nint hGlobal, [MarshalAs(UnmanagedType.Bool)] bool fDeleteOnRelease, out nint ppLkbyt);

    [DllImport("ole32.dll", EntryPoint = "StgCreateDocfileOnILockBytes")]
    private static extern int StgCreateDocfileOnILockBytes(nint plkbyt, uint grfMode, uint reserved, out nint ppstgOpen);

    [DllImport("ole32.dll", EntryPoint = "StgOpenStorageOnILockBytes")]
    private static extern int StgOpenStorageOnILockBytes(nint plkbyt, nint pstgPriority, uint grfMode, nint snbExclude, uint reserved, out nint ppstgOpen);

    [DllImport("ole32.dll", EntryPoint = "GetHGlobalFromILockBytes")]
    private static extern int GetHGlobalFromILockBytes(nint plkbyt, out nint phglobal);

    [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc")]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
    private static extern nint GlobalFree(nint hMem);

    /// <summary>0x80004002, the HRESULT a snap-in answers with for an interface it does not carry.</summary>
    private const int E_NOINTERFACE = unchecked((int)0x80004002);

    /// <summary>Name of the stream a control's state is kept in.</summary>
    private const string ControlStateStream = "Contents";

    private const uint STGM_READ = 0u;
    private const uint STGM_READWRITE = 2u;
    private const uint STGM_SHARE_EXCLUSIVE = 16u;
    private const uint STGM_CREATE = 4096u;

    private const uint GMEM_MOVEABLE = 2u;

    private const int STATFLAG_NONAME = 1;

    private const int SlotStorageCreateStream = 3;
    private const int SlotStorageOpenStream = 4;
    private const int SlotStorageCopyTo = 7;
    private const int SlotCommit = 9;
    private const int SlotStat = 9;

    /// <summary>Outcome of a <see cref="TryLoad"/> attempt - the caller decides what each one means.</summary>
    public enum LoadResult
    {
        /// <summary>The snap-in's saved state was applied to the new instance.</summary>
        Restored,

        /// <summary>No usable persistence support (none at all, or only a non-functional stub to one HRESULT) - nothing to restore.</summary>
        NotSupported,

        /// <summary>
        /// The snap-in CLAIMED the interface (something other than
        /// E_NOINTERFACE came back) and still refused to load its own
        /// saved state.
        /// </summary>
        Failed
    }

    /// <summary>
    /// Applies <paramref name="data"/> - a blob produced by a prior
    /// <see cref="TrySave"/> - to <paramref name="componentData"/>, tried
    /// as <c>IPersistStream</c> and then the legacy
    /// <c>IPersistStreamInit</c>.
    /// </summary>
    /// <remarks>
    /// Vtable walk, not a name-addressed call, for the reason
    /// <see cref="TrySave"/> documents.
    /// </remarks>
    public static LoadResult TryLoad(object componentData, byte[] data, string snapInName)
    {
        // One memory-backed stream serves both attempts - the second
        // must start at offset zero, so it is rewound before it.
        nint streamPtr = OperatingSystem.IsWindows() ? SHCreateMemStream(data, (uint)data.Length) : nint.Zero;

        if (streamPtr == nint.Zero)
        {
            Diagnostics.Log($"SHCreateMemStream failed for '{snapInName}' ({data.Length} byte(s))");

            return LoadResult.NotSupported;
        }

        try
        {
            RawLoadResult streamed = RawLoad(componentData, typeof(IPersistStream).GUID, streamPtr, snapInName, out int streamHResult);

            if (streamed == RawLoadResult.Succeeded)
            {
                return LoadResult.Restored;
            }

            SeekToStart(streamPtr);

            RawLoadResult init = RawLoad(componentData, typeof(IPersistStreamInit).GUID, streamPtr, snapInName, out int initHResult);

            if (init == RawLoadResult.Succeeded)
            {
                return LoadResult.Restored;
            }

            // Only a snap-in that actually claimed the interface and THEN
            // refused counts as a failure. A Load answering E_NOINTERFACE
            // is a stub with nothing to restore.
            if (streamed == RawLoadResult.Failed || init == RawLoadResult.Failed)
            {
                if (!(streamed == RawLoadResult.Failed && streamHResult != E_NOINTERFACE)
                    && !(init == RawLoadResult.Failed && initHResult != E_NOINTERFACE))
                {
                    SnapInDiagnostics.Trace($"SnapInPersistence: '{snapInName}' Load() returned E_NOINTERFACE - a non-functional persistence stub with nothing to restore, not a genuine failure - treating as NotSupported.");

                    return LoadResult.NotSupported;
                }

                SnapInDiagnostics.Trace($"SnapInPersistence: '{snapInName}' claims persistence support but failed to load its "
                    + $"saved state (IPersistStream={streamed}, IPersistStreamInit={init}) - continuing without restored state.");

                return LoadResult.Failed;
            }

            return LoadResult.NotSupported;
        }
        finally
        {
            Marshal.Release(streamPtr);
        }
    }

    private static void SeekToStart(nint streamPtr)
    {
        System.Runtime.InteropServices.ComTypes.IStream stream = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(streamPtr);

        stream.Seek(0, (int)System.IO.SeekOrigin.Begin, IntPtr.Zero);
    }

    /// <summary>
    /// Captures a snap-in instance's saved state as a flat byte blob -
    /// QueryInterface for <c>IPersistStream</c> or the legacy
    /// <c>IPersistStreamInit</c> and call its <c>Save</c> into a memory
    /// stream - or <see langword="null"/> when the object offers neither.
    /// </summary>
    /// <remarks>
    /// Deliberately vtable-walked, not done as a name-addressed call: a
    /// marshalled call cannot tell "the interface is genuinely absent"
    /// (fall through to the other one) from a failing call, which is
    /// reported rather than swallowed.
    /// </remarks>
    public static byte[]? TrySave(object componentData, string snapInName)
    {
        nint streamPtr = OperatingSystem.IsWindows() ? SHCreateMemStream(Array.Empty<byte>(), 0) : nint.Zero;

        if (streamPtr == nint.Zero)
        {
            Diagnostics.Log($"SHCreateMemStream (empty) failed for '{snapInName}'");

            return null;
        }

        try
        {
            bool saved = RawSave(componentData, typeof(IPersistStream).GUID, streamPtr, snapInName)
                || RawSave(componentData, typeof(IPersistStreamInit).GUID, streamPtr, snapInName);

            if (!saved)
            {
                return null;
            }

            System.Runtime.InteropServices.ComTypes.IStream stream = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(streamPtr);

            stream.Seek(0, (int)System.IO.SeekOrigin.Begin, IntPtr.Zero);

            using MemoryStream destination = new();

            byte[] chunk = new byte[8192];
            nint countPtr = Marshal.AllocHGlobal(sizeof(int));

            try
            {
                for (; ;)
                {
                    stream.Read(chunk, chunk.Length, countPtr);

                    int read = Marshal.ReadInt32(countPtr);

                    if (read <= 0)
                    {
                        break;
                    }

                    destination.Write(chunk, 0, read);

                    if (read < chunk.Length)
                    {
                        break;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(countPtr);
            }

            return destination.ToArray();
        }
        finally
        {
            Marshal.Release(streamPtr);
        }
    }

    /// <summary>
    /// Queries <paramref name="iid"/> off <paramref name="target"/> and
    /// calls the interface's <c>Save</c> (vtable slot 6) with
    /// <c>fClearDirty = true</c>. <c>false</c> when the interface is not
    /// offered; throws for a call that RETURNED a failing HRESULT -
    /// claimed, and refused.
    /// </summary>
    private static bool RawSave(object target, Guid iid, nint streamPtr, string snapInName)
    {
        nint unknown = Marshal.GetIUnknownForObject(target);

        try
        {
            Guid localIid = iid;

            int qi = Marshal.QueryInterface(unknown, ref localIid, out nint itf);

            if (qi < 0)
            {
                return false;
            }

            try
            {
                // A snap-in's vtable is foreign memory - a wild pointer
                // must be an ordinary handled failure, not an access
                // violation that would take the console process with it.
                NativePointerGuard.EnsureReadable(itf, $"{iid:B} interface pointer");

                nint vtable = Marshal.ReadIntPtr(itf, 0);

                NativePointerGuard.EnsureReadable(vtable, $"{iid:B} vtable");

                // Slot 6 is Save for both IPersistStream and
                // IPersistStreamInit (IUnknown, GetClassID, IsDirty, Load).
                nint savePtr = Marshal.ReadIntPtr(vtable, 6 * IntPtr.Size);

                NativePointerGuard.EnsureExecutable(savePtr, $"{iid:B} vtable slot 6 (Save)");

                PersistSaveNative save = Marshal.GetDelegateForFunctionPointer<PersistSaveNative>(savePtr);

                SnapInDiagnostics.Trace($"SnapInPersistence: calling {iid:B}.Save for '{snapInName}'");

                int hResult = save(itf, streamPtr, true);

                SnapInDiagnostics.Trace($"SnapInPersistence: {iid:B}.Save returned 0x{hResult:X8}");

                if (hResult < 0)
                {
                    throw new COMException($"Raw {iid:B}::Save returned HRESULT 0x{hResult:X8}.", hResult);
                }

                return true;
            }
            finally
            {
                Marshal.Release(itf);
            }
        }
        finally
        {
            Marshal.Release(unknown);
        }
    }

    /// <summary>
    /// Queries <paramref name="iid"/> off <paramref name="target"/> and
    /// calls the interface's <c>Load</c> (vtable slot 5) over
    /// <paramref name="streamPtr"/>. <paramref name="hresult"/> carries
    /// the failing QueryInterface or the Load's own answer.
    /// </summary>
    private static RawLoadResult RawLoad(object target, Guid iid, nint streamPtr, string snapInName, out int hresult)
    {
        nint unknown = Marshal.GetIUnknownForObject(target);

        try
        {
            Guid localIid = iid;

            int qi = Marshal.QueryInterface(unknown, ref localIid, out nint itf);

            if (qi < 0)
            {
                hresult = qi;

                return RawLoadResult.NotFound;
            }

            try
            {
                NativePointerGuard.EnsureReadable(itf, $"{iid:B} interface pointer");

                nint vtable = Marshal.ReadIntPtr(itf, 0);

                NativePointerGuard.EnsureReadable(vtable, $"{iid:B} vtable");

                nint loadPtr = Marshal.ReadIntPtr(vtable, 5 * IntPtr.Size);

                NativePointerGuard.EnsureExecutable(loadPtr, $"{iid:B} vtable slot 5 (Load)");

                PersistLoadNative load = Marshal.GetDelegateForFunctionPointer<PersistLoadNative>(loadPtr);

                SnapInDiagnostics.Trace($"SnapInPersistence: calling {iid:B}.Load for '{snapInName}'");

                int hResult = load(itf, streamPtr);

                SnapInDiagnostics.Trace($"SnapInPersistence: {iid:B}.Load returned 0x{hResult:X8}");

                hresult = hResult;

                return hResult < 0 ? RawLoadResult.Failed : RawLoadResult.Succeeded;
            }
            finally
            {
                Marshal.Release(itf);
            }
        }
        finally
        {
            Marshal.Release(unknown);
        }
    }

    /// <summary>The delegate for vtable slot <paramref name="slot"/> of the interface pointer <paramref name="itf"/>.</summary>
    private static T Slot<T>(nint itf, int slot) where T : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(itf, 0), slot * IntPtr.Size));
    }

    /// <summary>
    /// Captures the state of a snap-in that is an
    /// <c>IPersistStorage</c> as the bytes of an in-memory compound
    /// file, or <see langword="null"/> when it is not one or the save
    /// failed.
    /// </summary>
    public static byte[]? TrySaveStorage(object target, string snapInName)
    {
        if (target is not IPersistStorage storageAccess)
        {
            return null;
        }

        nint lockBytes = nint.Zero;
        nint storage = nint.Zero;

        try
        {
            // The compound file lives on an HGLOBAL; after Commit its
            // bytes are the blob.
            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(nint.Zero, true, out lockBytes));
            Marshal.ThrowExceptionForHR(StgCreateDocfileOnILockBytes(lockBytes, STGM_READWRITE | STGM_SHARE_EXCLUSIVE | STGM_CREATE, 0, out storage));

            SnapInDiagnostics.Trace($"SnapInPersistence: calling IPersistStorage.Save for '{snapInName}'");

            int hResult = storageAccess.Save(storage, false);

            SnapInDiagnostics.Trace($"SnapInPersistence: IPersistStorage.Save returned 0x{hResult:X8}");

            if (hResult < 0)
            {
                return null;
            }

            storageAccess.SaveCompleted(IntPtr.Zero);
            Slot<CommitNative>(storage, SlotCommit).Invoke(storage, 0);

            System.Runtime.InteropServices.ComTypes.STATSTG status;

            Slot<StatNative>(lockBytes, SlotStat).Invoke(lockBytes, out status, STATFLAG_NONAME);

            Marshal.ThrowExceptionForHR(GetHGlobalFromILockBytes(lockBytes, out nint global));

            byte[] blob = new byte[status.cbSize];
            nint pointer = GlobalLock(global);

            try
            {
                Marshal.Copy(pointer, blob, 0, blob.Length);
            }
            finally
            {
                GlobalUnlock(global);
            }

            return blob;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"SnapInPersistence: saving the storage of '{snapInName}' failed: {ex.Message}");

            return null;
        }
        finally
        {
            if (storage != nint.Zero)
            {
                Marshal.Release(storage);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }
        }
    }

    /// <summary>
    /// Loads <paramref name="data"/> - a storage blob, not a stream -
    /// into the <c>IPersistStorage</c> interface
    /// <see cref="TrySaveStorage"/>'s <paramref name="target"/> models.
    /// A no-op (logged) when the object is not one.
    /// </summary>
    public static void TryLoadStorage(object target, byte[] data, string snapInName)
    {
        if (target is not IPersistStorage storageAccess)
        {
            SnapInDiagnostics.Trace($"SnapInPersistence: '{snapInName}' has a saved storage but no IPersistStorage");

            return;
        }

        nint global = nint.Zero;
        nint lockBytes = nint.Zero;
        nint storage = nint.Zero;

        try
        {
            // The blob is itself a compound file, opened over a copy in
            // a movable HGLOBAL.
            global = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);

            nint pointer = GlobalLock(global);

            Marshal.Copy(data, 0, pointer, data.Length);
            GlobalUnlock(global);

            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(global, true, out lockBytes));

            // The ILockBytes owns the HGLOBAL from here (fDeleteOnRelease)
            // - a second owner would free it underneath the compound file.
            global = nint.Zero;

            Marshal.ThrowExceptionForHR(StgOpenStorageOnILockBytes(lockBytes, nint.Zero, STGM_READ | STGM_READWRITE | STGM_SHARE_EXCLUSIVE, nint.Zero, 0, out storage));

            SnapInDiagnostics.Trace($"SnapInPersistence: calling IPersistStorage.Load for '{snapInName}'");

            int hResult = storageAccess.Load(storage);

            SnapInDiagnostics.Trace($"SnapInPersistence: IPersistStorage.Load returned 0x{hResult:X8}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"SnapInPersistence: loading the storage of '{snapInName}' failed: {ex.Message}");
        }
        finally
        {
            if (storage != nint.Zero)
            {
                Marshal.Release(storage);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }

            if (global != nint.Zero)
            {
                GlobalFree(global);
            }
        }
    }

    /// <summary>
    /// Copies an <c>IStorage</c>'s full contents
    /// (<c>CopyTo(0, NULL, NULL, dest)</c>) into an in-memory compound
    /// file and returns its bytes.
    /// </summary>
    public static byte[] ReadStorage(nint source)
    {
        nint lockBytes = nint.Zero;
        nint destination = nint.Zero;

        try
        {
            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(nint.Zero, true, out lockBytes));
            Marshal.ThrowExceptionForHR(StgCreateDocfileOnILockBytes(lockBytes, STGM_READWRITE | STGM_SHARE_EXCLUSIVE | STGM_CREATE, 0, out destination));
            Marshal.ThrowExceptionForHR(Slot<CopyToNative>(source, SlotStorageCopyTo).Invoke(source, 0, nint.Zero, nint.Zero, destination));
            Marshal.ThrowExceptionForHR(Slot<CommitNative>(destination, SlotCommit).Invoke(destination, 0));

            System.Runtime.InteropServices.ComTypes.STATSTG status;

            Slot<StatNative>(lockBytes, SlotStat).Invoke(lockBytes, out status, STATFLAG_NONAME);

            Marshal.ThrowExceptionForHR(GetHGlobalFromILockBytes(lockBytes, out nint global));

            byte[] blob = new byte[status.cbSize];
            nint pointer = GlobalLock(global);

            try
            {
                Marshal.Copy(pointer, blob, 0, blob.Length);
            }
            finally
            {
                GlobalUnlock(global);
            }

            return blob;
        }
        finally
        {
            if (destination != nint.Zero)
            {
                Marshal.Release(destination);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }
        }
    }

    /// <summary>
    /// <c>CopyTo(0, NULL, NULL, destination)</c> - <paramref name="destination"/>'s
    /// contents replaced by a copy of <paramref name="data"/>. The
    /// caller owns and releases <paramref name="destination"/>.
    /// </summary>
    public static void CopyStorage(byte[] data, nint destination)
    {
        nint global = nint.Zero;
        nint lockBytes = nint.Zero;
        nint source = nint.Zero;

        try
        {
            global = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);

            nint pointer = GlobalLock(global);

            Marshal.Copy(data, 0, pointer, data.Length);
            GlobalUnlock(global);

            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(global, true, out lockBytes));

            global = nint.Zero;

            Marshal.ThrowExceptionForHR(StgOpenStorageOnILockBytes(lockBytes, nint.Zero, STGM_READ | STGM_READWRITE | STGM_SHARE_EXCLUSIVE, nint.Zero, 0, out source));
            Marshal.ThrowExceptionForHR(Slot<CopyToNative>(source, SlotStorageCopyTo).Invoke(source, 0, nint.Zero, nint.Zero, destination));
        }
        finally
        {
            if (source != nint.Zero)
            {
                Marshal.Release(source);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }

            if (global != nint.Zero)
            {
                GlobalFree(global);
            }
        }
    }

    /// <summary>
    /// Persists one control state blob through whichever interface the
    /// control exposes: IPersistStreamInit.Save/IPersistStream.Save
    /// against the "Contents" stream, or the control's own
    /// IPersistStorage.Save. Null whenever the control persists neither.
    /// </summary>
    public static byte[]? SaveControlState(object control, string name)
    {
        nint lockBytes = nint.Zero;
        nint storage = nint.Zero;
        nint stream = nint.Zero;

        try
        {
            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(nint.Zero, true, out lockBytes));
            Marshal.ThrowExceptionForHR(StgCreateDocfileOnILockBytes(lockBytes, STGM_READWRITE | STGM_SHARE_EXCLUSIVE | STGM_CREATE, 0, out storage));

            int hResult;

            if (control is IPersistStreamInitMethods || control is IPersistStreamMethods)
            {
                Marshal.ThrowExceptionForHR(Slot<CreateStreamNative>(storage, SlotStorageCreateStream).Invoke(storage, ControlStateStream, STGM_READWRITE | STGM_SHARE_EXCLUSIVE | STGM_CREATE, 0, 0, out stream));

                hResult = control is IPersistStreamInitMethods init
                    ? init.Save(stream, false)
                    : ((IPersistStreamMethods)control).Save(stream, false);
            }
            else if (control is IPersistStorage controlStorage)
            {
                hResult = controlStorage.Save(storage, false);

                controlStorage.SaveCompleted(IntPtr.Zero);
            }
            else
            {
                SnapInDiagnostics.Trace($"SnapInPersistence: '{name}' persists neither to a stream nor a storage");

                return null;
            }

            SnapInDiagnostics.Trace($"SnapInPersistence: saving the state of '{name}' = 0x{hResult:X8}");

            if (hResult < 0)
            {
                return null;
            }

            if (stream != nint.Zero)
            {
                Marshal.Release(stream);
                stream = nint.Zero;
            }

            Marshal.ThrowExceptionForHR(Slot<CommitNative>(storage, SlotCommit).Invoke(storage, 0));
            Marshal.Release(storage);
            storage = nint.Zero;

            return ReadLockBytes(lockBytes);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A control that refuses to save its state should not cost
            // the other controls' states.
            SnapInDiagnostics.Trace($"SnapInPersistence: saving the state of '{name}' failed: {ex.Message}");

            return null;
        }
        finally
        {
            if (stream != nint.Zero)
            {
                Marshal.Release(stream);
            }

            if (storage != nint.Zero)
            {
                Marshal.Release(storage);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }
        }
    }

    /// <summary>
    /// Restores a control state blob from <paramref name="data"/>'s
    /// <c>Contents</c> stream - IPersistStreamInit.Load or
    /// IPersistStream.Load - or, when there is no such stream, through
    /// the control's own IPersistStorage.Load.
    /// </summary>
    public static bool LoadControlState(object control, byte[] data, string name)
    {
        nint global = nint.Zero;
        nint lockBytes = nint.Zero;
        nint storage = nint.Zero;
        nint stream = nint.Zero;

        try
        {
            global = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);

            nint pointer = GlobalLock(global);

            Marshal.Copy(data, 0, pointer, data.Length);
            GlobalUnlock(global);

            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(global, true, out lockBytes));

            global = nint.Zero;

            Marshal.ThrowExceptionForHR(StgOpenStorageOnILockBytes(lockBytes, nint.Zero, STGM_READ | STGM_READWRITE | STGM_SHARE_EXCLUSIVE, nint.Zero, 0, out storage));

            int hResult = Slot<OpenStreamNative>(storage, SlotStorageOpenStream).Invoke(storage, ControlStateStream, nint.Zero, STGM_SHARE_EXCLUSIVE, 0, out stream);

            if (hResult >= 0 && (control is IPersistStreamInitMethods || control is IPersistStreamMethods))
            {
                hResult = control is IPersistStreamInitMethods init
                    ? init.Load(stream)
                    : ((IPersistStreamMethods)control).Load(stream);
            }
            else if (stream == nint.Zero && control is IPersistStorage controlStorage)
            {
                hResult = controlStorage.Load(storage);
            }
            else
            {
                SnapInDiagnostics.Trace($"SnapInPersistence: no state of '{name}' it could load");

                return false;
            }

            SnapInDiagnostics.Trace($"SnapInPersistence: loading the state of '{name}' = 0x{hResult:X8}");

            return hResult >= 0;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"SnapInPersistence: loading the state of '{name}' failed: {ex.Message}");

            return false;
        }
        finally
        {
            if (stream != nint.Zero)
            {
                Marshal.Release(stream);
            }

            if (storage != nint.Zero)
            {
                Marshal.Release(storage);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }

            if (global != nint.Zero)
            {
                GlobalFree(global);
            }
        }
    }

    /// <summary>
    /// <c>IPersistStreamInit.InitNew</c> if the control offers it -
    /// initializes a fresh control before a load.
    /// </summary>
    public static void InitNewControl(object control)
    {
        if (control is IPersistStreamInitMethods init)
        {
            init.InitNew();
        }
    }

    /// <summary>
    /// An in-memory compound file holding the given named streams,
    /// returned as its bytes.
    /// </summary>
    public static byte[] ComposeStorage(IReadOnlyDictionary<string, byte[]> streams)
    {
        nint lockBytes = nint.Zero;
        nint storage = nint.Zero;

        try
        {
            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(nint.Zero, true, out lockBytes));
            Marshal.ThrowExceptionForHR(StgCreateDocfileOnILockBytes(lockBytes, STGM_READWRITE | STGM_SHARE_EXCLUSIVE | STGM_CREATE, 0, out storage));

            foreach ((string name, byte[] data) in streams)
            {
                nint stream = nint.Zero;

                try
                {
                    Marshal.ThrowExceptionForHR(Slot<CreateStreamNative>(storage, SlotStorageCreateStream).Invoke(storage, name, STGM_READWRITE | STGM_SHARE_EXCLUSIVE | STGM_CREATE, 0, 0, out stream));

                    System.Runtime.InteropServices.ComTypes.IStream io = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(stream);

                    io.Write(data, data.Length, IntPtr.Zero);
                }
                finally
                {
                    if (stream != nint.Zero)
                    {
                        Marshal.Release(stream);
                    }
                }
            }

            Marshal.ThrowExceptionForHR(Slot<CommitNative>(storage, SlotCommit).Invoke(storage, 0));
            Marshal.Release(storage);
            storage = nint.Zero;

            return ReadLockBytes(lockBytes);
        }
        finally
        {
            if (storage != nint.Zero)
            {
                Marshal.Release(storage);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }
        }
    }

    /// <summary>
    /// The bytes of one named stream in a storage blob, or null when
    /// the blob carries none by that name (or is not a compound file).
    /// </summary>
    public static byte[]? ReadStorageStream(byte[] data, string name)
    {
        if (data.Length == 0)
        {
            return null;
        }

        nint global = nint.Zero;
        nint lockBytes = nint.Zero;
        nint storage = nint.Zero;
        nint stream = nint.Zero;

        try
        {
            global = GlobalAlloc(GMEM_MOVEABLE, (nuint)data.Length);

            nint pointer = GlobalLock(global);

            Marshal.Copy(data, 0, pointer, data.Length);
            GlobalUnlock(global);

            Marshal.ThrowExceptionForHR(CreateILockBytesOnHGlobal(global, true, out lockBytes));

            global = nint.Zero;

            Marshal.ThrowExceptionForHR(StgOpenStorageOnILockBytes(lockBytes, nint.Zero, STGM_READ | STGM_READWRITE | STGM_SHARE_EXCLUSIVE, nint.Zero, 0, out storage));

            if (Slot<OpenStreamNative>(storage, SlotStorageOpenStream).Invoke(storage, name, nint.Zero, STGM_SHARE_EXCLUSIVE, 0, out stream) < 0 || stream == nint.Zero)
            {
                return null;
            }

            System.Runtime.InteropServices.ComTypes.IStream io = (System.Runtime.InteropServices.ComTypes.IStream)Marshal.GetObjectForIUnknown(stream);

            using MemoryStream destination = new();

            byte[] chunk = new byte[8192];
            nint countPtr = Marshal.AllocHGlobal(sizeof(int));

            try
            {
                for (; ;)
                {
                    io.Read(chunk, chunk.Length, countPtr);

                    int read = Marshal.ReadInt32(countPtr);

                    if (read <= 0)
                    {
                        break;
                    }

                    destination.Write(chunk, 0, read);

                    if (read < chunk.Length)
                    {
                        break;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(countPtr);
            }

            return destination.ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"SnapInPersistence: reading stream '{name}' from a storage failed: {ex.Message}");

            return null;
        }
        finally
        {
            if (stream != nint.Zero)
            {
                Marshal.Release(stream);
            }

            if (storage != nint.Zero)
            {
                Marshal.Release(storage);
            }

            if (lockBytes != nint.Zero)
            {
                Marshal.Release(lockBytes);
            }

            if (global != nint.Zero)
            {
                GlobalFree(global);
            }
        }
    }

    /// <summary>Reads back an in-memory lock-bytes' compound file - committed already by the caller.</summary>
    private static byte[] ReadLockBytes(nint lockBytes)
    {
        System.Runtime.InteropServices.ComTypes.STATSTG status;

        Slot<StatNative>(lockBytes, SlotStat).Invoke(lockBytes, out status, STATFLAG_NONAME);

        Marshal.ThrowExceptionForHR(GetHGlobalFromILockBytes(lockBytes, out nint global));

        byte[] blob = new byte[status.cbSize];
        nint pointer = GlobalLock(global);

        try
        {
            Marshal.Copy(pointer, blob, 0, blob.Length);
        }
        finally
        {
            GlobalUnlock(global);
        }

        return blob;
    }

    /// <summary>
    /// <c>IStorage::Commit</c>'s native shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CommitNative(nint self, int grfCommitFlags);

    /// <summary>
    /// <c>IStorage::CopyTo</c>'s native shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CopyToNative(nint self, int ciidExclude, nint rgiidExclude, nint snbExclude, nint pstgDest);

    /// <summary>
    /// <c>IStorage::CreateStream</c>'s native shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateStreamNative(nint self, [MarshalAs(UnmanagedType.LPWStr)] string name, uint grfMode, uint reserved1, uint reserved2, out nint stream);

    /// <summary>
    /// IPersistStorage, for snap-ins and controls that persist to a
    /// storage rather than a stream.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("0000010A-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPersistStorage
    {
        void GetClassID(out Guid pClassID);
        [PreserveSig]
        int IsDirty();
        [PreserveSig]
        int InitNew(nint pStg);
        [PreserveSig]
        int Load(nint pStg);
        [PreserveSig]
        int Save(nint pStgSave, [MarshalAs(UnmanagedType.Bool)] bool fSameAsLoad);
        [PreserveSig]
        int SaveCompleted(nint pStgNew);
        [PreserveSig]
        int HandsOffStorage();
    }

    /// <summary>
    /// IPersistStreamInit, declared here for controls that offer it.
    /// </summary>
    [ComImport]
    [Guid("7FD52380-4E07-101B-AE2D-08002B2EC713")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistStreamInitMethods
    {
        void GetClassID(out Guid pClassID);
        [PreserveSig]
        int IsDirty();
        [PreserveSig]
        int Load(nint pStm);
        [PreserveSig]
        int Save(nint pStm, [MarshalAs(UnmanagedType.Bool)] bool fClearDirty);
        [PreserveSig]
        int GetSizeMax(out long pcbSize);
        [PreserveSig]
        int InitNew();
    }

    /// <summary>
    /// IPersistStream itself
    /// (<see href="https://learn.microsoft.com/en-us/windows/win32/api/objidl/nn-objidl-ipersiststream">IPersistStream</see>),
    /// shaped exactly like <see cref="IPersistStreamInitMethods"/> minus
    /// <c>InitNew</c>, for a control that offers it.
    /// </summary>
    [ComImport]
    [Guid("00000109-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistStreamMethods
    {
        void GetClassID(out Guid pClassID);
        [PreserveSig]
        int IsDirty();
        [PreserveSig]
        int Load(nint pStm);
        [PreserveSig]
        int Save(nint pStm, [MarshalAs(UnmanagedType.Bool)] bool fClearDirty);
        [PreserveSig]
        int GetSizeMax(out long pcbSize);
    }

    /// <summary>
    /// <c>IStorage::OpenStream</c>'s native shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int OpenStreamNative(nint self, [MarshalAs(UnmanagedType.LPWStr)] string name, nint reserved1, uint grfMode, uint reserved2, out nint stream);

    /// <summary>
    /// The <c>Load</c> method (vtable slot 5) of <c>IPersistStream</c>
    /// and <c>IPersistStreamInit</c>.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PersistLoadNative(nint @this, nint pStm);

    /// <summary>
    /// The <c>Save</c> method (vtable slot 6) of <c>IPersistStream</c>
    /// and <c>IPersistStreamInit</c>.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PersistSaveNative(nint @this, nint pStm, [MarshalAs(UnmanagedType.Bool)] bool fClearDirty);

    /// <summary>
    /// Outcome of one raw <c>Load</c> call, for the two-interface
    /// dispatch <see cref="TryLoad"/> runs.
    /// </summary>
    private enum RawLoadResult
    {
        NotFound,

        Failed,

        Succeeded,
    }

    /// <summary>
    /// <c>ILockBytes::Stat</c>'s native shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int StatNative(nint self, out System.Runtime.InteropServices.ComTypes.STATSTG statstg, int grfStatFlag);
}
