/*
 * Runs the display tool's command line. Run builds a CliApplication with a licence check and five
 * commands, and each handler returns a CliOutcome: Data holds the machine-readable result and the
 * Text callback prints the human-readable form. show and save read the live layout through
 * LocalDisplay. save, list and delete work on JSON files in ProfileFolder, and Named turns the
 * positional name into a path there. apply loads a profile and passes it to DisplayPreviewClient,
 * which changes the display only provisionally until the operator's answer is sent back.
 * DisplayRestoreCommand packs a profile into an apply command line.
 */
using RENDAREN.Cli;
using RENDAREN.Licensing;
using static RENDAREN.Display.DisplayTexts;

namespace RENDAREN.Display;

/// <summary>The display tool's command line: the layout, and named profiles in the user's profile folder.</summary>
public static class DisplayCli
{
    /// <summary>
    /// This is a per-user store under the local application data folder. List treats it as empty
    /// until the folder exists, and Save creates it when needed.
    /// </summary>
    internal static string ProfileFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Display", "Profiles");

    /// <summary>
    /// The licence check returns null when the component is allowed and the blocked message
    /// otherwise. Only apply takes --data and asks for the write permission. save, apply and delete
    /// accept at most one positional name.
    /// </summary>
    public static int Run(string[] args) => new CliApplication
    {
        Tool = "RENDAREN.Display",
        ModuleId = "rendaren.display",
        LicenseCheck = () => !LicenseRuntime.CheckCurrentComponent().Allowed ? LicenseRuntime.BlockedMessage("RENDAREN.Display") : null,
        Commands =
        [
            new("show", Get("Cli_Show"), Show) { Timeout = TimeSpan.FromMinutes(1) },
            new("save", Get("Cli_Save"), Save) { Positional = "name", MaxPositional = 1 },
            new("list", Get("Cli_List"), List),
            new("apply", Get("Cli_Apply"), Apply) { Positional = "name", MaxPositional = 1, Options = [new("--data", Get("Cli_Data"), true)], Permission = "rendaren.display.write" },
            new("delete", Get("Cli_Delete"), Delete) { Positional = "name", MaxPositional = 1 },
        ]
    }.Run(args);

    static Task<CliOutcome> Show(CliContext context, CancellationToken stop)
    {
        // The state is read once, and Data, Sources and the text callback all share it, so every
        // view of the result describes the same snapshot.
        var state = LocalDisplay.Create().Read();
        // Evidence is Observed only when the backend reports the state as writable. Otherwise it
        // is Partial and carries the backend's reason, for example the read-only ScreenDisplay
        // with "Unavailable".
        return Task.FromResult(new CliOutcome
        {
            Data = state,
            Sources = [new("display", state.Writable ? CliEvidence.Observed : CliEvidence.Partial, state.Reason)],
            Text = output =>
            {
                // Each monitor gets one line, such as "1  Left  1920 × 1080 @ 59.94 Hz  32 bit
                // (0, 0)  primary". The 0.## format drops trailing zeros, so a rate of 60 prints
                // as "60".
                foreach (var m in state.Monitors)
                    output.WriteLine($"{m.Number}  {m.Name}  {m.Width} × {m.Height} @ {m.Hertz:0.##} Hz  {m.BitsPerPixel} bit  ({m.X}, {m.Y}){(m.Primary ? "  primary" : "")}");
                if (state.Monitors.Count == 0) output.WriteLine(Get("NoMonitors"));
            },
        });
    }

    static Task<CliOutcome> Save(CliContext context, CancellationToken stop)
    {
        // Named validates the name first, so a bad name fails as a usage error before the folder
        // is created.
        var path = Named(context);
        Directory.CreateDirectory(ProfileFolder);
        var profile = DisplayProfiles.Capture(LocalDisplay.Create().Read(), null);
        DisplayProfiles.Save(path, profile, false);
        return Task.FromResult(new CliOutcome { Data = new { Path = path, Profile = profile }, Text = output => output.WriteLine(path) });
    }

