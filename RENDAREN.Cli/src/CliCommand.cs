namespace RENDAREN.Cli;

/// <summary>One verb of a module's command line: its name and summary for help, what it accepts,
/// and the work it does.</summary>
public sealed class CliCommand(string name, string summary, Func<CliContext, CancellationToken, Task<CliOutcome>> run)
{
    public string Name { get; } = name;

    public string Summary { get; } = summary;

    public Func<CliContext, CancellationToken, Task<CliOutcome>> Run { get; } = run;

    public IReadOnlyList<CliOption> Options { get; init; } = [];

    /// <summary>How long the command may run when <c>--timeout</c> does not say.</summary>
    public TimeSpan? Timeout { get; init; }

    /// <summary>Runs on a thread of its own in a single-threaded apartment (COM, windows).</summary>
    public bool Sta { get; init; }

    /// <summary>The name of the positional arguments in help, e.g. <c>dump</c>.</summary>
    public string? Positional { get; init; }

    public int MaxPositional { get; init; }

    /// <summary>A permission demanded after the module's own, before the command runs.</summary>
    public string? Permission { get; init; }
}

/// <summary>What a running command is handed.</summary>
public sealed class CliContext(CliOptions options, CliArguments arguments, CliStreams streams, ConsoleInteraction interaction)
{
    public CliOptions Options { get; } = options;

    public CliArguments Arguments { get; } = arguments;

    public IUserInteraction Interaction { get; } = interaction;

    /// <summary>A note for the operator on standard error; the output itself stays clean.</summary>
    public void Warn(string message) => streams.Error.WriteLine(message);
}
