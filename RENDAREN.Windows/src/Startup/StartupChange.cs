using System.Diagnostics;

namespace RENDAREN.Windows.Startup;

/// <summary>The outcome of applying one change to a selection of rows: the keys that were changed, one error line
/// per row that failed, and whether the user declined elevation part way through.</summary>
public sealed record StartupBatchResult(IReadOnlyList<string> AppliedKeys,
                                       IReadOnlyList<string> Errors,
                                       bool Canceled);

public static class StartupBatch
{
    /// <summary>Re-reads each entry and applies the change only when it still matches what the row showed, since
    /// the list the rows came from may have gone stale. A failing row is reported and the rest go on; a declined
    /// elevation stops the batch.</summary>
    public static StartupBatchResult Apply(IReadOnlyList<StartupEntry> entries, StartupChange change, StartupLocations locations)
    {
        List<string> applied = [];
        List<string> errors = [];
        var canceled = false;
        foreach (var entry in entries.DistinctBy(static e => e.Key, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var current = StartupInventory.Find(entry.Key, locations);
                if (current is null || current.Command != entry.Command ||
                    !string.Equals(current.TargetPath, entry.TargetPath, StringComparison.OrdinalIgnoreCase) ||
                    current.State != entry.State)
                    throw new InvalidOperationException(Strings.Startup_ChangedSinceRead);
                var allowed = change switch
                {
                    StartupChange.Disable => current.CanDisable,
                    StartupChange.Enable => current.CanEnable,
                    _ => current.CanRemove
                };
                if (!Enum.IsDefined(change) || !allowed)
                    throw new InvalidOperationException(Strings.Startup_ChangedSinceRead);
                StartupChanges.Apply(current, change, locations);
                applied.Add(entry.Key);
            }
            catch (OperationCanceledException) { canceled = true; break; }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException
                                            or UnauthorizedAccessException or System.Security.SecurityException)
            {
                errors.Add(entry.DisplayName + ": " + ex.Message);
            }
        }
        return new StartupBatchResult(applied, errors, canceled);
    }
}

/// <summary>
///  Applies a change through the startup approval value: enabling or disabling writes that value, removal deletes
///  it together with the item's Run value or its Startup folder file. A machine-scope item needs an elevated
///  process, so a non-elevated caller hands it to this executable re-run elevated. A packaged task is enabled or
///  disabled through its own state value and cannot be removed.
/// </summary>
public static class StartupChanges
{
    private const string HelperSwitch = "--rendaren-startup-change";

    /// <summary>The executable re-run elevated. Null means <see cref="Environment.ProcessPath"/>.</summary>
    public static string? HelperExecutable { get; set; }

    /// <summary>Machine-scope writes are a Local Machine key and an All Users folder, so only an elevated
    /// process may make them. The per-user hive and folder need no elevation at all.</summary>
    public static bool IsElevated { get; } = new System.Security.Principal.WindowsPrincipal(
        System.Security.Principal.WindowsIdentity.GetCurrent())
        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

    public static bool NeedsElevation(StartupEntry entry) =>
        entry.Source.Scope == StartupScope.Machine && !IsElevated;