    static Task<CliOutcome> List(CliContext context, CancellationToken stop)
    {
        // Only *.json files count. They are listed by bare name and sorted ignoring case, which
        // matches the names that save and delete accept.
        var names = Directory.Exists(ProfileFolder)
            ? Directory.GetFiles(ProfileFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray()
            : [];
        return Task.FromResult(new CliOutcome { Data = names, Text = output => { foreach (var name in names) output.WriteLine(name); } });
    }

    static Task<CliOutcome> Delete(CliContext context, CancellationToken stop)
    {
        var path = Named(context);
        // A missing profile is reported as a failure, not a usage error, using the name exactly as
        // typed.
        if (!File.Exists(path)) throw CliException.Failed(Format("Cli_NoProfile", context.Arguments.Positional[0]));
        File.Delete(path);
        return Task.FromResult(new CliOutcome { Data = new { Path = path }, Text = output => output.WriteLine(path) });
    }

    /// <summary>Previews the profile through the guard; it stays only when the operator keeps it before the countdown ends.</summary>
    static async Task<CliOutcome> Apply(CliContext context, CancellationToken stop)
    {
        // --data takes precedence and must hold a Base64 UTF-8 JSON profile, as
        // DisplayRestoreCommand builds it. Without --data, a single positional that names an
        // existing file is loaded as a path. Otherwise Named resolves it as a profile name and
        // requires that file to exist.
        var profile = context.Arguments.Value("--data") is { } data
            ? DisplayProfiles.Deserialize(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(data)))
            : DisplayProfiles.Load(context.Arguments.Positional is [{ } file] && File.Exists(file) ? file : Named(context, true));
        // The session is disposed on every exit path. Disposal closes the pipe and waits briefly
        // for the guard worker.
        await using var session = await new DisplayPreviewClient().BeginAsync(new GuardCommand("profile", Profile: profile));
        // The prompt blocks until answered while the guard's countdown keeps running. A late
        // answer may therefore find the change already reverted.
        var keep = context.Interaction.Ask(new UserPrompt(Format("Countdown", session.Preview.Seconds), Get("KeepTitle"), PromptButtons.YesNo)) == PromptAnswer.Yes;
        var result = await session.DecideAsync(keep);
        // Any status other than committed or reverted becomes a failure. It carries the worker's
        // error, or the bare status when there is no error.
        if (result.Status is not ("committed" or "reverted")) throw CliException.Failed(result.Error ?? result.Status);
        // If the operator answers yes but the result is not a commit, for example because the
        // countdown ran out first, the exit code is 1. A revert the operator chose exits with 0.
        return new CliOutcome
        {
            Data = result,
            ExitCode = keep && result.Status != "committed" ? 1 : 0,
            Text = output => output.WriteLine(result.Status == "committed" ? result.Status : Get("Reverted")),
        };
    }

    static string Named(CliContext context, bool existing = false)
    {
        // A missing name is a usage error and shows the save help text.
        var name = context.Arguments.Positional.FirstOrDefault() ?? throw CliException.Usage(Get("Cli_Save"));
        // This rejects empty names, names containing invalid file-name characters (which include
        // path separators), and the dot entries. The resulting path therefore stays directly
        // inside ProfileFolder.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..") throw CliException.Usage(Format("Cli_NoProfile", name));
        var path = Path.Combine(ProfileFolder, name + ".json");
        // With existing set, as apply uses it, an absent file fails here instead of returning the
        // path.
        return !existing || File.Exists(path) ? path : throw CliException.Failed(Format("Cli_NoProfile", name));
    }
}

/// <summary>The command line that applies a profile again on this machine.</summary>
public static class DisplayRestoreCommand
{
    /// <summary>
    /// The assembly path is quoted so that spaces survive. The Base64 payload is exactly what
    /// Apply's --data branch decodes.
    /// </summary>
    public static string Build(DisplayProfile profile) =>
        $"\"{typeof(DisplayRestoreCommand).Assembly.Location}\" --cli apply --data {Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(DisplayProfiles.Serialize(profile)))}";
}
