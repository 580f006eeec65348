using System.Globalization;
using System.Text.Json;
using RENDAREN.Management;

namespace RENDAREN.Cli;

/// <summary>
/// Runs a module’s non-interactive command-line mode and owns the one envelope it
/// emits.
/// </summary>
/// <remarks>
/// The module supplies only the things that genuinely differ between modules: its
/// identifier, its licence outcome, and its commands. The option grammar, the code
/// handling, stdin exhaustion, the result envelope, the exit codes, the forced-action
/// audit and the permission demands are the same for every module the tool fronts.
/// </remarks>
public sealed partial class CliApplication
{
    /// <summary>
    /// The executable name shown in help and in the envelope
    /// (<c>RENDAREN</c>, <c>CPSEMC</c>).
    /// </summary>
    public required string Tool { get; init; }

    /// <summary>
    /// The module identifier demanded with
    /// <see cref="RendarenPermission.Module(string)"/> before anything runs.
    /// </summary>
    public required string ModuleId { get; init; }

    /// <summary>
    /// The commands the module offers. Also determines help, which therefore cannot
    /// drift from the implementation.
    /// </summary>
    public required IReadOnlyList<CliCommand> Commands { get; init; }

    /// <summary>
    /// The module’s licence outcome, checked before anything is wrapped, applied or
    /// run. Returns <c>null</c> when the module is usable, otherwise the reason to
    /// report. A module that leaves this <c>null</c> is ungated here.
    /// </summary>
    public Func<string?>? LicenseCheck { get; init; }

    internal string? AuditPath { get; init; }

    /// <summary>
    /// Whether an invocation belongs to the command-line mode —
    /// the <c>--cli</c> switch from <see cref="CliOptions.Parse"/>.
    /// </summary>
    /// <remarks>
    /// The launcher branches on this to serve a request or open the window, so the two
    /// faces cannot disagree about which is which.
    /// </remarks>
    public static bool IsRequested(IReadOnlyList<string> args) => args.Contains("--cli");

    /// <inheritdoc cref="Run(string[], CliStreams)"/>
    public int Run(string[] args) => Run(args, CliStreams.Open());

    /// <summary>
    /// Runs one invocation and returns its exit code. Never returns <c>130</c>:
    /// cancellation reports its own code, <c>6</c>, *with* a finalised envelope.
    /// A wrapper decides whether to re-raise after reading it.
    /// </summary>
    public int Run(string[] args, CliStreams streams)
    {
        var started = DateTimeOffset.UtcNow;

        // Machine-readable output is decided BEFORE words are parsed: the current
        // culture resolves the Strings bundle, so it is pinned to the invariant culture
        // before any message, including a usage error, can be produced.
        bool machineReadable = CliOptions.WantsJson(args);
        if (machineReadable)
        {
            UseInvariantCulture();
        }

        CliOptions options;
        try
        {
            options = CliOptions.Parse(args);
        }
        catch (CliException e)
        {
            streams.Error.WriteLine(e.Message);
            if (machineReadable)
            {
                WriteJson(streams.Out, Envelope(null, started, null, e));
            }

            return e.ExitCode;
        }

        if (options.Version)
        {
            // A bare manifest, not the shared envelope.
            streams.Out.WriteLine(machineReadable
                ? JsonSerializer.Serialize(
                    new { Tool, Version, Schema = 1 },
                    CliJson.Options)
                : $"{Tool} {Version}");
            return CliExitCode.Success;
        }

        var command = options.Command is { } asked
            ? Commands.FirstOrDefault(c => c.Name == asked)
            : null;

        if (options.Help)
        {
            streams.Out.Write(Help(command));
            return CliExitCode.Success;
        }

        if (options.Command is null)
        {
            streams.Error.Write(Help(null));
            return CliExitCode.Usage;             // No command: usage.
        }

        return Execute(options, command!, streams, started);
    }

