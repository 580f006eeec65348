/*
 * Adapts SynchronizationContext onto the session queue: Post enqueues the callback, and Send runs
 * it inline on the UI thread or otherwise blocks until it completes. CreateCopy returns this same
 * instance, since the context holds only its session.
 */
using System.Threading;

namespace TextForms.Interop;

internal sealed class TextFormsSynchronizationContext : SynchronizationContext
{
    private readonly TerminalSession _session;

    public TextFormsSynchronizationContext(TerminalSession session) => _session = session;

    public override void Post(SendOrPostCallback d, object? state) =>
        _session.Post(() => { d(state); return null; }, queued: true);

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (_session.IsUiThread) d(state);
        else _session.Post(() => { d(state); return null; }, queued: false).GetAwaiter().GetResult();
    }

    public override SynchronizationContext CreateCopy() => this;
}
