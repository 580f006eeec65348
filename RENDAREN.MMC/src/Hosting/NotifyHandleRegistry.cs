/*
 * Maps property-sheet notify handles to the targets that receive their change notifications. Every
 * access locks the dictionary itself, so registration, removal and lookup from different threads
 * never interleave.
 */
using RENDAREN.MMC.Interop;

namespace RENDAREN.MMC.Hosting;

/// <summary>The property-sheet notify handles the console handed out, each mapped to the session it reports to.</summary>
internal sealed class NotifyHandleRegistry
{
    private readonly Dictionary<IntPtr, IPropertyChangeTarget> _targets = [];

    public void Register(IntPtr handle, IPropertyChangeTarget target) { lock (_targets) _targets[handle] = target; }

    public void Unregister(IEnumerable<IntPtr> handles) { lock (_targets) foreach (var h in handles) _targets.Remove(h); }

    public void UnregisterOwner(object owner)
    {
        // The matching keys are copied into a list before removal because a dictionary cannot be
        // changed while it is enumerated. Owners match by reference, not Equals.
        lock (_targets)
            foreach (var h in _targets.Where(p => ReferenceEquals(p.Value.Owner, owner)).Select(p => p.Key).ToList())
                _targets.Remove(h);
    }

    public bool TryGet(IntPtr handle, out IPropertyChangeTarget? target) { lock (_targets) return _targets.TryGetValue(handle, out target); }
}
