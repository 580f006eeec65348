using System.Globalization;

namespace RENDAREN.Cli;

/// <summary>
/// Options the two modules share. Every command declares only what it understands.
/// </summary>
public sealed class CliOptions
{
    /// <summary>
    /// What a prompt may keep a command waiting for: <b>5 minutes</b>. Bounded, because
    /// an unbounded prompt could hold even a read-only command forever.
    /// </summary>
    public static readonly TimeSpan DefaultPromptTimeout = TimeSpan.FromMinutes(5);

    public string? Command { get; private set; }

    /// <summary>The arguments left after the command, for the command to interpret.</summary>
    public IReadOnlyList<string> Arguments { get; private set; } = [];

    public CliFormat Format { get; private set; }

    public bool Help { get; private set; }

    public bool Version { get; private set; }

    /// <summary>Answers prompts affirmatively.</summary>
    public bool AssumeYes { get; private set; }

    /// <summary>Answers prompts negatively — the cancel-click mirror.</summary>
    public bool AssumeNo { get; private set; }

    /// <summary>Answers review prompts affirmatively.</summary>
    public bool Force { get; private set; }

    /// <summary>
    /// No prompt is asked; a question that needs an answer fails the run.
    /// </summary>
    public bool NonInteractive { get; private set; }

    /// <summary>Writes the full exception of an unexpected failure to standard error.</summary>
    public bool Verbose { get; private set; }

    /// <summary>How long a prompt may wait; expiry fails as if unanswered.</summary>
    public TimeSpan PromptTimeout { get; private set; } = DefaultPromptTimeout;

    /// <summary>Overall run deadline; <c>null</c> when none was given.</summary>
    public TimeSpan? Timeout { get; private set; }

    /// <summary>Where the rendered output is written instead of standard output.</summary>
    public string? OutputPath { get; private set; }

    /// <summary>The unlock code, given on the command line and already normalised.</summary>
    internal string? Code { get; private set; }

    /// <summary>
    /// Reads a code from standard input instead, for callers that will not put a six-digit
    /// code on a command line (captured in logs, and visible to other processes).
    /// </summary>
    public bool CodeFromStdin { get; private set; }

    /// <summary>
    /// Whether the command line asks for <b>machine-readable</b> output, looked at
    /// *before* anything is parsed — because the choice decides the culture the message
    /// bundle resolves in, and whether a parse failure is reported as an envelope.
    /// </summary>
    internal static bool WantsJson(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], "--format=json", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (args[i] == "--format" && i + 1 < args.Count
                && string.Equals(args[i + 1], "json", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static CliOptions Parse(IEnumerable<string> args)
    {
        var options = new CliOptions();
        var positional = new List<string>();
        var queue = new Queue<string>(args);
        var afterTerminator = false;

        while (queue.TryDequeue(out var token))
        {
            if (afterTerminator || !token.StartsWith('-'))
            {
                positional.Add(token);
                continue;
            }

            if (token == "--")
            {
                afterTerminator = true;
                positional.Add(token);
                continue;
            }

            // A `--switch=value` feeds a value; on a plain switch it is an error.
            var equals = token.IndexOf('=');
            var inline = equals > 0 ? token[(equals + 1)..] : null;
            var name = equals > 0 ? token[..equals] : token;

            switch (name)
            {
                case "--cli":
                    NoValue(name, inline);
                    break;
                case "--help" or "-h" or "-?":
                    NoValue(name, inline);
                    options.Help = true;
                    break;
                case "--version":
                    NoValue(name, inline);
                    options.Version = true;
                    break;
                case "--assume-yes":
                    NoValue(name, inline);
                    options.AssumeYes = true;
                    break;
                case "--assume-no":
                    NoValue(name, inline);
                    options.AssumeNo = true;
                    break;
                case "--force":
                    NoValue(name, inline);
                    options.Force = true;
                    break;
                case "--non-interactive":
                    NoValue(name, inline);
                    options.NonInteractive = true;
                    break;
                case "--verbose":
                    NoValue(name, inline);
                    options.Verbose = true;
                    break;
                case "--code-stdin":
                    NoValue(name, inline);
                    options.CodeFromStdin = true;
                    break;
                case "--format":
                    options.Format = Value(name, inline, ref queue).ToLowerInvariant() switch
                    {
                        "text" => CliFormat.Text,
                        "json" => CliFormat.Json,
                        { } other => throw CliException.Usage(string.Format(Strings.Usage_BadFormat, other)),
                    };
                    break;
                case "--timeout":
                    options.Timeout = Seconds(name, Value(name, inline, ref queue));
                    break;
                case "--prompt-timeout":
                    options.PromptTimeout = Seconds(name, Value(name, inline, ref queue));
                    break;
                case "--output":
                    // An empty path is a missing value.
                    options.OutputPath = Value(name, inline, ref queue) is { Length: > 0 } output
                        ? output : throw CliException.Usage(string.Format(
                            Strings.Usage_MissingValue, name));
                    break;
                case "--code":
                    // The same normaliser every other code channel uses.
                    options.Code = CliCode.Normalize(Value(name, inline, ref queue))
                        ?? throw CliException.Usage(Strings.Usage_BadCode);
                    break;
                default:
                    positional.Add(token);
                    break;
            }
        }

        // Contradictory answers are refused rather than resolved by their order.
        if (options.AssumeYes && options.AssumeNo)
        {
            throw CliException.Usage(string.Format(Strings.Usage_Conflict,
                "--assume-yes", "--assume-no"));
        }

        if (options.Force && options.AssumeNo)
        {
            throw CliException.Usage(string.Format(Strings.Usage_Conflict, "--force", "--assume-no"));
        }

        if (options.Code is not null && options.CodeFromStdin)
        {
            throw CliException.Usage(string.Format(Strings.Usage_Conflict, "--code", "--code-stdin"));
        }

        var commandIndex = positional.FindIndex(token => !token.StartsWith('-'));
        if (commandIndex >= 0)
        {
            options.Command = positional[commandIndex];
            positional.RemoveAt(commandIndex);
        }

        options.Arguments = positional;
        return options;
    }

    // `--flag=value` on a switch is a contradiction, not an override of itself.
    private static void NoValue(string name, string? inline)
    {
        if (inline is not null)
        {
            throw CliException.Usage(string.Format(Strings.Usage_NoValue, name));
        }
    }

    // A value may be attached with '=' or taken as the next token, but only when that
    // token is not itself an option: without that rule '--output --format json' would
    // quietly take '--format' as a path.
    private static string Value(string name, string? inline, ref Queue<string> queue)
    {
        if (inline is not null)
        {
            return inline;
        }

        if (queue.TryPeek(out var next) && !next.StartsWith("--", StringComparison.Ordinal))
        {
            return queue.Dequeue();
        }

        throw CliException.Usage(string.Format(Strings.Usage_MissingValue, name));
    }

    private static TimeSpan Seconds(string name, string value)
    {
        // Inclusively bounded at one day.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            || !(seconds > 0) || !(seconds <= 86400))
        {
            throw CliException.Usage(string.Format(Strings.Usage_BadSeconds, name));
        }

        return TimeSpan.FromSeconds(seconds);
    }

    public override string ToString() => $"{Command} ({Format})";
}