    private int Execute(CliOptions options, CliCommand? command, CliStreams streams,
        DateTimeOffset started)
    {
        // Ctrl+C cancels the run through this source instead of ending the process.
        using var stop = new CancellationTokenSource();
        var interaction = new ConsoleInteraction(options, streams,
            new CliAudit(Tool, options.Command, streams.Error.WriteLine, AuditPath), stop.Token);
        RendarenExecution.UseForProcess(interaction);
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.CancelKeyPress += onCancel;

        CliOutcome? outcome = null;
        try
        {
            if (command is null)
            {
                throw CliException.Usage(
                    string.Format(Strings.Usage_UnknownCommand, options.Command, Tool));
            }

            var arguments = new CliArguments(options.Arguments, command.Options, command.MaxPositional);

            // The licence remit, before anything is wrapped, applied or run. A non-gated
            // module leaves this null.
            var refusal = LicenseCheck?.Invoke();
            if (refusal is not null)
            {
                throw CliException.Unlicensed(refusal);
            }

            // Read ONCE, before the module’s per-command remit: after this, standard
            // input is the operator’s data and the code channels are closed.
            interaction.CollectCode();

            // Two demands in series, the module identifier *first*.
            Demand(interaction, RendarenPermission.Module(ModuleId), Tool);
            if (command.Permission is { } remit)
            {
                Demand(interaction, remit, command.Summary);
            }

            if (streams.BorrowedConsole)
            {
                streams.Error.WriteLine(string.Format(Strings.Console_Borrowed, Tool));
            }

            // An existing destination is overwritable only with consent. Asked *before*
            // the command runs, so a refusal abandons work that has not been done yet.
            if (options.OutputPath is { } output)
            {
                AllowOverwrite(output);
            }

            outcome = Wait(command, new CliContext(options, arguments, streams, interaction), stop);
            if (interaction.Unanswered is { } question)
            {
                // The question went unanswered — --non-interactive, or a dismissed or
                // timed-out window — so the outcome cannot be trusted to be what was asked.
                throw CliException.InteractionRequired(
                    string.Format(Strings.Prompt_NoAnswer, question));
            }

            var rendered = Render(options, Envelope(options, started, outcome, null, interaction), outcome);
            if (options.OutputPath is { } path)
            {
                Save(path, rendered);
            }
            else
            {
                streams.Out.Write(rendered);
            }

            return outcome.ExitCode;
        }
        catch (CliException e)
        {
            return Fail(e);
        }
        catch (OperationCanceledException)
        {
            return Fail(new CliException(CliExitCode.Cancelled, "cancelled", Strings.Run_Cancelled));
        }
        catch (TimeoutException)
        {
            return Fail(new CliException(CliExitCode.TimedOut, "timed-out", Strings.Run_TimedOut));
        }
        catch (UnauthorizedAccessException e)
        {
            return Fail(CliException.PermissionDenied(
                string.Format(Strings.Run_Denied, e.Message), e));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (options.Verbose)
            {
                streams.Error.WriteLine(e);
            }

            return Fail(CliException.Failed(e.Message, e));
        }
        finally
        {
            Console.CancelKeyPress -= onCancel;
            streams.Out.Flush();
            streams.Error.Flush();
        }

        int Fail(CliException failure)
        {
            streams.Error.WriteLine(failure.Message);
            if (options.Format == CliFormat.Json)
            {
                WriteJson(streams.Out, Envelope(options, started, outcome, failure, interaction));
            }

            return failure.ExitCode;
        }
    }

    private static void Demand(ConsoleInteraction interaction, string permission, string action)
    {
        if (!interaction.DemandUnlock(permission, action))
        {
            throw CliException.Locked(string.Format(ManagementTexts.Action, action));
        }
    }

    // Work that needs a window runs on a fresh dedicated STA thread, never a shared
    // pooled one, so a blocking prompt can neither starve unrelated work nor be
    // inherited by it.
    private static Task<T> OnStaThread<T>(Func<T> work)
    {
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { result.SetResult(work()); }
            catch (Exception e) { result.SetException(e); }
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return result.Task;
    }

