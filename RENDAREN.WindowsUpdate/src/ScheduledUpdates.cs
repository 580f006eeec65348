/*
 * Schedules one-time elevated installs of a chosen set of updates through the Windows Task
 * Scheduler COM service, and later runs, lists and removes those tasks. Create checks the
 * selection, time and executable location, then registers a task whose arguments hold a plan ID
 * and the serialized selection. List and RunAsync parse those same arguments back. RunAsync
 * searches again, installs only if every wanted ID and revision is still offered, logs the outcome
 * and finally deletes its own task. Task names, the switch and the selection format are shared
 * between these methods, so changing one side breaks the others.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text;

namespace RENDAREN.WindowsUpdate;

/// <summary>
/// Creates an already-approved, elevated scheduled task for the exact content
/// update selection. No UI, recurring trigger, principal action, secret, or
/// mutable command line is stored: the launcher uses a protected standalone
/// executable and one opaque plan unique to this task.
/// </summary>
internal static class ScheduledUpdates
{
    private const string Prefix = "RENDAREN.WindowsUpdate - ";
    private const string Switch = "--scheduled-install";
    private const int MaxUpdates = 64;

    /// <summary>
    /// Rejects empty or over-64 selections, duplicate IDs regardless of case, non-"D" GUIDs and
    /// negative revisions. It emits comma-separated "guid:revision" pairs, with each GUID
    /// re-rendered in lowercase "D" form.
    /// </summary>
    internal static string SerializeSelection(IEnumerable<PlannedUpdate> selection)
    {
        var values = selection.ToArray();
        if (values.Length is < 1 or > MaxUpdates ||
            values.DistinctBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Count() != values.Length ||
            values.Any(x => !Guid.TryParseExact(x.Id, "D", out _) || x.Revision < 0))
            throw new ArgumentException(Strings.Plan_InvalidSelection);
        return string.Join(",", values.Select(x =>
            $"{Guid.Parse(x.Id):D}:{x.Revision.ToString(CultureInfo.InvariantCulture)}"));
    }

    internal static IReadOnlyList<PlannedUpdate> ParseSelection(string serialized)
    {
        // A "D" GUID is 36 characters, so 64 pairs with short revisions stay well under this
        // 4096-character cap.
        if (string.IsNullOrWhiteSpace(serialized) || serialized.Length > 4096)
            throw new ArgumentException(Strings.Plan_InvalidSelection);
        var result = new List<PlannedUpdate>();
        foreach (var part in serialized.Split(','))
        {
            var split = part.Split(':');
            // NumberStyles.None refuses signs, spaces and separators, so "-1", " 3" or "1,000" all
            // fail here.
            if (split.Length != 2 || !Guid.TryParseExact(split[0], "D", out var id) ||
                !int.TryParse(split[1], NumberStyles.None, CultureInfo.InvariantCulture, out var revision) ||
                revision < 0)
                throw new ArgumentException(Strings.Plan_InvalidSelection);
            result.Add(new PlannedUpdate(id.ToString("D"), revision));
        }
        // Parsing alone would accept "a:1,a:1" or 65 pairs; serializing the result reapplies the
        // count and uniqueness rules.
        _ = SerializeSelection(result); // enforce count and uniqueness.
        return result;
    }

    internal static void ValidateTime(DateTime local, DateTime now)
    {
        // With now at 10:00, the earliest accepted time is just after 10:05 and the latest is one
        // year on. UTC values are refused because the trigger stores a wall-clock string with no
        // offset. Skipped or repeated daylight-saving times are refused because they do not map to
        // exactly one instant.
        if (local.Kind == DateTimeKind.Utc || local <= now.AddMinutes(5) || local > now.AddYears(1) ||
            TimeZoneInfo.Local.IsInvalidTime(DateTime.SpecifyKind(local, DateTimeKind.Unspecified)) ||
            TimeZoneInfo.Local.IsAmbiguousTime(DateTime.SpecifyKind(local, DateTimeKind.Unspecified)))
            throw new ArgumentOutOfRangeException(nameof(local), Strings.Plan_InvalidTime);
    }

    internal static string FindProtectedExecutable()
    {
        // Only the executable next to the running assembly is used, and it must lie under a
        // Program Files folder.
        var executable = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "RENDAREN.WindowsUpdate.exe"));
        if (!File.Exists(executable))
            throw new InvalidOperationException(Strings.Plan_StandaloneMissing);
        var candidateRoots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        };
        // Appending the separator keeps a sibling folder such as "Program FilesX\..." from
        // matching "Program Files".
        var trusted = candidateRoots.Where(x => !string.IsNullOrWhiteSpace(x)).Any(root =>
            executable.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) +
                Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        if (!trusted) throw new InvalidOperationException(Strings.Plan_ProtectedInstall);
        return executable;
    }

    private static dynamic Connect()
    {
        // A missing ProgID means the Task Scheduler COM service cannot be created on this machine.
        var type = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException(Strings.Plan_SchedulerUnavailable);
        dynamic service = Activator.CreateInstance(type)!;
        service.Connect();
        return service;
    }

    internal static ScheduledUpdateInfo Create(DateTime atLocal, IReadOnlyList<UpdateItem> updates)
    {
        // Elevation, time, interactivity and selection are all checked before any scheduler call,
        // so a rejected request registers nothing.
        if (!UpdateAgent.IsElevated) throw new UnauthorizedAccessException(Strings.Install_NeedsAdmin);
        ValidateTime(atLocal, DateTime.Now);
        if (updates.Any(u => u.NeedsUserInput))
            throw new InvalidOperationException(Strings.Plan_InteractiveNotSupported);
        var selection = SerializeSelection(updates.Select(u => new PlannedUpdate(u.Id, u.Revision)));
        var exe = FindProtectedExecutable();
        // A "N" GUID is 32 hex digits with no dashes; Delete and RunAsync accept only that shape
        // after the prefix.
        var taskName = Prefix + Guid.NewGuid().ToString("N");
        var account = WindowsIdentity.GetCurrent().Name;

        dynamic service = Connect();
        dynamic root = service.GetFolder("\\");
        dynamic task = service.NewTask(0);
        task.RegistrationInfo.Description = Strings.Plan_TaskDescription;
        task.Principal.UserId = account;
        // TASK_LOGON_INTERACTIVE_TOKEN runs the task only while this account is logged on, using
        // its existing session token.
        task.Principal.LogonType = 3;       // interactive token: no secret or app prompt.
        task.Principal.RunLevel = 1;        // highest available.
        task.Settings.Enabled = true;
        task.Settings.StartWhenAvailable = false;
        task.Settings.WakeToRun = false;
        task.Settings.DisallowStartIfOnBatteries = true;
        task.Settings.StopIfGoingOnBatteries = false;
        task.Settings.ExecutionTimeLimit = "PT0S"; // explicit unlimited update work.
        task.Settings.MultipleInstances = 2;       // ignore a second start rather than double-run.
        // The 1 and 0 passed to Create select a one-time trigger and an executable action.
        dynamic trigger = task.Triggers.Create(1); // TASK_TRIGGER_TIME.
        trigger.StartBoundary = atLocal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        dynamic action = task.Actions.Create(0);
        action.Path = exe;
        action.WorkingDirectory = Path.GetDirectoryName(exe);
        // Produces "--scheduled-install <32 hex digits> <selection>". The spaces are the only
        // separators List relies on, and the selection itself contains none.
        action.Arguments = $"{Switch} {taskName[Prefix.Length..]} {selection}";

        const int create = 2; // TASK_CREATE
        const int interactiveToken = 3;
        // Passing the account with a null password works here because the logon type is an
        // interactive token.
        _ = root.RegisterTaskDefinition(taskName, task, create, account, null, interactiveToken);
        return new ScheduledUpdateInfo(taskName, atLocal, updates.Count);
    }

    internal static IReadOnlyList<ScheduledUpdateInfo> List()
    {
        dynamic root = Connect().GetFolder("\\");
        // Flag 1 asks for hidden tasks too; the COM collection is indexed from 1 through Count.
        dynamic tasks = root.GetTasks(1);
        var result = new List<ScheduledUpdateInfo>();
        for (var i = 1; i <= (int)tasks.Count; i++)
        {
            dynamic registered = tasks.Item(i);
            var name = (string)registered.Name;
            if (!name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            try
            {
                dynamic definition = registered.Definition;
                dynamic action = definition.Actions.Item(1);
                var command = (string)action.Arguments;
                // A prefixed name alone is not enough: the switch, a name matching the embedded
                // plan ID and a parseable selection must also agree.
                if (!command.StartsWith(Switch + " ", StringComparison.Ordinal)) continue;
                var parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 3 || !name.Equals(Prefix + parts[1], StringComparison.OrdinalIgnoreCase)) continue;
                var selection = ParseSelection(parts[2]);
                dynamic trigger = definition.Triggers.Item(1);
                if (!DateTime.TryParse((string)trigger.StartBoundary, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var due)) continue;
                // Tasks whose start time is more than a month in the past are left out of the
                // list.
                if (due > DateTime.Now.AddMonths(-1))
                    result.Add(new ScheduledUpdateInfo(name, due, selection.Count));
            }
            catch (Exception)
            {
                // A stale/corrupt task from another vendor must not break normal app or CLI use.
            }
        }
        return result.OrderBy(x => x.DueLocal).ToArray();
    }

    internal static void Delete(string taskName)
    {
        if (!UpdateAgent.IsElevated) throw new UnauthorizedAccessException(Strings.Install_NeedsAdmin);
        // Only names made of the prefix plus a 32-digit "N" GUID are deleted, so other tasks in
        // the root folder cannot be removed through here.
        if (!taskName.StartsWith(Prefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(taskName[Prefix.Length..], "N", out _))
            throw new ArgumentException(Strings.Plan_InvalidSelection);
        dynamic root = Connect().GetFolder("\\");
        root.DeleteTask(taskName, 0);
    }

    /// <summary>Hidden service path; exactly one plan ID and no ambient input.</summary>
    internal static async Task<int> RunAsync(string planId, string selectionText)
    {
        try
        {
            if (!Guid.TryParseExact(planId, "N", out _))
                throw new ArgumentException(Strings.Plan_InvalidSelection);
            if (!UpdateAgent.IsElevated) throw new UnauthorizedAccessException(Strings.Install_NeedsAdmin);
            var wanted = ParseSelection(selectionText);
            // The search is run again because the update set may have changed since scheduling.
            var search = await UpdateAgent.SearchAsync(true, CancellationToken.None);
            var selected = search.Updates.Where(item => wanted.Any(x =>
                x.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase) && x.Revision == item.Revision)).ToList();
            // If any wanted ID and revision pair is no longer offered, nothing is installed (exit
            // 2). A partial set is never installed.
            if (selected.Count != wanted.Count)
            {
                Log(Strings.Plan_SkippedChangedUpdates);
                return 2;
            }
            if (selected.Any(u => u.NeedsUserInput))
            {
                Log(Strings.Plan_InteractiveNotSupported);
                return 3;
            }
            var result = await UpdateAgent.InstallAsync(selected, null, CancellationToken.None);
            foreach (var item in result.Updates)
                Log($"{item.Id} : {item.Result} ({item.HResult})");
            Log(result.RebootRequired ? Strings.Plan_RebootPending : Strings.Plan_CompletedNoReboot);
            // Exit codes are 0 for full success, 1 for an exception, 2 for changed updates, 3 for
            // updates needing input, and 4 for any failed item or a cancelled install.
            return result.Updates.All(u => u.Succeeded) && !result.Cancelled ? 0 : 4;
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            return 1;
        }
        finally
        {
            // Completed work/failure is represented by logs and installation
            // state. Remove exactly our own one-run task.
            if (Guid.TryParseExact(planId, "N", out _) && UpdateAgent.IsElevated)
            {
                try
                {
                    Delete(Prefix + planId);
                }
                catch (Exception ex)
                {
                    Log("Could not remove completed task: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Appends a timestamped line to a log under the running account's local application data
    /// folder. I/O and access errors are swallowed, so logging never throws into the caller's
    /// finally block.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RENDAREN", "WindowsUpdate");
            Directory.CreateDirectory(path);
            File.AppendAllText(Path.Combine(path, "scheduled-install.log"),
                DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture) + " " + message +
                Environment.NewLine, Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
