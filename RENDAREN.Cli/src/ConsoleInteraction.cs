using RENDAREN.Management;

namespace RENDAREN.Cli;

/// <summary>
/// The one interaction the library ever makes, turned toward an answer a person may not be there
/// to give. A message is put where a reader will find it; a question is answered by the forced
/// answer if one was given, by the assumed one if assumption was asked for, by a terminal if
/// there is one, and otherwise by stopping with the question named - never by guessing.
/// </summary>
/// <remarks>
/// The unlock code crosses the harness boundary only through this: one question and at most
/// three attempts. The code itself is never written anywhere a later run could find it - not
/// the envelope, not an audit, not a log.
/// </remarks>
public sealed class ConsoleInteraction : IUserInteraction
{
    public ConsoleInteraction(CliOptions options, CliStreams streams, CliAudit audit, CancellationToken stop)
    {
        this.options = options;
        this.streams = streams;
        this.audit = audit;
        this.stop = stop;
        code = options.Code;
    }

    public IReadOnlyList<CliOverride> Overrides => overrides;

    /// <summary>
    /// The question that went unanswered, so the reason a command stopped is named rather than guessed.
    /// </summary>
    public string? Unanswered => unanswered;

    private bool CanAsk => !options.NonInteractive && streams.Input.Kind != CliInputKind.None;

    /// <summary>
    /// The code, read from standard input or the environment before anything else asks for it.
    /// </summary>
    /// <remarks>An empty stdin is a malformed request, and not an unanswered question.</remarks>
    internal void CollectCode()
    {
        if (options.CodeFromStdin && streams.Input.Kind != CliInputKind.Console)
        {
            string? line = null;
            try { do line = streams.Input.ReadLine(options.PromptTimeout, stop); while (line is not null && string.IsNullOrWhiteSpace(line.Replace("\0", ""))); }
            catch (TimeoutException) { }
            code = CliCode.Normalize(line);
            noCodeOnStdin = code is null;
        }
        else if (code is null && !options.CodeFromStdin)
            code = CliCode.Normalize(Environment.GetEnvironmentVariable("RENDAREN_UNLOCK_CODE"));
    }

    public PromptAnswer Ask(UserPrompt prompt)
    {
        if (prompt.Buttons == PromptButtons.OK)
        {
            streams.Error.WriteLine(Line(prompt));
            return PromptAnswer.OK;
        }

        if (!RendarenOverride.PersonOnly)
        {
            if (options.Force && RendarenOverride.Current is { } permit && Agreeing(prompt.Buttons) is { } yes)
            {
                overrides.Add(audit.Record(permit, prompt.Text));
                streams.Error.WriteLine(string.Format(Strings.Force_Applied, permit.Code, Line(prompt)));
                return yes;
            }
            var assumed = options.AssumeYes ? Agreeing(prompt.Buttons) : options.AssumeNo ? Declining(prompt.Buttons) : null;
            if (assumed is { } given)
            {
                streams.Error.WriteLine(string.Format(Strings.Assume_Answered, Line(prompt), Label(given)));
                return given;
            }
        }

        if (!CanAsk) throw Unanswerable(prompt);
        var choices = Choices(prompt.Buttons);
        for (var attempt = 0; attempt < PromptAttempts; attempt++)
        {
            streams.Error.Write(Line(prompt) + " " + string.Join(" / ", choices.Select(Label)) + ": ");
            streams.Error.Flush();
            string? line = null;
            try { line = streams.Input.ReadLine(options.PromptTimeout, stop); }
            catch (TimeoutException) { }
            if (line is null) { streams.Error.WriteLine(); throw Unanswerable(prompt); }
            if (Match(line, choices) is { } answer) return answer;
            streams.Error.WriteLine(Strings.Prompt_Invalid);
        }
        throw Unanswerable(prompt);
    }