    private CliEnvelope Envelope(CliOptions? options, DateTimeOffset started,
        CliOutcome? outcome, CliException? failure, ConsoleInteraction? interaction = null)
    {
        var sources = outcome?.Sources ?? [];
        var exitCode = failure?.ExitCode ?? outcome?.ExitCode ?? CliExitCode.Failed;
        var clean = sources.All(s => s.State is CliEvidence.Verified or CliEvidence.Present or CliEvidence.Skipped);
        return new CliEnvelope
        {
            Tool = Tool,
            ToolVersion = Version,
            Command = options?.Command,
            StartedAt = started,
            FinishedAt = DateTimeOffset.UtcNow,
            Status = exitCode != CliExitCode.Success ? "failed" : clean ? "ok" : "partial",
            ExitCode = exitCode,
            Sources = sources,
            Findings = outcome?.Findings ?? [],
            Overrides = interaction?.Overrides ?? [],
            Data = outcome?.Data,
            Error = failure is null ? null : new CliError(failure.Code, failure.Message),
        };
    }

    private static string Render(CliOptions options, CliEnvelope envelope, CliOutcome? outcome)
    {
        if (options.Format == CliFormat.Json)
        {
            return JsonSerializer.Serialize(envelope, CliJson.Options) + Environment.NewLine;
        }

        using var text = new StringWriter();
        if (outcome?.Text is { } render)
        {
            render(text);
        }
        else if (outcome?.Data is { } data)
        {
            text.WriteLine(JsonSerializer.Serialize(data,
                new JsonSerializerOptions(CliJson.Options) { WriteIndented = true }));
        }

        foreach (var source in envelope.Sources.Where(s => s.State != CliEvidence.Verified))
        {
            text.WriteLine($"[{JsonNamingPolicy.KebabCaseLower.ConvertName(source.State.ToString())}] {source.Name}"
                + (source.Detail is null ? "" : $": {source.Detail}"));
        }

        return text.ToString();
    }

    private static void WriteJson(TextWriter output, CliEnvelope envelope) =>
        output.WriteLine(JsonSerializer.Serialize(envelope, CliJson.Options));

    // A rendered file that already exists is overwritten only with consent, asked
    // through the same interaction the commands use and recorded as an override.
    private static void AllowOverwrite(string path)
    {
        var destination = Path.GetFullPath(path);
        if (!File.Exists(destination))
        {
            return;
        }

        using var _ = RendarenOverride.Allow("output.overwrite", destination);
        if (RendarenExecution.Interaction.Ask(
                new UserPrompt(string.Format(Strings.Output_Exists, destination),
                    Buttons: PromptButtons.YesNo)) != PromptAnswer.Yes)
        {
            throw new CliException(CliExitCode.Cancelled, "cancelled", Strings.Run_Cancelled);
        }
    }

    private static void Save(string path, string content)
    {
        var destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // Write, then replace by move: an overwrite is the case that matters, and
        // the same-directory temp file is what makes the move atomic. `File.WriteAllText`
        // would truncate the destination in place and strand a half-written file.
        var temp = $"{destination}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temp, content, new System.Text.UTF8Encoding(false));
            File.Move(temp, destination, true);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    // Static reference help, built from the commands themselves.
    private string Help(CliCommand? command)
    {
        using var text = new StringWriter();
        if (command is null)
        {
            text.WriteLine(string.Format(Strings.Help_Usage, Tool));
            text.WriteLine();
            text.WriteLine(Strings.Help_Commands);
            foreach (var entry in Commands)
            {
                text.WriteLine($"  {entry.Name,-14} {entry.Summary}");
            }
        }
        else
        {
            text.WriteLine($"{Tool} --cli {command.Name} {(command.Positional is { } shape ? $"<{shape}> " : "")}[{Strings.Help_OptionsWord}]");
            text.WriteLine("  " + command.Summary);
            if (command.Options.Count > 0)
            {
                text.WriteLine();
            }

            foreach (var option in command.Options)
            {
                text.WriteLine($"  {option.Name + (option.TakesValue ? " <...>" : ""),-26} {option.Summary}");
            }
        }

        text.WriteLine();
        text.Write(Strings.Help_Common);
        return text.ToString();
    }

    // The stamped version, shared by the banner and the envelope. An unstamped copy
    // still reports an honest version rather than an empty one.
    private static string Version =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetCustomAttributes(false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    // Machine-readable output is formatted and worded the same on every machine.
    private static void UseInvariantCulture()
    {
        var invariant = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentCulture = invariant;
        CultureInfo.CurrentCulture = invariant;
        CultureInfo.DefaultThreadCurrentUICulture = invariant;
        CultureInfo.CurrentUICulture = invariant;
    }
}
