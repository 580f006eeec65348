/*
 * Registers an ETW provider with the native event API, keeps the enable state the native side
 * reports through a callback, and writes events only when that state admits their level and
 * keywords. The constructor registers and stores the handle. OnEnabled may then change the level,
 * keyword masks and enabled flag at any time, and every write path checks them through IsEnabled.
 * Payload writes turn each object into a block of bytes in unmanaged memory, fill a table of
 * 16-byte descriptors pointing at those blocks, call EventWrite or EventWriteTransfer, and free
 * every block afterwards. Release zeroes the handle once, whether it is reached from Dispose or
 * from the finalizer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace RENDAREN.App.Hosting;

public class LegacyEventProvider : IDisposable
{
    [DllImport("advapi32.dll", ExactSpelling = true)] private static extern uint EventRegister(ref Guid id, EnableCallback callback, nint context, out ulong handle);
    [DllImport("advapi32.dll", ExactSpelling = true)] private static extern uint EventUnregister(ulong handle);
    [DllImport("advapi32.dll", ExactSpelling = true)] private static extern uint EventWrite(ulong handle, ref LegacyEventDescriptor descriptor, uint count, nint data);
    [DllImport("advapi32.dll", ExactSpelling = true)] private static extern uint EventWriteTransfer(ulong handle, ref LegacyEventDescriptor descriptor, ref Guid activity, ref Guid related, uint count, nint data);
    [DllImport("advapi32.dll", ExactSpelling = true)] private static extern uint EventActivityIdControl(uint control, ref Guid id);
    /// <summary>
    /// Holds the delegate passed to EventRegister so it stays reachable while native code may call
    /// it; Release keeps it alive until after unregistering.
    /// </summary>
    private readonly EnableCallback callback;
    private ulong handle;
    /// <summary>
    /// Volatile because OnEnabled may run on a native thread while writers read the flag.
    /// </summary>
    private volatile bool enabled;
    private byte level;
    private long anyKeywords, allKeywords;

    public LegacyEventProvider(Guid providerId)
    {
        callback = OnEnabled;
        uint result = EventRegister(ref providerId, callback, 0, out handle);
        // A nonzero status from registration becomes a Win32Exception, so a constructed instance
        // always holds a registered handle.
        if (result != 0) throw new Win32Exception(unchecked((int)result));
    }

    private void OnEnabled(ref Guid source, int enable, byte eventLevel, long any, long all, nint filter, nint context)
    {
        level = eventLevel;
        anyKeywords = any;
        allKeywords = all;
        enabled = enable != 0;
    }

    public bool IsEnabled() => enabled && Volatile.Read(ref handle) != 0;
    /// <summary>
    /// Level 0 admits every level, and keywords 0 skip keyword matching. Otherwise the event needs
    /// at least one bit in common with anyKeywords and every bit of allKeywords. With any 0x3 and
    /// all 0x1, keywords 0x2 passes the first test but fails the second, so the event is filtered
    /// out.
    /// </summary>
    public bool IsEnabled(byte eventLevel, long keywords) => IsEnabled() && (level == 0 || eventLevel <= level) && (keywords == 0 || ((keywords & anyKeywords) != 0 && (keywords & allKeywords) == allKeywords));

    public bool WriteEvent(ref LegacyEventDescriptor descriptor, int count, nint data)
    {
        // The caller supplies a ready descriptor table at data holding count entries, with count
        // at most 128.
        if (count is < 0 or > 128) throw new ArgumentOutOfRangeException(nameof(count));
        if (count != 0 && data == 0) throw new ArgumentNullException(nameof(data));
        // A filtered-out event counts as success; otherwise the result is true only when the
        // native call returns status 0.
        return !IsEnabled(descriptor.Level, descriptor.Keywords) || EventWrite(Volatile.Read(ref handle), ref descriptor, (uint)count, data) == 0;
    }

    public bool WriteEvent(ref LegacyEventDescriptor descriptor, string message) => WritePayload(ref descriptor, null, new object[] { message });
    public bool WriteTransferEvent(ref LegacyEventDescriptor descriptor, Guid relatedActivity, params object[] payload) => WritePayload(ref descriptor, relatedActivity, payload);

    private bool WritePayload(ref LegacyEventDescriptor descriptor, Guid? related, object[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Same 128-entry ceiling as the raw overload; it is checked before the enable test, so an
        // oversize payload throws even when nothing would be written.
        if (payload.Length > 128) throw new ArgumentOutOfRangeException(nameof(payload));
        if (!IsEnabled(descriptor.Level, descriptor.Keywords)) return true;
        // Tracks every unmanaged block, including the descriptor table, so the finally clause
        // frees them all whatever throws.
        var allocations = new List<nint>();
        try
        {
            // Each EventData entry is 16 bytes: an 8-byte pointer followed by two 4-byte fields.
            nint descriptors = payload.Length == 0 ? 0 : Marshal.AllocHGlobal(payload.Length * 16);
            if (descriptors != 0) allocations.Add(descriptors);
            for (int i = 0; i < payload.Length; i++)
            {
                // Numbers are copied in BitConverter's byte order, bool widens to a 4-byte 0 or 1,
                // and Guid uses its ToByteArray layout. Anything else, null included, becomes a
                // null-terminated UTF-16 string, so null yields only the 2-byte terminator.
                var bytes = payload[i] switch
                {
                    byte value => new[] { value },
                    sbyte value => new[] { unchecked((byte)value) },
                    short value => BitConverter.GetBytes(value),
                    ushort value => BitConverter.GetBytes(value),
                    int value => BitConverter.GetBytes(value),
                    uint value => BitConverter.GetBytes(value),
                    long value => BitConverter.GetBytes(value),
                    ulong value => BitConverter.GetBytes(value),
                    float value => BitConverter.GetBytes(value),
                    double value => BitConverter.GetBytes(value),
                    bool value => BitConverter.GetBytes(value ? 1 : 0),
                    Guid value => value.ToByteArray(),
                    _ => Encoding.Unicode.GetBytes((payload[i]?.ToString() ?? "") + "\0")
                };
                var pointer = Marshal.AllocHGlobal(bytes.Length);
                allocations.Add(pointer);
                Marshal.Copy(bytes, 0, pointer, bytes.Length);
                var item = new EventData { Pointer = unchecked((ulong)pointer), Size = (uint)bytes.Length };
                // Writes descriptor i at byte offset i*16 in the table; false because the slot
                // holds no earlier struct to release.
                Marshal.StructureToPtr(item, descriptors + (i * 16), false);
            }
            if (related is Guid relatedActivity)
            {
                // The current activity comes from the correlation manager, which SetActivityId
                // keeps in step with the native thread activity ID.
                Guid activity = Trace.CorrelationManager.ActivityId;
                return EventWriteTransfer(handle, ref descriptor, ref activity, ref relatedActivity, (uint)payload.Length, descriptors) == 0;
            }
            return EventWrite(handle, ref descriptor, (uint)payload.Length, descriptors) == 0;
        }
        finally { foreach (var pointer in allocations) Marshal.FreeHGlobal(pointer); }
    }

    // Activity IDs are thread-affine.
    public static Guid CreateActivityId()
    {
        Guid id = default;
        // Status is checked the same way as in registration; the new ID is returned without
        // becoming the thread's current activity.
        uint result = EventActivityIdControl(3, ref id);
        if (result != 0) throw new Win32Exception(unchecked((int)result));
        return id;
    }

    public static void SetActivityId(ref Guid id)
    {
        uint result = EventActivityIdControl(2, ref id);
        if (result != 0) throw new Win32Exception(unchecked((int)result));
        // Mirrors the ID into the correlation manager so WriteTransferEvent picks it up on this
        // thread.
        Trace.CorrelationManager.ActivityId = id;
    }

    public void Dispose() { Release(); GC.SuppressFinalize(this); }
    ~LegacyEventProvider() => Release();
    private void Release()
    {
        // Exchange makes the zeroing atomic, so only the first caller, Dispose or the finalizer,
        // unregisters; afterwards IsEnabled reports false because the handle is 0.
        var unregister = Interlocked.Exchange(ref handle, 0);
        enabled = false;
        if (unregister != 0) EventUnregister(unregister);
        GC.KeepAlive(callback);
    }

    /// <summary>
    /// Sequential layout matches the 16-byte descriptor that the native write functions read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct EventData { internal ulong Pointer; internal uint Size, Reserved; }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void EnableCallback(ref Guid source, int enabled, byte level, long any, long all, nint filter, nint context);
}
