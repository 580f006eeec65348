/*
 * A dedicated STA thread runs a WinForms message loop, and other threads hand it work through a
 * hidden control whose handle lives on that thread. Call waits a bounded time for a result and
 * otherwise returns the caller's fallback. Post and Retire queue work without waiting, while
 * Invoke and TryInvoke wait fully or up to a limit. The flags _disposed, _abandoned and
 * _pendingMetadata decide which requests are still accepted, and queued work checks them again
 * when it runs. When the loop ends, owned cleanups run, the CBT hook is removed and Stopped
 * completes.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using RENDAREN.UI.WinForms;
using RENDAREN.MMC.Native;
using RENDAREN.MMC.Theming;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One STA hosting thread with its own message loop. Work for the views hosted on it
/// is marshalled through this thread. A call that does not finish in time falls back
/// to the caller's result, and by default the worker is then abandoned, so a blocked
/// plug-in cannot take the cpsmmc process down.
/// </summary>
internal sealed class FxWorkerThread : IDisposable
{
    /// <summary>
    /// Win32 values: the CBT hook type passed to SetWindowsHookEx, and the activation code that
    /// OnCbt reacts to.
    /// </summary>
    private const int WH_CBT = 5;
    private const int HCBT_ACTIVATE = 5;

    private readonly Thread _thread;
    /// <summary>
    /// Set by Run once the marshalling control has a handle; the constructor waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new();
    /// <summary>
    /// Completed in Run's finally; asynchronous continuations keep awaiters from running on the
    /// dying worker thread.
    /// </summary>
    private readonly TaskCompletionSource _stopped =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Updated every 250 ms by a timer on the loop, so it stops moving while the thread is blocked;
    /// Call's responsive wait measures its limit from this tick.
    /// </summary>
    private long _lastPulse = Environment.TickCount64;
    private Control? _marshal;
    private bool _disposed;
    /// <summary>
    /// An int rather than a bool so that Interlocked.Exchange lets only the first Abandon act.
    /// </summary>
    private int _abandoned;
    /// <summary>
    /// Counts Calls made with abandonOnTimeout false that gave up before their query finished;
    /// while it is nonzero, Post and further such Calls are refused.
    /// </summary>
    private int _pendingMetadata;
    private int _disposeRequested;
    /// <summary>
    /// Cleanups registered through Own, keyed by a fresh Guid so that identical actions each get
    /// their own entry; any still present run when the loop ends.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Action> _ownedCleanup = new();

    public FxWorkerThread(string name)
    {
        // A background thread, so a worker stuck in native code does not keep the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        // The apartment must be set before Start; ActiveX hosting needs STA.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Blocks until Run has created the marshalling handle, so Enqueue can use _marshal as soon
        // as the constructor returns.
        _ready.Wait();
    }

    private void Run()
    {
        using (NativeMessageBoxTheme.AttachCurrentThread(() => AppTheme.Context.Current))
        {
            // Exceptions on the loop go to ThreadException and are traced, instead of ending
            // Application.Run.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
                SnapInDiagnostics.Trace($"FxWorkerThread '{Thread.CurrentThread.Name}': " +
                                        $"unhandled exception on message loop: {e.Exception.GetType().Name}: " +
                                        $"{e.Exception.Message}\n{e.Exception.StackTrace}");
            _marshal = new Control();
            // Reading Handle creates the window on this thread, which binds every later
            // BeginInvoke and Invoke to this thread.
            _ = _marshal.Handle;
            // The timer fires only while some message loop on this thread pumps, including modal
            // dialog loops.
            using var pulse = new System.Windows.Forms.Timer { Interval = 250 };
            pulse.Tick += (_, _) => Volatile.Write(ref _lastPulse, Environment.TickCount64);
            pulse.Start();
            _ready.Set();
            try
            {
                // Runs without a form until Dispose posts Application.ExitThread.
                Application.Run();
            }
            catch (Exception ex)
            {
                SnapInDiagnostics.Trace($"FxWorkerThread '{Thread.CurrentThread.Name}': " +
                                        $"Application.Run() itself threw: {ex.GetType().Name}: " +
                                        $"{ex.Message}\n{ex.StackTrace}");
            }
            finally
            {
                // Stops the worker from accepting work before the cleanup, so any later request
                // returns its fallback at once.
                Abandon();
                foreach (Action cleanup in _ownedCleanup.Values)
                {
                    // Each cleanup is isolated, so one that throws does not stop the rest.
                    try { cleanup(); }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    { SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': " +
                                              $"owned cleanup failed: {ex}"); }
                }
                _ownedCleanup.Clear();
                if (_cbtHook != IntPtr.Zero)
                {
                    // The hook is removed on the thread that installed it.
                    Win32.UnhookWindowsHookEx(_cbtHook);
                    _cbtHook = IntPtr.Zero;
                }
                try
                {
                    _dialogOwner?.DestroyHandle();
                    _marshal.Dispose();
                    _ready.Dispose();
                }
                finally
                {
                    // Completed in a finally, so Stopped still completes if destroying the handles
                    // throws.
                    _stopped.TrySetResult();
                }
            }
        }
    }

    internal bool MetadataPending => Volatile.Read(ref _pendingMetadata) != 0;
    /// <summary>
    /// The returned lease removes the entry when disposed, so the cleanup no longer runs when the
    /// loop ends.
    /// </summary>
    internal IDisposable Own(Action cleanup)
    {
        Guid id = Guid.NewGuid();
        _ownedCleanup[id] = cleanup;
        return new CleanupLease(_ownedCleanup, id);
    }
    internal Task Stopped => _stopped.Task;
    internal bool AcceptsCalls => !Volatile.Read(ref _disposed) &&
                                  Volatile.Read(ref _abandoned) == 0;
    /// <summary>
    /// Only the first caller reaches FxPropertySheet.RetireFor; later calls do nothing.
    /// </summary>
    internal void Abandon()
    {
        if (Interlocked.Exchange(ref _abandoned, 1) == 0)
            FxPropertySheet.RetireFor(this);
    }

    /// <summary>
    /// Queues the query and waits; it returns the query's value if it finishes in time, and the
    /// fallback otherwise. A value that arrives too late, or that is produced after the worker
    /// stops accepting calls, goes to discard instead.
    /// </summary>
    internal T Call<T>(Func<T> query, T fallback,
        Action<T>? discard = null, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default,
        bool responsiveWait = false, bool abandonOnTimeout = true,
        [CallerMemberName] string caller = "")
    {
        // An already-cancelled token abandons the whole worker before anything is queued.
        if (cancellationToken.IsCancellationRequested)
        {
            Abandon();
            return fallback;
        }
        // A non-abandoning call is refused while an earlier one is still pending, so it does not
        // queue behind a stuck query.
        if (!AcceptsCalls || (!abandonOnTimeout && MetadataPending))
            return fallback;
        // On the worker itself the query runs inline, because waiting on its own queue would
        // deadlock.
        if (IsOnThisThread)
            return query();

        // The gate guards result, finished, abandoned and pendingMetadata, which the queued lambda
        // and the waiting caller both read and write.
        object gate = new();
        var done = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        T result = fallback;
        bool finished = false;
        bool abandoned = false;
        bool pendingMetadata = false;

        bool enqueued = Enqueue(() =>
        {
            T late = fallback;
            // If the query throws, late keeps the fallback after the exception is traced.
            try { if (AcceptsCalls) late = query(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': " +
                                      $"host query failed: {ex}"); }
            bool discardLate;
            lock (gate)
            {
                // Once the caller has given up, or the worker has stopped accepting calls, the
                // value is not published and goes to discard.
                discardLate = abandoned || !AcceptsCalls;
                if (!discardLate)
                    result = late;
                finished = true;
                // If the caller counted this call as pending, finishing it lowers the count and
                // unblocks Post.
                if (pendingMetadata)
                {
                    Interlocked.Decrement(ref _pendingMetadata);
                    pendingMetadata = false;
                }
            }
            if (discardLate && discard is not null)
            {
                try { discard(late); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': " +
                                          $"late-result cleanup failed: {ex}"); }
            }
            done.TrySetResult(true);
        });
        // If queuing fails because the control was disposed, the caller gets the fallback.
        if (!enqueued)
            return fallback;

        TimeSpan limit = timeout ?? TimeSpan.FromSeconds(5);
        // Polls in 50 ms slices so cancellation is noticed. With responsiveWait, the limit is
        // measured from the last timer tick. For example, with a 5 s limit, a query showing a
        // modal dialog for 30 s keeps the wait alive because the dialog pumps the timer, while a
        // thread blocked in native code times out 5 s after its last tick.
        if (responsiveWait || cancellationToken.CanBeCanceled)
        {
            long started = Environment.TickCount64;
            while (!done.Task.Wait(TimeSpan.FromMilliseconds(50)))
            {
                long last = responsiveWait
                    ? Volatile.Read(ref _lastPulse) : started;
                if (cancellationToken.IsCancellationRequested ||
                    (limit != Timeout.InfiniteTimeSpan &&
                     Environment.TickCount64 - last >= limit.TotalMilliseconds))
                    break;
            }
        }
        else
        {
            // The outcome of the wait is ignored; finished, read under the gate, decides the
            // result.
            done.Task.Wait(limit);
        }
        bool retireLate;
        lock (gate)
        {
            // A query that threw still counts as finished, and returns the fallback.
            if (finished && !cancellationToken.IsCancellationRequested)
                return result;
            // A query that finished while the call was being cancelled has already stored its
            // value in result; that value is handed to discard on the worker.
            retireLate = finished && discard is not null;
            // Tells a still-running query to send its value to discard instead of storing it.
            abandoned = true;
            // A timeout or cancellation abandons the worker; otherwise an unfinished query is
            // counted as pending until it completes.
            if (abandonOnTimeout || cancellationToken.IsCancellationRequested)
            {
                Abandon();
            }
            else if (!finished)
            {
                pendingMetadata = true;
                Interlocked.Increment(ref _pendingMetadata);
            }
        }
        if (retireLate)
            Retire(() => discard!(result));
        string reason = cancellationToken.IsCancellationRequested
            ? "cancelled" : "timed out";
        SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': {caller} {reason}; " +
            (AcceptsCalls ? "late metadata result discarded; session remains active."
                : "session abandoned, further requests and callbacks rejected."));
        return fallback;
    }

    /// <summary>
    /// Acceptance is checked when the action is queued and again when it runs, since the state can
    /// change in between.
    /// </summary>
    internal bool Post(Action action) => AcceptsCalls && !MetadataPending &&
        Enqueue(() =>
        {
            if (!AcceptsCalls || MetadataPending)
                return;
            try { action(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': " +
                                      $"posted action failed: {ex}"); }
        });

    /// <summary>Queues COM/form destruction behind any native call on this worker,
    /// without ever blocking the shell's UI or making the destroyer wait.</summary>
    internal bool Retire(Action cleanup) =>
        !Volatile.Read(ref _disposed) && Enqueue(() =>
        {
            try { cleanup(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': " +
                                      $"retired view cleanup failed: {ex}"); }
        });

    /// <summary>
    /// Returns false instead of throwing when the control is disposed or its handle is gone.
    /// </summary>
    private bool Enqueue(Action action)
    {
        try
        {
            _marshal!.BeginInvoke(action);
            return true;
        }
        catch (ObjectDisposedException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    public IntPtr Handle => _marshal!.Handle;

    /// <summary>The host window's bounds in screen coordinates. The hidden dialog owner
    /// is moved onto them, so dialogs of this worker open over the host.</summary>
    public static Rectangle HostWindowBounds { get; set; }

    private NativeWindow? _dialogOwner;
    /// <summary>
    /// Kept in a field so the delegate is not collected while the native hook still points at it.
    /// </summary>
    private Win32.HookProc? _cbtHookProc;
    /// <summary>
    /// Handles already fitted; an entry is removed when its window is destroyed, so a reused handle
    /// value gets fitted again.
    /// </summary>
    private readonly HashSet<IntPtr> _fittedDialogs = new();
    private IntPtr _cbtHook;

    /// <summary>The window that modal dialogs for this worker belong to. It is on this very
    /// thread and never shown, so any dialog owned by it shares a thread with the plug-in
    /// control, and one OCX can never block the rest of the shell.</summary>
    public IntPtr GetDialogOwner()
    {
        // Created on first use; the window and the thread hook belong to whichever thread makes
        // that first call.
        if (_dialogOwner is null)
        {
            _dialogOwner = new NativeWindow();
            _dialogOwner.CreateHandle(new CreateParams
            {
                Style = unchecked((int)0x80000000),
                ExStyle = Win32.WS_EX_TOOLWINDOW,
                Caption = "RENDAREN.MMC FX dialog owner"
            });
            InstallDialogHook();
        }
        // Moves the hidden owner onto the host on every call, so dialogs positioned relative to
        // their owner appear over the host; empty bounds leave the owner where it is.
        var fit = HostWindowBounds;
        if (!fit.IsEmpty)
            Win32.MoveHidden(_dialogOwner.Handle, fit);
        return _dialogOwner.Handle;
    }

    private void InstallDialogHook()
    {
        _cbtHookProc = OnCbt;
        // A hook for this thread only, so no module handle is passed.
        _cbtHook = Win32.SetWindowsHookEx(WH_CBT, _cbtHookProc, IntPtr.Zero, Win32.GetCurrentThreadId());
        if (_cbtHook == IntPtr.Zero)
            SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': SetWindowsHookEx(WH_CBT) failed " +
                                    $"({Marshal.GetLastWin32Error()}) - FX dialogs are not fitted.");
    }

    /// <summary>
    /// Fits each dialog owned by the dialog owner when it is activated, and once more
    /// after the activation has been processed.
    /// </summary>
    private nint OnCbt(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code == Win32.HCBT_DESTROYWND)
            {
                _fittedDialogs.Remove(wParam);
            }
            else if (code == HCBT_ACTIVATE && _dialogOwner is not null &&
                     Win32.GetWindow(wParam, Win32.GW_OWNER) == _dialogOwner.Handle)
            {
                // Only WinForms forms owned by the dialog owner are fitted, and only on their
                // first activation.
                if (Control.FromHandle(wParam) is Form form && _fittedDialogs.Add(wParam))
                {
                    FitDialog(form);
                    // Fits again once the activation's queued messages have been handled, in case
                    // the layout changed in the meantime.
                    _marshal!.BeginInvoke(() =>
                    {
                        if (!form.IsDisposed)
                            FitDialog(form);
                    });
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': " +
                                    $"dialog hook failed: {ex.GetType().Name}: {ex.Message}");
        }
        // Always passes the event on, even after the hook code failed.
        return Win32.CallNextHookEx(_cbtHook, code, wParam, lParam);
    }

    /// <summary>
    /// Grows a dialog whose visible fill-docked content prefers more room than its client
    /// area, keeping it centred where it was and within its screen's working area.
    /// </summary>
    private static void FitDialog(Form form)
    {
        if (SnapInDiagnostics.IsTracing)
            TraceDialog(form);
        // Auto-sizing, maximized or minimized forms are left alone.
        if (form.AutoSize || form.WindowState != FormWindowState.Normal)
            return;
        // The widest/tallest of the form's own fill-docked containers.
        Size content = Size.Empty;
        // Only direct children are measured, not nested containers.
        foreach (Control child in form.Controls)
        {
            if (child.Visible && child.Dock == DockStyle.Fill)
            {
                Size preferred = child.PreferredSize;
                content = new Size(Math.Max(content.Width, preferred.Width),
                                   Math.Max(content.Height, preferred.Height));
            }
        }
        Size client = form.ClientSize;
        // The dialog only grows; a smaller preferred size never shrinks it.
        if (content.Width <= client.Width && content.Height <= client.Height)
            return;
        Rectangle bounds = form.Bounds;
        var center = new Point(bounds.Left + bounds.Width / 2,
                               bounds.Top + bounds.Height / 2);
        // Example: client 400x300 and content 520x280 give a client of 520x300. A 536x339 form
        // centred at (960,520) on a working area of 1920x1040 at the origin is then placed at
        // (692,351).
        form.ClientSize = new Size(Math.Max(client.Width, content.Width),
                                   Math.Max(client.Height, content.Height));
        Rectangle working = Screen.FromPoint(center).WorkingArea;
        // Capping the size to the working area keeps each Clamp minimum no greater than its
        // maximum.
        var size = new Size(Math.Min(form.Width, working.Width),
                            Math.Min(form.Height, working.Height));
        var location = new Point(
            Math.Clamp(center.X - size.Width / 2, working.Left, working.Right - size.Width),
            Math.Clamp(center.Y - size.Height / 2, working.Top, working.Bottom - size.Height));
        form.Bounds = new Rectangle(location, size);
        SnapInDiagnostics.Trace($"FxWorkerThread: fitted dialog '{form.Text}' from client " +
                                $"{client} to {form.ClientSize} (content prefers {content})");
    }

    private static void TraceDialog(Form form)
    {
        static void AppendChildren(System.Text.StringBuilder text, Control parent, int depth)
        {
            // Recursion stops below depth 4 to bound the size of the trace.
            if (depth > 4)
                return;
            foreach (Control child in parent.Controls)
            {
                text.Append($"\n{new string(' ', depth * 2)}{child.GetType().Name} '{child.Name}': " +
                            $"Dock={child.Dock}, Anchor={child.Anchor}, Bounds={child.Bounds}, " +
                            $"AutoSize={child.AutoSize}, PreferredSize={child.PreferredSize}, " +
                            $"MinimumSize={child.MinimumSize}, Visible={child.Visible}");
                AppendChildren(text, child, depth + 1);
            }
        }
        var text = new System.Text.StringBuilder();
        text.Append($"FxWorkerThread: dialog {form.GetType().FullName} '{form.Text}': " +
                    $"Size={form.Size}, ClientSize={form.ClientSize}, " +
                    $"MinimumSize={form.MinimumSize}, MaximumSize={form.MaximumSize}, ");
        text.Append($"AutoSize={form.AutoSize}/{form.AutoSizeMode}, " +
                    $"AutoScaleMode={form.AutoScaleMode}, AutoScaleDimensions={form.AutoScaleDimensions}, " +
                    $"CurrentAutoScaleDimensions={form.CurrentAutoScaleDimensions}, " +
                    $"Font={form.Font}, DeviceDpi={form.DeviceDpi}, " +
                    $"FormBorderStyle={form.FormBorderStyle}, StartPosition={form.StartPosition}, " +
                    $"PreferredSize={form.PreferredSize}");
        AppendChildren(text, form, 1);
        SnapInDiagnostics.Trace(text.ToString());
    }

    /// <summary>Runs <paramref name="func"/> on this worker's thread and returns its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        if (IsOnThisThread)
            return func();
        // Blocks until func has run on the worker.
        return (T)_marshal!.Invoke(func);
    }

    /// <summary>Runs <paramref name="action"/> on this worker's thread and waits for it.</summary>
    public void Invoke(Action action)
    {
        if (IsOnThisThread)
        {
            action();
            return;
        }
        _marshal!.Invoke(action);
    }

    /// <summary>
    /// Runs <paramref name="action"/> on this worker's thread, but waits for it to finish for at
    /// most <paramref name="timeout"/>. Returns true if it finished in time, false if it did not
    /// (in which case <paramref name="action"/> is still running - or will still run - on the
    /// worker thread; nothing about it is cancelled).
    /// </summary>
    public bool TryInvoke(Action action, TimeSpan timeout)
    {
        // On the worker it runs inline and returns true however long it takes.
        if (IsOnThisThread)
        {
            action();
            return true;
        }
        Control marshal = _marshal!;
        IAsyncResult result;
        try { result = marshal.BeginInvoke(action); }
        catch (ObjectDisposedException) { return false; }
        catch (InvalidOperationException) { return false; }

        if (!result.AsyncWaitHandle.WaitOne(timeout))
        {
            // The caller is no longer waiting, but EndInvoke is still owed once the action
            // finishes; a thread-pool wait completes it then.
            string? workerName = _thread.Name;
            RegisteredWaitHandle? registration = null;
            // A single thread-pool wait calls EndInvoke once the action completes and then
            // unregisters itself.
            registration = ThreadPool.RegisterWaitForSingleObject(
                result.AsyncWaitHandle,
                (_, _) =>
                {
                    try { marshal.EndInvoke(result); }
                    catch (Exception ex)
                    {
                        SnapInDiagnostics.Trace($"FxWorkerThread '{workerName}': a TryInvoke action " +
                            $"that had already timed out for its caller threw once it finally ran: " +
                            $"{ex.GetType().Name}: {ex.Message}");
                    }
                    finally { registration?.Unregister(null); }
                },
                state: null, millisecondsTimeOutInterval: Timeout.Infinite,
                executeOnlyOnce: true);
            return false;
        }

        // Only ObjectDisposedException is swallowed; an exception thrown by the action reaches the
        // caller.
        try { marshal.EndInvoke(result); }
        catch (ObjectDisposedException) { }
        return true;
    }

    public void Dispose()
    {
        // Only the first Dispose proceeds.
        if (Interlocked.Exchange(ref _disposeRequested, 1) != 0)
            return;
        // _disposed stops Retire, and Abandon stops Call and Post.
        Volatile.Write(ref _disposed, true);
        Abandon();
        // ExitThread ends Application.Run, which leads into Run's finally block.
        try { _marshal!.BeginInvoke(() => Application.ExitThread()); }
        catch (ObjectDisposedException) { /* the thread already exited */ }
        catch (InvalidOperationException) { /* handle not created / thread dying */ }
        // On the worker itself, joining would wait on its own thread; the loop exits after the
        // current message returns.
        if (IsOnThisThread)
            return;
        // The exit request above wakes an idle worker; one still in native code is
        // left to finish and exit rather than freezing cpsmmc.exe.
        if (!_thread.Join(TimeSpan.FromSeconds(5)))
            SnapInDiagnostics.Trace($"FxWorkerThread '{_thread.Name}': did not terminate within 5s; " +
                                    "resources retained until the worker actually exits.");
    }

    /// <summary>
    /// Compares managed thread ids to tell whether the caller is the worker.
    /// </summary>
    internal bool IsOnThisThread => Thread.CurrentThread.ManagedThreadId == _thread.ManagedThreadId;
    private sealed class CleanupLease : IDisposable
    {
        private ConcurrentDictionary<Guid, Action>? _entries;
        private readonly Guid _id;
        public CleanupLease(ConcurrentDictionary<Guid, Action> entries, Guid id)
        {
            _entries = entries;
            _id = id;
        }
        /// <summary>
        /// TryRemove makes a repeated Dispose, or one made after the loop cleared the table, a
        /// no-op.
        /// </summary>
        public void Dispose() => _entries!.TryRemove(_id, out _);
    }
}
