using System.Runtime.InteropServices;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>
/// winget-install: installs the packages a task names through winget.
///
/// Allow-listed (DESIGN.md 2.10): the task is refused unless the
/// device allows it.
///
/// winget is called with an argument list, never through a shell
/// (DESIGN.md 2.10.2). The id follows --id directly as its own
/// argument, so no file name or switch of winget can creep in.
/// --exact matches the id exactly, never the package that leads the
/// list. The call adds --silent and --accept-*-agreements, and the
/// first attempt goes --scope machine: all users of the device.
///
/// If winget finds no applicable installer under that scope, the
/// installation runs once more without --scope machine, and the
/// outcome notes it.
/// </summary>
public sealed class WingetTasks : ITaskRunner
{
    private ICommandRunner runner;
    private const int MaxOutput = 4000;
    private readonly Func<string?> locate;
    private (string Path, string? Version)? known;

    private const int NoApplicableInstaller = -1978335216;
    private const int NoPackageFound = -1978335212;
    private const int UpdateNotApplicable = -1978335189;
    private const int PackageAlreadyInstalled = -1978335135;
    private const int InstallAlreadyInstalled = -1978334963;
    private const int RebootToFinish = -1978334967;
    private const int RebootForInstall = -1978334966;
    private const int RebootInitiated = -1978334965;
    private const int HashMismatch = -1978335215;

    public static readonly TimeSpan PackageLimit = TimeSpan.FromMinutes(30);

    private static readonly Dictionary<int, string> Reasons = new()
    {
        [-1978335230] = "This winget does not know the arguments. Update the App Installer.",
        [-1978335224] = "The download failed.",
        [-1978335210] = "Several packages match this id.",
        [-1978335174] = "A policy of this device blocks winget.",
        [-1978335163] = "The winget catalogue could not be opened.",
        [-1978334975] = "The program is in use. Close it and run the task again.",
        [-1978334974] = "Another installation is running.",
        [-1978334973] = "A file of the program is in use.",
        [-1978334972] = "A dependency is missing.",
        [-1978334971] = "The disk is full.",
        [-1978334970] = "Not enough memory.",
        [-1978334969] = "No Internet connection.",
        [-1978334968] = "The installer failed; its vendor's support knows more.",
        [-1978334964] = "The installation was cancelled.",
        [-1978334962] = "A newer version is installed.",
        [-1978334961] = "A policy of this device blocks the installation.",
        [-1978334960] = "The dependencies could not be installed.",
        [-1978334959] = "The program is in use. Close it and run the task again.",
        [-1978334957] = "The package does not support this Windows.",
    };

    public WingetTasks(ICommandRunner runner, Func<string?>? locate = null)
    {
        this.runner = runner;
        this.locate = locate ?? Locate;
    }

    public async Task<IReadOnlyList<TaskAbility>> AbilitiesAsync(
        IReadOnlySet<string> allowed, CancellationToken stop)
    {
        var path = locate();
        if (!allowed.Contains("winget-install"))
            return [new TaskAbility("winget-install", CapabilityState.NotAllowed,
                "Not allowed on this device. An administrator of the device allows it"
                + " with: RENDAREN.Collector allow software")];
        if (path is null)
            return [new TaskAbility("winget-install", CapabilityState.Unavailable,
                "winget is not installed (App Installer).")];
        if (known?.Path != path)
        {
            var version = await runner.RunAsync(path, ["--version"], TimeSpan.FromSeconds(30), stop);
            known = (path, version is { ExitCode: 0 } ? version.Output.Trim() : null);
        }
        return known.Value.Version is { Length: > 0 } v
            ? [new TaskAbility("winget-install", CapabilityState.Ready, "winget " + v)]
            : [new TaskAbility("winget-install", CapabilityState.Broken, "winget does not start.")];
    }

    public async Task<TaskOutcome> RunAsync(AgentTask task,
        IReadOnlySet<string> allowed, CancellationToken stop)
    {
        var started = DateTimeOffset.UtcNow;

        async Task<TaskOutcome> Refused(string why) => new(
            task.Id, "refused", started, DateTimeOffset.UtcNow,
            Array.Empty<PackageOutcome>(), why);

        if (task.Kind != "winget-install")
            return await Refused("This agent does not know tasks of the kind " + task.Kind + ".");
        if (!allowed.Contains("winget-install"))
            return await Refused("Not allowed on this device. An administrator of the device allows it"
                                 + " with: RENDAREN.Collector allow software");
        if (task.Packages is not { Count: > 0 and <= 20 } list
            || !list.All(p => p.IsValid))
            return await Refused("The task names no valid packages.");
        var winget = locate();
        if (winget is null)
            return await Refused("winget is not installed (App Installer).");

        var results = new List<PackageOutcome>();
        foreach (var package in list) results.Add(await InstallAsync(winget, package, stop));
        var succeeded = results.All(r => r.State is "installed" or "already-installed" or "reboot-required");
        return new TaskOutcome(task.Id, succeeded ? "succeeded" : "failed",
            started, DateTimeOffset.UtcNow, results, null);
    }

