/*
 * Drives a CliApplication with one echo command through its Run entry point, feeding it a scripted
 * input stream and capturing standard output and error in string writers. Each test checks exit
 * codes and what lands in the writers, in a file or in the audit log. The constructor sets the
 * static ManagementClient.Marked hook so the machine counts as unmarked, and Dispose restores it
 * and deletes the temporary folder. Output and error keep growing across Run calls within one test
 * unless a test clears them.
 */
using System.IO;
using System.Text.Json;
using RENDAREN.Cli;
using RENDAREN.Management;
using Xunit;

namespace RENDAREN.Cli.Tests;

public sealed class CliApplicationTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance holds the audit log and the output files, and Dispose
    /// deletes it recursively.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), "rendaren-cli-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter output = new(), error = new();
    /// <summary>
    /// Only Echo sets this, so a test can show that a refused or malformed call never reached the
    /// command body.
    /// </summary>
    bool ran;

    public CliApplicationTests()
    {
        Directory.CreateDirectory(directory);
        // Marked is a static hook shared by the whole process; forcing false keeps the machine's
        // own marking out of every test until a test sets it otherwise.
        ManagementClient.Marked = () => false;
    }

    public void Dispose()
    {
        Directory.Delete(directory, true);
        ManagementClient.Marked = ManagementMachineStore.IsMarked;
    }

    /// <summary>
    /// Builds a new application on each call; license replaces the licence check and run replaces
    /// the command body. With MaxPositional 2 and one declared option, a third word or an unknown
    /// option is a usage error.
    /// </summary>
    CliApplication App(Func<string?>? license = null, Func<CliContext, CancellationToken, Task<CliOutcome>>? run = null) => new()
    {
        Tool = "RENDAREN.Test",
        ModuleId = "rendaren.test",
        LicenseCheck = license,
        AuditPath = Path.Combine(directory, "cli-audit.log"),
        Commands =
        [
            new("echo", "Repeats its words.", run ?? Echo) { Positional = "words", MaxPositional = 2, Options = [new CliOption("--upper", "In capitals.")] },
        ],
    };

    Task<CliOutcome> Echo(CliContext context, CancellationToken stop)
    {
        ran = true;
        // --upper applies to every word, so the arguments a b --upper give A B.
        var words = context.Arguments.Positional.Select(word => context.Arguments.Has("--upper") ? word.ToUpperInvariant() : word).ToArray();
        return Task.FromResult(new CliOutcome
        {
            Data = new { Words = words },
            Sources = [new CliSource("memory", CliEvidence.Live)],
            Text = text => text.WriteLine(string.Join(" ", words)),
        });
    }

    /// <summary>
    /// Every call is prefixed with --cli and reads its answers from input as a stream, which the
    /// overwrite prompt consumes.
    /// </summary>
    int Run(CliApplication app, string input, params string[] args) =>
        app.Run(["--cli", .. args], new CliStreams(output, error, new CliInput(new StringReader(input), CliInputKind.Stream)));

    int Run(params string[] args) => Run(App(), "", args);

    [Fact]
    public void Command_answers_in_text_and_in_a_json_envelope()
    {
        Assert.Equal(0, Run("echo", "a", "b", "--upper"));
        Assert.Equal("A B" + Environment.NewLine, output.ToString());

        // Output builds up across Run calls, so it is cleared before the second answer is parsed
        // as a single JSON document.
        output.GetStringBuilder().Clear();
        Assert.Equal(0, Run("echo", "a", "--format", "json"));
        var envelope = JsonDocument.Parse(output.ToString()).RootElement;
        Assert.Equal(1, envelope.GetProperty("schemaVersion").GetInt32());
        Assert.Equal("RENDAREN.Test", envelope.GetProperty("tool").GetString());
        Assert.Equal("echo", envelope.GetProperty("command").GetString());
        Assert.Equal("ok", envelope.GetProperty("status").GetString());
        Assert.Equal("a", envelope.GetProperty("data").GetProperty("words")[0].GetString());
        Assert.Equal("memory", envelope.GetProperty("sources")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void Help_and_usage_errors()
    {
        Assert.Equal(0, Run("--help"));
        Assert.Contains("echo", output.ToString());
        Assert.Contains("Repeats its words.", output.ToString());

        // A run with no command at all is a usage error, and the help that lists the commands goes
        // to the error writer.
        Assert.Equal(2, Run());
        Assert.Contains("echo", error.ToString());

        output.GetStringBuilder().Clear();
        // In json mode a usage error still writes an envelope to output, while the message that
        // names the bad command goes to error.
        Assert.Equal(2, Run("nope", "--format", "json"));
        Assert.Contains("nope", error.ToString());
        Assert.Equal("usage", JsonDocument.Parse(output.ToString()).RootElement.GetProperty("error").GetProperty("code").GetString());

        Assert.Equal(2, Run("echo", "a", "b", "c"));
        Assert.Equal(2, Run("echo", "--lower"));
        Assert.False(ran);
    }

    [Fact]
    public void Unlicensed_and_locked_commands_are_denied_without_running()
    {
        // The licence callback returns a message, so the command is denied; the envelope ties exit
        // 78 to the error code unlicensed.
        Assert.Equal(78, Run(App(license: () => "No licence for RENDAREN.Test."), "", "echo", "--format", "json"));
        Assert.Equal("unlicensed", JsonDocument.Parse(output.ToString()).RootElement.GetProperty("error").GetProperty("code").GetString());

        // A marked machine asks the management exchange for its status; the reply locks this
        // module's id, so echo is refused and the issuer's name is shown.
        ManagementClient.Marked = () => true;
        ManagementClient.Exchange = _ => new ManagementResponse(new ManagementStatus { Managed = true, IssuerName = "Test Systemhaus", LockedModules = ["rendaren.test"] });
        Assert.Equal(78, Run("echo", "--non-interactive"));
        Assert.Contains("Test Systemhaus", error.ToString());
        Assert.False(ran);

        // An unlock request carrying a code gets WrongCode back, so the module stays locked and
        // the command still does not run.
        ManagementClient.Exchange = request => request.Operation == "unlock"
            ? new ManagementResponse(new ManagementStatus { Managed = true, LockedModules = ["rendaren.test"] }, UnlockOutcome.WrongCode)
            : new ManagementResponse(new ManagementStatus { Managed = true, LockedModules = ["rendaren.test"] });
        Assert.Equal(78, Run("echo", "--code", "123456"));
        Assert.False(ran);
    }

    [Fact]
    public void Existing_output_is_overwritten_only_with_consent()
    {
        var path = Path.Combine(directory, "out.txt");
        File.WriteAllText(path, "old");

        // With --non-interactive no prompt can be asked, so the existing file is left as it is and
        // the run ends with 3.
        Assert.Equal(3, Run("echo", "new", "--output", path, "--non-interactive"));
        Assert.Equal("old", File.ReadAllText(path));
        // Answering n to the prompt keeps the old text and ends with 6; answering y below writes
        // the text form of the result.
        Assert.Equal(6, Run(App(), "n\n", "echo", "new", "--output", path));
        Assert.Equal("old", File.ReadAllText(path));

        Assert.Equal(0, Run(App(), "y\n", "echo", "new", "--output", path));
        Assert.Equal("new" + Environment.NewLine, File.ReadAllText(path));

        // --force overwrites without asking and records the override both in the envelope written
        // to the file and in the audit log.
        Assert.Equal(0, Run("echo", "forced", "--output", path, "--force", "--format", "json"));
        var envelope = JsonDocument.Parse(File.ReadAllText(path)).RootElement;
        Assert.Equal("output.overwrite", envelope.GetProperty("overrides")[0].GetProperty("code").GetString());
        Assert.Contains("output.overwrite", File.ReadAllText(Path.Combine(directory, "cli-audit.log")));
    }

    [Fact]
    public void A_command_is_held_to_its_deadline_and_its_own_failure()
    {
        // The body waits 30 seconds on the token; --timeout 0.2 cancels it, and the run ends with
        // 5 instead of waiting.
        var app = App(run: async (context, stop) => { await Task.Delay(TimeSpan.FromSeconds(30), stop); return new CliOutcome(); });
        Assert.Equal(5, Run(app, "", "echo", "--timeout", "0.2"));

        // A CliException thrown by the body ends the run with 4, and its message goes to error.
        Assert.Equal(4, Run(App(run: (context, stop) => throw CliException.Unavailable("No adapter.")), "", "echo"));
        Assert.Contains("No adapter.", error.ToString());
    }
}
