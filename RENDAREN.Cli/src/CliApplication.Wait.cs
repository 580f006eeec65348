using System.Runtime.ExceptionServices;

namespace RENDAREN.Cli;

public sealed partial class CliApplication
{
    /// <summary>
    /// Runs the command - on a dedicated STA thread when it asks for one - and waits for it within
    /// <c>--timeout</c>, else the command's own limit. A missed deadline cancels the command and
    /// reports a timeout; a cancelled run reports cancellation.
    /// </summary>
    private static CliOutcome Wait(CliCommand command, CliContext context, CancellationTokenSource stop)
    {
        var limit = context.Options.Timeout ?? command.Timeout ?? System.Threading.Timeout.InfiniteTimeSpan;
        var work = command.Sta
            ? OnStaThread(() => command.Run(context, stop.Token).GetAwaiter().GetResult())
            : Task.Run(() => command.Run(context, stop.Token));
        try
        {
            if (!work.Wait(limit, stop.Token))
            {
                stop.Cancel();
                throw new TimeoutException();
            }
        }
        catch (AggregateException e) when (e.InnerException is { } inner)
        {
            ExceptionDispatchInfo.Capture(inner).Throw();
        }

        return work.Result;
    }
}
