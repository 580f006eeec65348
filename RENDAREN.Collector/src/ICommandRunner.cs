/*
 * Runs a program file with separate arguments, bounded by a time limit and cancellation.
 */
namespace RENDAREN.Collector;

public interface ICommandRunner
{
    Task<CommandResult> RunAsync(string file, IReadOnlyList<string> arguments,
        TimeSpan limit, CancellationToken stop);
}