    public void ShowError(string title, string summary, string? details)
    {
        streams.Error.WriteLine(string.IsNullOrWhiteSpace(title) ? summary : title + ": " + summary);
        if (options.Verbose && !string.IsNullOrWhiteSpace(details)) streams.Error.WriteLine(details);
    }

    public bool DemandUnlock(string permission, string action)
    {
        if (ManagementClient.IsAllowed(permission)) return true;

        var status = ManagementClient.Status(true);
        if (status.Unavailable) throw CliException.Locked(ManagementTexts.NoService);
        if (status.RetryAfterUtc is { } retry && retry > DateTimeOffset.UtcNow) throw CliException.Locked(ManagementTexts.Wait(retry));
        if (noCodeOnStdin) throw CliException.Usage(Strings.Code_NoneOnStdin);

        var declared = code is not null;
        var explanation = Explanation(status, action);
        if (!declared && !CanAsk) throw CliException.Locked(explanation + Environment.NewLine + Strings.Code_HowToPass);
        if (!declared) streams.Error.WriteLine(explanation);

        var attempts = declared ? 1 : CodeAttempts;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            var entered = code ?? PromptForCode();
            code = null;
            var result = ManagementClient.Unlock(entered);
            switch (result.Outcome)
            {
                case UnlockOutcome.Unlocked:
                case UnlockOutcome.NotNecessary:
                    streams.Error.WriteLine(ManagementTexts.Done);
                    return ManagementClient.IsAllowed(permission);
                case UnlockOutcome.WrongCode:
                    if (declared) throw CliException.Locked(ManagementTexts.WrongCode);
                    streams.Error.WriteLine(ManagementTexts.WrongCode);
                    continue;
                case UnlockOutcome.Throttled when result.Status.RetryAfterUtc is { } delay:
                    throw CliException.Locked(ManagementTexts.Wait(delay));
                default:
                    throw CliException.Locked(ManagementTexts.NoService);
            }
        }
        throw CliException.Locked(ManagementTexts.WrongCode);
    }

    private string PromptForCode()
    {
        for (var attempt = 0; attempt < PromptAttempts; attempt++)
        {
            streams.Error.Write(Strings.Code_Prompt + " ");
            streams.Error.Flush();
            string? spoken = null;
            try { spoken = streams.Input.ReadSecret(options.PromptTimeout, stop); }
            catch (TimeoutException) { }
            streams.Error.WriteLine();
            if (spoken is null) break;
            if (CliCode.Normalize(spoken) is { } entered) return entered;
            streams.Error.WriteLine(Strings.Usage_BadCode);
        }
        throw CliException.Locked(Strings.Code_HowToPass);
    }

    private static string Explanation(ManagementStatus status, string action)
        => string.Join(Environment.NewLine, new[]
        {
            string.Format(ManagementTexts.Heading, ManagementTexts.Manager(status)),
            ManagementTexts.Holders(status),
            action.Length > 0 ? string.Format(ManagementTexts.Action, action.Replace("&", "")) : "",
            ManagementTexts.Contact(status.Contact),
        }.Where(line => line.Length > 0));

    private CliException Unanswerable(UserPrompt prompt)
    {
        unanswered = Line(prompt);
        return CliException.InteractionRequired(string.Format(Strings.Prompt_NoAnswer, unanswered));
    }

    private static string Line(UserPrompt prompt)
        => (string.IsNullOrWhiteSpace(prompt.Caption) ? prompt.Text : prompt.Caption + ": " + prompt.Text).ReplaceLineEndings(" ");

    /// <summary>
    /// The answers a set of buttons admits, in the order they are offered.
    /// </summary>
    internal static IReadOnlyList<PromptAnswer> Choices(PromptButtons buttons) => buttons switch
    {
        PromptButtons.OK => [PromptAnswer.OK],
        PromptButtons.OKCancel => [PromptAnswer.OK, PromptAnswer.Cancel],
        PromptButtons.YesNo => [PromptAnswer.Yes, PromptAnswer.No],
        PromptButtons.YesNoCancel => [PromptAnswer.Yes, PromptAnswer.No, PromptAnswer.Cancel],
        PromptButtons.RetryCancel => [PromptAnswer.Retry, PromptAnswer.Cancel],
        PromptButtons.AbortRetryIgnore => [PromptAnswer.Abort, PromptAnswer.Retry, PromptAnswer.Ignore],
        PromptButtons.CancelTryContinue => [PromptAnswer.Cancel, PromptAnswer.TryAgain, PromptAnswer.Continue],
        _ => throw new ArgumentOutOfRangeException(nameof(buttons)),
    };

    /// <summary>The answer that agrees with proceeding, when the buttons offer one.</summary>
    private static PromptAnswer? Agreeing(PromptButtons buttons) => buttons switch
    {
        PromptButtons.OK or PromptButtons.OKCancel => PromptAnswer.OK,
        PromptButtons.YesNo or PromptButtons.YesNoCancel => PromptAnswer.Yes,
        _ => null,
    };

    /// <summary>The answer that does not, or the acknowledgement a message offers.</summary>
    private static PromptAnswer? Declining(PromptButtons buttons) => buttons switch
    {
        PromptButtons.OK => PromptAnswer.OK,
        PromptButtons.OKCancel => PromptAnswer.Cancel,
        PromptButtons.YesNo or PromptButtons.YesNoCancel => PromptAnswer.No,
        _ => null,
    };

    /// <summary>
    /// The word for an answer, localized on this side.
    /// </summary>
    internal static string Label(PromptAnswer answer) => answer switch
    {
        PromptAnswer.OK => Strings.Prompt_OK,
        PromptAnswer.Cancel => Strings.Prompt_Cancel,
        PromptAnswer.Yes => Strings.Prompt_Yes,
        PromptAnswer.No => Strings.Prompt_No,
        PromptAnswer.Abort => Strings.Prompt_Abort,
        PromptAnswer.Retry => Strings.Prompt_Retry,
        PromptAnswer.Ignore => Strings.Prompt_Ignore,
        PromptAnswer.TryAgain => Strings.Prompt_TryAgain,
        PromptAnswer.Continue => Strings.Prompt_Continue,
        _ => answer.ToString(),
    };

    /// <summary>
    /// What a person may write back - several languages, one word's worth of line, so a German
    /// or English reader is not made to switch before they can answer at all.
    /// </summary>
    private static string[] Words(PromptAnswer answer) => answer switch
    {
        PromptAnswer.OK => ["o", "ok"],
        PromptAnswer.Cancel => ["c", "cancel", "a", "abbrechen"],
        PromptAnswer.Yes => ["y", "yes", "j", "ja"],
        PromptAnswer.No => ["n", "no", "nein"],
        PromptAnswer.Abort => ["a", "abort", "abbrechen"],
        PromptAnswer.Retry => ["r", "retry", "w", "wiederholen"],
        PromptAnswer.Ignore => ["i", "ignore", "ignorieren"],
        PromptAnswer.TryAgain => ["t", "try again", "tryagain", "e", "erneut", "erneut versuchen"],
        PromptAnswer.Continue => ["n", "continue", "f", "fortsetzen"],
        _ => [],
    };

    private const int PromptAttempts = 5;
    private const int CodeAttempts = 3;
    private readonly CliOptions options;
    private readonly CliStreams streams;
    private readonly CancellationToken stop;
    private readonly CliAudit audit;
    private readonly List<CliOverride> overrides = [];
    private string? code;
    private bool noCodeOnStdin;
    private string? unanswered;

    internal static PromptAnswer? Match(string line, IEnumerable<PromptAnswer> choices)
    {
        var word = line.Trim().ToLowerInvariant();
        foreach (var answer in choices)
            if (Words(answer).Contains(word)) return answer;
        return null;
    }
}