    public static void Apply(StartupEntry entry, StartupChange change, StartupLocations? locations = null)
    {
        locations ??= StartupLocations.System;
        Validate(entry.Source, entry.Name);
        if (!Enum.IsDefined(change))
            throw new ArgumentException(Strings.Startup_InvalidName);
        if (entry.Source.Kind == StartupSourceKind.PackagedTask)
        {
            if (change == StartupChange.Remove)
                throw new InvalidOperationException(Strings.Startup_PackageNoRemove);
            var current = StartupInventory.Find(entry.Key, locations);
            if (current?.State is not (StartupState.Enabled or StartupState.Disabled))
                throw new InvalidOperationException(Strings.Startup_PackageLocked);
            using var key = locations.UserHive.CreateSubKey(locations.PackageTaskRoot + "\\" + entry.Name, true)!;
            key.SetValue("State", change == StartupChange.Enable ? 2 : 1, Microsoft.Win32.RegistryValueKind.DWord);
            if (change == StartupChange.Enable)
                key.SetValue("UserEnabledStartupOnce", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
        else
        {
            if (change != StartupChange.Remove && entry.State == StartupState.ApprovalWithoutItem)
                throw new InvalidOperationException(Strings.Startup_NoItemToEnable);
            if (ReferenceEquals(locations, StartupLocations.System) && NeedsElevation(entry))
            {
                RunElevated(entry.Source, entry.Name, change);
                return;
            }
            ApplyHere(locations, entry.Source, entry.Name, change, DateTime.UtcNow);
        }
    }

    /// <summary>Writes without elevating. Internal so a test can exercise every branch of
    /// <see cref="Apply"/> against a scratch hive and folder — the elevation prompt makes that path itself
    /// untestable, and this body is otherwise identical.</summary>
    internal static void ApplyHere(StartupLocations locations, StartupSource source, string name,
                                   StartupChange change, DateTime nowUtc)
    {
        var (hive, subkey) = locations.ApprovalKey(source);
        if (change == StartupChange.Remove)
        {
            var run = locations.RunKey(source);
            if (run is { } runKey)
            {
                var (runHive, runSubkey) = runKey;
                using var key = runHive.OpenSubKey(runSubkey, true);
                key?.DeleteValue(name, throwOnMissingValue: false);
            }
            else
            {
                var shortcut = Path.Combine(locations.Folder(source.Scope), name);
                // Only the loose file: removing the shortcut is what removing the row means, not deleting what
                // it points at.
                if (File.Exists(shortcut))
                    File.Delete(shortcut);
            }
            using var approval = hive.OpenSubKey(subkey, true);
            approval?.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            using var key = hive.CreateSubKey(subkey, true)!;
            key.SetValue(name, StartupApproval.Create(change == StartupChange.Enable, nowUtc), Microsoft.Win32.RegistryValueKind.Binary);
        }
    }

    /// <summary>
    ///  The elevated process. Re-running the same executable with a switch keeps this a single-file app — there is
    ///  no second binary to ship alongside.
    /// </summary>
    public static bool TryRunElevatedHelper(string[] args)
    {
        if (args.Length != 4 || args[0] != HelperSwitch)
            return false;
        try
        {
            var name = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(args[3]));
            if (!StartupSource.TryParse(args[1], out var source) ||
                !Enum.TryParse(args[2], ignoreCase: true, out StartupChange requested) ||
                !Enum.IsDefined(requested))
            {
                Environment.ExitCode = 2;
                return true;
            }
            Validate(source, name);
            // Package state lives in the user's own hive, so it is never routed to this helper.
            if (source.Kind == StartupSourceKind.PackagedTask)
            {
                Environment.ExitCode = 2;
                return true;
            }
            ApplyHere(StartupLocations.System, source, name, requested, DateTime.UtcNow);
            Environment.ExitCode = 0;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IOException
                                       or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Environment.ExitCode = 3;
        }
        return true;
    }

    private static void RunElevated(StartupSource source, string name, StartupChange change)
    {
        var executable = HelperExecutable ?? Environment.ProcessPath
            ?? throw new InvalidOperationException(Strings.Startup_ElevationFailed);
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            // Base64, never raw: a name can contain any character a quoted argument cannot carry.
            Arguments = $"{HelperSwitch} {source.Id} {change} {Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name))}"
        };
        try
        {
            using var ps = Process.Start(info) ?? throw new InvalidOperationException(Strings.Startup_ElevationFailed);
            ps.WaitForExit();
            if (ps.ExitCode != 0)
                throw new InvalidOperationException(string.Format(Strings.Startup_HelperFailed, ps.ExitCode));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new OperationCanceledException(Strings.Startup_ElevationDeclined, ex);
        }
    }

    /// <summary>
    ///  Rejects anything that could name something other than one item on the scope's own surface. Path separators
    ///  and traversal are the interesting cases: a folder entry is meant to be a leaf, and a controlled parent could
    ///  otherwise point the elevated helper at a different item for the same scope.
    /// </summary>
    private static void Validate(StartupSource source, string name)
    {
        if (!Enum.IsDefined(source.Kind) || !Enum.IsDefined(source.Scope))
            throw new ArgumentException(Strings.Startup_InvalidName);
        if (source.Kind == StartupSourceKind.PackagedTask)
        {
            // A two-part name, each part a plain leaf, and user scope alone.
            var parts = name.Split('\\');
            if (source.Scope != StartupScope.User || parts.Length != 2 ||
                parts.Any(static p => string.IsNullOrWhiteSpace(p) || p.Length > 255 || p == "." || p == ".." ||
                                       p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                throw new ArgumentException(Strings.Startup_InvalidName);
            return;
        }
        if (string.IsNullOrEmpty(name) || name.Length > 260)
            throw new ArgumentException(Strings.Startup_InvalidName);
        if (source.Kind == StartupSourceKind.StartupFolder &&
            (name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
             !string.Equals(Path.GetFileName(name), name, StringComparison.Ordinal)))
            throw new ArgumentException(Strings.Startup_InvalidName);
    }
}
