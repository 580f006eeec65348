namespace RENDAREN.Windows.Startup;

/// <summary>
/// One program with every startup registration that starts it.
/// </summary>
public sealed record StartupApplication(string Id, string Name, IReadOnlyList<StartupEntry> Entries);

/// <summary>
/// Decides which entries are registrations of the same application.
/// </summary>
public static class StartupApplications
{
    // Hosts that run code of other programs: their path says nothing about which application an entry belongs to.
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "rundll32.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe",
        "regsvr32.exe", "dllhost.exe", "svchost.exe", "dotnet.exe", "java.exe", "javaw.exe", "python.exe",
        "pythonw.exe", "node.exe", "wsl.exe", "bash.exe", "wt.exe", "explorer.exe", "msiexec.exe",
    };

    /// <summary>
    /// Every entry's key, to the application it belongs to. Pure: no registry access.
    /// </summary>
    /// <remarks>
    /// Grouping is by the program that runs, never by display name.
    /// </remarks>
    public static IReadOnlyDictionary<string, StartupApplication> Group(IReadOnlyList<StartupEntry> entries)
    {
        var result = new Dictionary<string, StartupApplication>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in entries.GroupBy(Identity, StringComparer.OrdinalIgnoreCase))
        {
            var members = group.ToArray();
            var first = members[0];
            var name = group.Key.StartsWith("exe:", StringComparison.Ordinal) ? Path.GetFileName(first.TargetPath!) : first.ApplicationName ?? first.DisplayName;
            var application = new StartupApplication(group.Key, name, members);
            foreach (var entry in members)
            {
                result[entry.Key] = application;
            }
        }

        return result;
    }

    private static string Identity(StartupEntry entry)
    {
        if (entry.State != StartupState.ApprovalWithoutItem)
        {
            if (entry.Source.Kind == StartupSourceKind.PackagedTask && entry.Name.IndexOf('\\') is > 0 and var slash)
            {
                return "package:" + entry.Name[..slash];
            }

            if (entry.TargetPath is { } target && Path.IsPathFullyQualified(target)
                && string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase)
                && !Hosts.Contains(Path.GetFileName(target)))
            {
                return "exe:" + target;
            }
        }

        // Orphan approval records and entries without an identifiable executable stay on their own.
        return "entry:" + entry.Key;
    }
}
