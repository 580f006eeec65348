using RENDAREN.MMC.Interop;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Queue coalescing scope-item refresh notifications.
/// Repeated requests for the same item collapse into a single refresh. Notifications are only
/// queued here; they are delivered on a later pass, scheduled through the supplied delegates.
/// </summary>
internal sealed class ScopeUpdateQueue : IDisposable
{
    private readonly Func<Action, bool> post;
    private readonly Action<object> refresh;
    private readonly object gate = new();
    private readonly HashSet<object> pending = new(ReferenceEqualityComparer.Instance);
    private bool scheduled;
    private bool disposed;

    /// <summary>
    /// Suspends delivery while paused; resuming flushes anything queued meanwhile.
    /// </summary>
    private int paused;

    /// <param name="post">
    /// Schedules the refresh (for example <c>Control.BeginInvoke</c>): returns <c>true</c> once
    /// the callback has been accepted and will run, <c>false</c> when it will never run. When
    /// the callback is refused, <c>scheduled</c> is reset so a later <see cref="Enqueue"/> can
    /// schedule again.
    /// </param>
    /// <param name="refresh">Refreshes the given item.</param>
    public ScopeUpdateQueue(Func<Action, bool> post, Action<object> refresh)
    {
        this.post = post;
        this.refresh = refresh;
    }

    /// <summary>Suspends coalesced refresh delivery until the returned lease is disposed.</summary>
    internal IDisposable Pause()
    {
        lock (gate)
            paused++;
        return new PauseLease(this);
    }

    /// <summary>
    /// Requests a coalesced <see cref="refresh"/> of <paramref name="instance"/>. A repeat while
    /// a refresh is already queued collapses into the one delivery.
    /// </summary>
    internal void Enqueue(object instance)
    {
        lock (gate)
        {
            if (disposed)
                return;
            pending.Add(instance);
        }
        Resume();
    }

    /// <summary>Resumes refresh delivery, scheduling notifications queued while paused.</summary>
    internal void Resume()
    {
        lock (gate)
        {
            if (disposed || paused != 0 || scheduled || pending.Count == 0)
                return;
            scheduled = true;
        }
        if (!post(() => Drain()))
            lock (gate)
                scheduled = false;
    }

    private void Drain()
    {
        object[] batch;
        lock (gate)
        {
            if (disposed)
                return;
            if (paused != 0)
            {
                // Re-scheduled by Resume once the last pause ends; never delivered while paused.
                scheduled = false;
                return;
            }
            batch = pending.ToArray();
            pending.Clear();
            scheduled = false;
        }
        foreach (object instance in batch)
        {
            // Checked per item: once disposed mid-batch, further items must not run.
            lock (gate)
            {
                if (disposed)
                    break;
            }
            refresh(instance);
        }
    }

    /// <summary>
    /// <c>Interlocked.Exchange</c>-guarded decrement: the lease may be disposed more than once,
    /// and atomicity keeps it decrementing and running <c>Resume</c> exactly once.
    /// </summary>
    private sealed class PauseLease(ScopeUpdateQueue owner) : IDisposable
    {
        private ScopeUpdateQueue? queue = owner;

        public void Dispose()
        {
            ScopeUpdateQueue? owner = Interlocked.Exchange(ref queue, null);
            if (owner == null)
                return;
            lock (owner.gate)
                owner.paused--;
            owner.Resume();
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            pending.Clear();
        }
    }
}
