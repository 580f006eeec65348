/*
 * Repeats the task exchange until stop is cancelled. Each pass calls validate, and only when
 * enrolled and tasks.lock is free runs an exchange, whose returned seconds, at least 30, set the
 * next wait. When not enrolled or when the lock is held, it waits 60 s.
 */
using Microsoft.Extensions.Logging;

namespace RENDAREN.Collector;

/// <summary>The task loop: exchange with the server as often as it asks, back off when it fails.</summary>
public static class TaskService
{
    public static async Task RunAsync(AgentState state, ITaskRunner runner, ILogger log, CancellationToken stop, Action validate)
    {
        var failures = 0;
        while (!stop.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(60);
            try
            {
                validate();
                if (state.Settings is not null)
                {
                    using var hold = state.TakeLock("tasks.lock");
                    if (hold is not null)
                    {
                        delay = TimeSpan.FromSeconds(Math.Max(30, await AgentTasks.ExchangeAsync(state, runner, stop)));
                        failures = 0;
                    }
                }
            }
            catch (Exception exception) when (!stop.IsCancellationRequested)
            {
                log.LogWarning("RENDAREN task exchange failed ({Type}); it will be retried.", exception.GetType().Name);
                // Any failure, validate's included, is logged by type only and doubles the wait
                // from 60 s, reaching the 3600 s cap at the seventh; cancelling during the wait
                // returns.
                delay = TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(++failures, 7))));
            }
            try { await Task.Delay(delay, stop); }
            catch (OperationCanceledException) { return; }
        }
    }
}
