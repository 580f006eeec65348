/*
 * Parses command-line tokens against a list of declared options into positional arguments,
 * per-option value lists and a set of seen names, raising usage errors through CliException for
 * any token it can't accept. Callers build CliArguments once, then query it through Has, Value,
 * Values and Number. The records and CliOutcome carry a command's result: data, an optional text
 * writer callback, the sources read, findings and an exit code.
 */
using System.Globalization;

namespace RENDAREN.Cli;

public sealed record CliOption(string Name, string Summary, bool TakesValue = false, bool Repeatable = false)
{
    // The named forms the tool parts write; a nullable parameter only keeps each signature apart
    // from the primary one. Repeats is a value that may be given again.
    public CliOption(string name, string summary, bool takesValue, bool? required)
        : this(name, summary, takesValue) => Required = required == true;

    /// <summary>
    /// An explicit true for Repeats makes the option both take a value and be repeatable; null or
    /// false gives a plain flag.
    /// </summary>
    public CliOption(string name, string summary, bool? Repeats, bool Required)
        : this(name, summary, Repeats == true, Repeats == true) => this.Required = Required;

    public bool Required { get; init; }
}

public sealed class CliArguments
{
    public IReadOnlyList<string> Positional { get; }
    private readonly Dictionary<string, List<string>> values = new();
    private readonly HashSet<string> present = new();

    public CliArguments(IReadOnlyList<string> tokens, IReadOnlyList<CliOption> declared, int maxPositional)
    {
        var positional = new List<string>();
        var queue = new Queue<string>(tokens);
        var raw = false;
        while (queue.TryDequeue(out var token))
        {
            // Tokens without a leading dash are positional, and after a bare "--" every later
            // token is positional, even ones starting with a dash.
            if (raw || !token.StartsWith('-'))
            {
                positional.Add(token);
                continue;
            }
            if (token == "--")
            {
                raw = true;
                continue;
            }
            // Only an '=' after the first character splits name from value, so "--level=3" gives
            // name "--level" and value "3".
            var at = token.IndexOf('=');
            var name = at > 0 ? token[..at] : token;
            var option = declared.FirstOrDefault(o => o.Name == name) ??
                         throw CliException.Usage(string.Format(Strings.Usage_UnknownOption, name));
            if (!option.TakesValue)
            {
                if (at > 0) throw CliException.Usage(string.Format(Strings.Usage_NoValue, name));
                present.Add(name);
                continue;
            }
            // Without '=', the next token becomes the value unless it starts with "--", so a
            // single-dash token such as "-5" is still taken.
            var value = at > 0
                ? token[(at + 1)..]
                : queue.TryPeek(out var next) && !next.StartsWith("--", StringComparison.Ordinal)
                    ? queue.Dequeue()
                    : throw CliException.Usage(string.Format(Strings.Usage_MissingValue, name));
            if (!values.TryGetValue(name, out var recorded)) values[name] = recorded = new List<string>();
            // A second "--level" for an option that isn't repeatable raises a usage error.
            if (recorded.Count > 0 && !option.Repeatable)
                throw CliException.Usage(string.Format(Strings.Usage_Repeated, name));
            recorded.Add(value);
            present.Add(name);
        }
        // With maxPositional 1 and tokens "a b", the error names "b", the first surplus token.
        if (positional.Count > maxPositional)
            throw CliException.Usage(string.Format(Strings.Usage_TooManyArguments, positional[maxPositional]));
        Positional = positional;
    }

    public bool Has(string name) => present.Contains(name);
    /// <summary>
    /// Returns the last value given; earlier ones of a repeatable option are only reachable through
    /// Values.
    /// </summary>
    public string? Value(string name) => values.TryGetValue(name, out var recorded) ? recorded[^1] : null;
    public IReadOnlyList<string> Values(string name) => values.TryGetValue(name, out var recorded) ? recorded : new List<string>();

    public int Number(string name, int fallback, int minimum, int maximum)
    {
        var raw = Value(name);
        if (raw is null) return fallback;
        // Parsing is culture-invariant and both bounds are inclusive; an absent option returns
        // fallback unchecked, while "--count=0" with minimum 1 fails.
        return int.TryParse(raw, CultureInfo.InvariantCulture, out var n) && n >= minimum && n <= maximum
            ? n
            : throw CliException.Usage(string.Format(Strings.Usage_BadNumber, name, minimum, maximum));
    }
}

public sealed record CliSource(string Name, CliEvidence State, string? Detail = null)
{
    /// <summary>A source read in full, or only in part when it carries a warning.</summary>
    public CliSource(string name, string? warning) : this(name, warning is null ? CliEvidence.Verified : CliEvidence.Partial, warning) { }
}
public sealed record CliFinding(
    string Id,
    string Title,
    CliEvidence State,
    string Severity = "info",
    string? Detail = null,
    IReadOnlyList<string>? Evidence = null,
    DateTimeOffset? ObservedAt = null,
    string? Source = null);

public sealed class CliOutcome
{
    public object? Data { get; init; }
    public Action<TextWriter>? Text { get; init; }
    public IReadOnlyList<CliSource> Sources { get; init; } = [];
    public IReadOnlyList<CliFinding> Findings { get; init; } = [];
    public int ExitCode { get; init; }
}

public sealed record CliError(string Code, string Message);