    /// <summary>One package: machine-wide first, then — and only
    /// under winget's own conclusion that the package declares no
    /// machine installer — once again for the user context.</summary>
    private async Task<PackageOutcome> InstallAsync(string winget, WingetPackage package,
        CancellationToken stop)
    {
        var result = await runner.RunAsync(winget, Arguments(package, machine: true), PackageLimit, stop);
        string? note = null;
        if (result?.ExitCode == NoApplicableInstaller)
        {
            result = await runner.RunAsync(winget, Arguments(package, machine: false), PackageLimit, stop);
            note = "The package declares no installer for all users; installed with its own default.";
        }
        if (result is null)
            return new PackageOutcome(package.Id, "failed", null, "winget does not start.", null);
        var output = Readable(result.Output);
        if (result.TimedOut)
            return new PackageOutcome(package.Id, "failed", null, "Stopped after 30 minutes.", output);

        var (state, reason) = result.ExitCode switch
        {
            NoApplicableInstaller => ("no-installer", "The package has no installer for this device."),
            NoPackageFound => ("not-found", "No package with this id in the winget catalogue."),
            UpdateNotApplicable or InstallAlreadyInstalled or PackageAlreadyInstalled
                => ("already-installed", (string?)null),
            HashMismatch => ("catalogue-outdated",
                "The vendor replaced the file at the catalogue's address; the winget"
                + " catalogue does not know it yet. Nothing was installed; the server"
                + " tries again later."),
            RebootToFinish or RebootForInstall
                => ("reboot-required", "Windows has to restart to finish. RENDAREN does not restart it."),
            RebootInitiated => ("reboot-required", "The installer restarts Windows itself."),
            0 => ("installed", note),
            _ => ("failed", Reasons.GetValueOrDefault(result.ExitCode)
                            ?? $"winget ended with 0x{result.ExitCode:X8}."),
        };
        return new PackageOutcome(package.Id, state, result.ExitCode, reason, output);
    }

    /// <summary>The output winget writes on a console repeats itself
    /// line after line while the download runs, hundreds of lines
    /// long (0.8.1): the bare output did not fit the outcome any
    /// more. winget also writes spinners and progress bars on the
    /// same line, overwriting one another with carriage returns, and
    /// download sizes; what came out of it was garbled and long. Only the
    /// last state of each line stays, empty lines and spinners
    /// fall away, and whatever stretches beyond 4000 characters is
    /// cut from the front — the most recent lines of winget say what
    /// it is doing and why it stops.</summary>
    internal static string Readable(string output)
    {
        var lines = new List<string>();
        foreach (var line in output.Replace("\r\n", "\n").Split('\n'))
        {
            var last = line.Split('\r').LastOrDefault(part => part.Trim().Length > 0)?.Trim() ?? "";
            if (last.Length == 0) continue;
            if (last.All(c => c is ' ' or '-' or '/' or '\\' or '|' or '█' or '░' or '▒')) continue;
            if (last.Any(c => c is '█' or '▒') && last.Contains("MB", StringComparison.Ordinal))
                continue;                                                 // a progress bar with its size
            lines.Add(last);
        }
        var joined = string.Join('\n', lines);
        return joined.Length > MaxOutput ? "…" + joined[^MaxOutput..] : joined;
    }

    /// <summary>Finds winget.exe: the newest App Installer package for
    /// this architecture under WindowsApps, else the alias in the
    /// user's local application data.</summary>
    public static string? Locate()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        var windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        try
        {
            var found = Directory.EnumerateDirectories(windowsApps,
                    "Microsoft.DesktopAppInstaller_*_" + architecture + "__8wekyb3d8bbwe")
                .Select(folder => (Folder: folder,
                    Version: Version.TryParse(Path.GetFileName(folder).Split('_')[1], out var parsed)
                        ? parsed : new Version()))
                .OrderByDescending(f => f.Version)
                .Select(f => Path.Combine(f.Folder, "winget.exe"))
                .FirstOrDefault(File.Exists);
            if (found is not null)
                return found;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            // not readable; the alias below is the fallback
        }
        var alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        return File.Exists(alias) ? alias : null;
    }

    /// <summary>winget according to its argument shape: the id directly
    /// as its own argument (never concatenated into the command line),
    /// --exact matches the id exactly, never the first in a sorted list,
    /// --silent and the agreement switches cover the prompts whose
    /// presence would stop the installation, and --disable-interactivity
    /// forbids prompts (DESIGN.md 2.10.2). With machine the
    /// installation goes --scope machine: all users of the device.</summary>
    private static string[] Arguments(WingetPackage package, bool machine) =>
        [
            "install", "--id", package.Id, "--exact", "--source", "winget",
            "--silent", "--disable-interactivity",
            "--accept-package-agreements", "--accept-source-agreements",
            ..package.Version is { } version ? new[] { "--version", version } : Array.Empty<string>(),
            ..machine ? new[] { "--scope", "machine" } : Array.Empty<string>(),
        ];
}
