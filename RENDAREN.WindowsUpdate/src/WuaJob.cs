/*
 * Receives Windows Update Agent callbacks for search, download and install jobs, exposing
 * completion as one awaitable task and forwarding current-update progress percentages to an
 * optional delegate. Any completion callback finishes the task, while progress callbacks only
 * report.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RENDAREN.WindowsUpdate;

/// <summary>Combined Windows Update Agent async callbacks with progress and completion tracking.</summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None)]
internal sealed class WuaJob : ISearchCompletedCallback, IDownloadProgressChangedCallback, IDownloadCompletedCallback, IInstallationProgressChangedCallback, IInstallationCompletedCallback
{
    private readonly TaskCompletionSource completed;
    private readonly Action<int>? progress;

    public WuaJob(Action<int>? percent = null)
    {
        progress = percent;
        // Continuations run asynchronously, so awaiting code does not execute inline on the COM
        // callback thread.
        completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public Task Completed => completed.Task;

    /// <summary>
    /// TrySetResult ignores a second completion instead of throwing.
    /// </summary>
    void ISearchCompletedCallback.Invoke(object job, object args) => completed.TrySetResult();
    void IDownloadCompletedCallback.Invoke(object job, object args) => completed.TrySetResult();
    void IInstallationCompletedCallback.Invoke(object job, object args) => completed.TrySetResult();
    void IDownloadProgressChangedCallback.Invoke(object job, object args) => Report(args);
    void IInstallationProgressChangedCallback.Invoke(object job, object args) => Report(args);

    private void Report(object args)
    {
        if (progress is null)
        {
            return;
        }
        try
        {
            // Late binding reads Progress.CurrentUpdatePercentComplete. Only COMException is
            // swallowed, so other failures, such as a binder error, still propagate.
            dynamic value = args;
            progress((int)value.Progress.CurrentUpdatePercentComplete);
        }
        catch (COMException)
        {
            // A failed progress read must not break the WUA operation.
        }
    }
}
