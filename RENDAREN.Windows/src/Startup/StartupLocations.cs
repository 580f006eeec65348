using Microsoft.Win32;

namespace RENDAREN.Windows.Startup;

/// <summary>
/// Where startup entries live on this machine.
/// </summary>
/// <remarks>
/// <para>
/// Everything here is derived in one place and nowhere else, so a test that needs to rewire where
/// things live constructs one with <see cref="StartupLocations"/> passed around by hand rather than by
/// scripting what the system would say back.
/// Scanning, toggling, removing and restoring all ask the same object, so a test that rewires where
/// things live and one that asserts against a real account's resolve to the same places rather than two
/// places that happen to agree.
/// </para>
/// <para>
/// <see cref="UserHive"/> is written as <c>HKEY_CURRENT_USER\...</c> but need not literally be it.
/// The hive is a handle to whichever hive is to be acted on, not to the logical address being shown.
/// </para>
/// </remarks>
public sealed class StartupLocations
{
    /// <summary>
    /// The hive for the account being managed.
    /// </summary>
    public required RegistryKey UserHive { get; init; }

    /// <summary>
    /// The hive for the machine, viewed as a 64-bit machine - the one entries of a 64-bit machine's own
    /// <c>Run</c> keys live in.
    /// </summary>
    public required RegistryKey MachineHive { get; init; }

    /// <summary>
    /// The hive for the machine, viewed as a 32-bit machine - entries for 32-bit programs live in the
    /// <c>Software\Microsoft\Windows\CurrentVersion\Run</c> key of that view.
    /// </summary>
    public required RegistryKey MachineHive32 { get; init; }

    /// <summary>
    /// The account's own Startup folder.
    /// </summary>
    public required string UserFolder { get; init; }

    /// <summary>
    /// The computer's own Startup folder, which every account shares.
    /// </summary>
    public required string MachineFolder { get; init; }

    /// <summary>
    /// The prefix a path takes within <see cref="UserHive"/> - nothing by default.
    /// </summary>
    public string UserPrefix { get; init; } = "";

    /// <summary>
    /// The prefix a path takes within the 64-bit machine view - nothing by default.
    /// </summary>
    public string MachinePrefix { get; init; } = "";

    /// <summary>
    /// The prefix a path takes within the 32-bit machine view - nothing by default.
    /// </summary>
    public string Machine32Prefix { get; init; } = "";

    /// <summary>
    /// Packaged startup tasks known to the system, found by the platform rather than by anything here.
    /// </summary>
    public Func<ICollection<string>, IEnumerable<StartupPackage>> Packages { get; init; }
        = _ => [];

    /// <summary>
    /// Where the account this process is running as is.
    /// </summary>
    public static StartupLocations System { get; } = new StartupLocations
    {
        UserHive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default),
        MachineHive = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default),
        MachineHive32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
        UserFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        MachineFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
        Packages = PackagedStartup.ReadPackages,
    };
    
    /// <summary>
    /// The key the <c>Run</c> keys live beneath.
    /// </summary>
    private const string CurrentVersion = @"Software\Microsoft\Windows\CurrentVersion";

    /// <summary>
    /// The key holding the given entry's autostart, whether one exists there.
    /// </summary>
    internal (RegistryKey Hive, string Path)? RunKey(StartupSource source)
        => (source.Scope, source.Kind) switch
        {
            (StartupScope.User, StartupSourceKind.Run) =>
            (UserHive, UserPrefix + CurrentVersion + @"\Run"),

            (StartupScope.User, StartupSourceKind.Run32) =>
                (UserHive, UserPrefix + @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),

            (StartupScope.Machine, StartupSourceKind.Run) =>
                (MachineHive, MachinePrefix + CurrentVersion + @"\Run"),

            (StartupScope.Machine, StartupSourceKind.Run32) =>
                (MachineHive32, Machine32Prefix + CurrentVersion + @"\Run"),
            
            _ => null,
        };

    /// <summary>
    /// The key holding the marker set where this entry's source records which entries are disabled.
    /// </summary>
    internal (RegistryKey Hive, string Path) ApprovalKey(StartupSource source)
        => source.Scope is StartupScope.User
        ? (UserHive,
            UserPrefix + @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + source.Kind)
        : (MachineHive,
            MachinePrefix + @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + source.Kind);

    /// <summary>
    /// The folder a scope's Startup folder lives at.
    /// </summary>
    internal string Folder(StartupScope scope) => scope switch
    {
        StartupScope.User => UserFolder,
        _ => MachineFolder
        
    };

    /// <summary>
    /// Where a packaged task's entry lives within the account's hive, as a path to quote back rather than
    /// a handle to anything.
    /// </summary>
    internal string PackageTaskRoot
        => $@"{UserPrefix}Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion" +
           @"\AppModel\SystemAppData";

    /// <summary>
    /// Where the given entry's autostart is in the system, for quoting back to the user - a registry path
    /// rather than a filesystem one where it is a registry entry. Read-only, and only for presentation.
    /// </summary>
    public string LocationOf(StartupSource source, string name)
    {
        if (source.Kind is StartupSourceKind.StartupFolder)
        {
            return Path.Combine(Folder(source.Scope), name);
        }

        if (source.Kind is StartupSourceKind.PackagedTask)
        {
            return $@"{UserHive.Name}\{PackageTaskRoot}\{name}";
        }

        return RunKey(source) is var (hive, path) ? $@"{hive.Name}\{path}\{name}" : "";
    }
}
