/*
 * Runs diagnostic recipes and their repair actions on the local machine and returns findings or
 * repair reports. RunAsync runs a catalog script through RunPowerShellAsync and reads its standard
 * output as JSON findings. RunActionAsync first checks the function name and maps the built-in
 * health recipe to the recipe that defines the function. It then either runs one of the built-in
 * repairs in process or sends a JSON request to the recipe's action script. The built-in repairs
 * re-read live registry, service or file state, throw Repair_Drift when that state no longer
 * matches, and record their changes through RepairTransactions.Default.
 */
using System.Collections.Concurrent;
using System.Security.Principal;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RENDAREN.Admin.Repairs;
using Microsoft.Win32;

namespace RENDAREN.Admin;

public static partial class DiagnosticRunner {
  /// <summary>
  /// PowerShell bootstrap passed as the encoded command. It reads all of stdin as UTF-8, treats the
  /// text before the first NUL as the script and the rest as $RendarenInput, and then dot-sources
  /// the script. Script text must therefore contain no NUL.
  /// </summary>
  const string Loader = "$ProgressPreference = 'SilentlyContinue'; $r = New-Object System.IO.StreamReader([Console]::OpenStandardInput(), (New-Object System.Text.UTF8Encoding $false)); $RendarenInput = $r.ReadToEnd(); $i = $RendarenInput.IndexOf([char]0); $s = [scriptblock]::Create($RendarenInput.Substring(0, $i)); $RendarenInput = $RendarenInput.Substring($i + 1); Remove-Variable r, i; . $s";
  /// <summary>
  /// The script's stdout must be a JSON array of findings. Every returned finding gets the same UTC
  /// CollectedAt.
  /// </summary>
  public static async Task<IReadOnlyList<Finding>> RunAsync(string recipeId,
      CancellationToken cancellationToken) {
    // Output that deserializes to null ("null") throws Runner_NoFindings, and "[]" gives an empty
    // list. Each finding is copied with its State passed through FindingStates.Key.
    var findings = (JsonSerializer.Deserialize<List<Finding>>(
            await RunPowerShellAsync(ScriptCatalog.Script(recipeId), null, cancellationToken)
              .ConfigureAwait(false)) ??
        throw new InvalidOperationException(Strings.Runner_NoFindings))
        .Select(f => f with {
          State = FindingStates.Key(f.State)
        })
        .ToList();
    // The SMB signing findings are computed in this process, not by the script, and are added
    // after the script's findings.
    if (recipeId is "smb" or "health")
      findings.AddRange(SmbSigningPolicy.GetLocalFindings());
    // The timestamp is taken once, after both sources finish, so script and local findings carry
    // one shared value.
    var collected = DateTimeOffset.UtcNow;
    return findings.Select(f => f with { CollectedAt = collected }).ToArray();
  }

  /// <summary>
  /// Returns the report text of a built-in repair, or the raw stdout of the recipe's action script
  /// when no built-in branch matches. The branches are tried in order and the first match wins.
  /// </summary>
  public static Task<string> RunActionAsync(string recipeId, CheckAction action,
      IReadOnlyDictionary<string, NetworkCredential> credentials,
      CancellationToken cancellationToken,
      Finding? initiatingFinding = null) {
    // The name must be "Repair-" followed by ASCII letters or digits, e.g. "Repair-StartSpooler".
    // "Get-Item" or "Repair-Start Spooler" throws before any recipe is resolved.
    if (!FunctionPattern().IsMatch(action.Function))
      throw new ArgumentException(Strings.Runner_InvalidAction + " " + action.Function, nameof(action));
    // After this step, a built-in "health" id is replaced by the recipe that defines the function.
    // The branch tests below therefore see the owning recipe's id.
    recipeId = ResolveActionRecipe(recipeId, action, initiatingFinding);
    if (recipeId is "system" or "health" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-RemoveMiniNT")
      return Task.Run(() => {
        // Checked inside the task, so a caller without administrator rights gets a faulted task
        // rather than a synchronous throw.
        if (!IsElevated) throw new UnauthorizedAccessException(Strings.Action_NeedsAdmin);
        // The finding must still be the Warning about the MiniNT key and must carry arguments. A
        // missing finding also fails here, which is why the later uses need no null checks.
        if (initiatingFinding?.State != "Warning" ||
            initiatingFinding.Facts?.GetValueOrDefault("Registry") !=
                @"HKLM:\SYSTEM\CurrentControlSet\Control\MiniNT" ||
            action.Arguments is not { Count: > 0 })
          throw new InvalidOperationException(Strings.Repair_Drift);
        using var winPE = Microsoft.Win32.Registry.LocalMachine
          .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\WinPE");
        using var control = Microsoft.Win32.Registry.LocalMachine
          .OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
        var text = ScriptTexts.BuiltIn("system");
        // Either a WinPE key or a PEBootType value under Control, matched case-insensitively,
        // blocks the repair with the recipe's own MiniNTPEBlocked text.
        if (winPE is not null ||
            (control is not null &&
             control.GetValueNames().Contains("PEBootType",
               StringComparer.OrdinalIgnoreCase)))
          throw new InvalidOperationException(text["MiniNTPEBlocked"]);
        // The MiniNT key is quarantined rather than deleted. On success, BackupTarget is shown so
        // the user can find the copy.
        var operation = new RegistryKeyQuarantineRepair(RegistryHive.LocalMachine,
          @"SYSTEM\CurrentControlSet\Control\MiniNT");
        // The transaction label is the action label, " · " and the finding's next step. The
        // finding's evidence is passed along with the operation.
        var result = RepairTransactions.Default.Execute(initiatingFinding.Check,
          action.Label + " · " + initiatingFinding.NextStep, [operation],
          cancellationToken, initiatingFinding.Evidence);
        // The report is Repair_Result filled with the transaction id and the localized
        // "Repair_State_<Status>" resource. It is followed by either the done text and backup
        // location, or every non-null step error joined with CRLF.
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          (result.Status == RepairStatus.Succeeded
            ? text["MiniNTDone"] + "\r\n" + operation.BackupTarget
            : string.Join("\r\n",
                result.Steps.Select(s => s.Error).Where(e => e is not null)));
      }, cancellationToken);
    // Starts the named service with no state checks. Without a finding, the check id falls back to
    // "<recipe>/<action id>" and the label gets no next-step suffix.
    if (recipeId == "services" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-RetryServiceStart" &&
        action.Arguments?.TryGetValue("Name", out var service) == true)
      return Task.Run(() => {
        var result = RepairTransactions.Default.Execute(
          initiatingFinding?.Check ?? recipeId + "/" + action.Id,
          action.Label + (initiatingFinding == null ? "" : " · " + initiatingFinding.NextStep),
          [new ServiceStartRepair(service)],
          cancellationToken,
          initiatingFinding?.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          string.Join("\r\n", result.Steps.Select(s => s.Error).Where(e => e is not null));
      }, cancellationToken);
    if (recipeId == "events" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-RetryEventServiceStart" &&
        action.Arguments?.TryGetValue("Name", out var eventService) == true)
      return Task.Run(() => {
        // Only Service Control Manager events with one of the listed ids qualify. Null finding
        // fails here too.
        if (initiatingFinding?.Source is not "Service Control Manager" ||
            initiatingFinding.EventId is not (7000 or 7001 or 7009 or 7011 or 7023 or 7024 or 7031 or 7034))
          throw new InvalidOperationException(Strings.Repair_Drift);
        // A missing Start value reads as -1. Anything other than 2 (automatic start) counts as
        // drift.
        using (var key = Registry.LocalMachine
          .OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + eventService)) {
          if (key is null || Convert.ToInt32(
              key.GetValue("Start", -1)) != 2) throw new InvalidOperationException(Strings.Repair_Drift);
        }
        // The service must be exactly Stopped. Starting, paused or running all count as drift.
        using (var controller = new System.ServiceProcess.ServiceController(eventService)) {
          if (controller.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        var result = RepairTransactions.Default.Execute(initiatingFinding.Check,
          action.Label + " · " + initiatingFinding.NextStep,
          [new ServiceStartRepair(eventService)],
          cancellationToken,
          initiatingFinding.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          string.Join("\r\n", result.Steps.Select(s => s.Error).Where(e => e is not null));
      }, cancellationToken);
    // Needs both Name and Provider arguments. Only the three provider and service pairs below are
    // accepted.
    if (recipeId == "events" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-StartEventKnownService" &&
        action.Arguments is { } knownArguments &&
        knownArguments.TryGetValue("Name", out var knownService) &&
        knownArguments.TryGetValue("Provider", out var knownProvider))
      return Task.Run(() => {
        // The event's source must equal the Provider argument, so one finding cannot start an
        // unrelated service.
        if (initiatingFinding?.Source != knownProvider)
          throw new InvalidOperationException(Strings.Repair_Drift);
        var managed = (knownProvider, knownService) switch {
          ("Microsoft-Windows-Search", "WSearch") => true,
          ("Microsoft-Windows-WLAN-AutoConfig", "WlanSvc") => true,
          ("Microsoft-Windows-TerminalServices-RemoteConnectionManager", "TermService") => true,
          _ => false
        };
        if (!managed) throw new InvalidOperationException(Strings.Repair_Drift);
        using (var key = Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Services\" + knownService)) {
          if (key is null) throw new InvalidOperationException(Strings.Repair_Drift);
          // A missing Start value is read as 4 (disabled) and is therefore refused. WSearch is
          // further limited to automatic start (2).
          var start = Convert.ToInt32(key.GetValue("Start", 4));
          if (start == 4 || (knownService == "WSearch" && start != 2))
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        // Remote Desktop is started only while fDenyTSConnections is 0. A missing key or value
        // counts as connections denied.
        if (knownService == "TermService") {
          using var settings = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Terminal Server");
          if (settings is null ||
              Convert.ToInt32(settings.GetValue("fDenyTSConnections", 1)) != 0)
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        using (var controller = new System.ServiceProcess.ServiceController(knownService)) {
          if (controller.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        var result = RepairTransactions.Default.Execute(initiatingFinding.Check,
          action.Label + " · " + initiatingFinding.NextStep,
          [new ServiceStartRepair(knownService)],
          cancellationToken,
          initiatingFinding.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          string.Join("\r\n", result.Steps.Select(s => s.Error).Where(e => e is not null));
      }, cancellationToken);
    if (recipeId == "events" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-EnableEventMinidumps")
      return Task.Run(() => {
        // Throws only when the event is not 1001 and the source is neither listed provider, so
        // either test passes. A null finding fails both tests.
        if (initiatingFinding is not { EventId: 1001 } &&
            initiatingFinding?.Source is not (
              "Microsoft-Windows-WER-SystemErrorReporting" or "BugCheck"))
          throw new InvalidOperationException(Strings.Repair_Drift);
        using var control = Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Control\CrashControl");
        // The CrashControl key must exist, and dumps must still be off (CrashDumpEnabled 0, also
        // when the value is missing).
        if (control is null || Convert.ToInt32(
            control.GetValue("CrashDumpEnabled", 0)) != 0)
          throw new InvalidOperationException(Strings.Repair_Drift);
        // Three value writes in one transaction: CrashDumpEnabled 3 (small memory dump),
        // MinidumpDir unexpanded as %SystemRoot%\Minidump, and LogEvent 1.
        var result = RepairTransactions.Default.Execute(initiatingFinding.Check,
          action.Label + " · " + initiatingFinding.NextStep,
          new IRepairOperation[] {
            new RegistryValueRepair(RegistryHive.LocalMachine,
              @"SYSTEM\CurrentControlSet\Control\CrashControl",
              "CrashDumpEnabled", RegistryValueKind.DWord, 3, false),
            new RegistryValueRepair(RegistryHive.LocalMachine,
              @"SYSTEM\CurrentControlSet\Control\CrashControl",
              "MinidumpDir", RegistryValueKind.ExpandString, @"%SystemRoot%\Minidump",
              false),
            new RegistryValueRepair(RegistryHive.LocalMachine,
              @"SYSTEM\CurrentControlSet\Control\CrashControl",
              "LogEvent", RegistryValueKind.DWord, 1, false)
          },
          cancellationToken,
          initiatingFinding.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          string.Join("\r\n", result.Steps.Select(s => s.Error).Where(e => e is not null));
      }, cancellationToken);
    if (recipeId == "events" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-StartEventSpooler")
      return Task.Run(() => {
        // Only PrintService events 372 or 6161 qualify.
        if (initiatingFinding?.Source != "Microsoft-Windows-PrintService" ||
            initiatingFinding.EventId is not (372 or 6161))
          throw new InvalidOperationException(Strings.Repair_Drift);
        using (var key = Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Services\Spooler")) {
          // A missing Spooler key, or Start 4 (including the default for a missing value), is
          // refused so a disabled spooler is not started.
          if (key is null || Convert.ToInt32(
              key.GetValue("Start", 4)) == 4)
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        using (var controller = new System.ServiceProcess.ServiceController("Spooler")) {
          if (controller.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        var result = RepairTransactions.Default.Execute(initiatingFinding.Check,
          action.Label + " · " + initiatingFinding.NextStep,
          [new ServiceStartRepair("Spooler")],
          cancellationToken,
          initiatingFinding.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          string.Join("\r\n", result.Steps.Select(s => s.Error).Where(e => e is not null));
      }, cancellationToken);
    // Printing-recipe spooler start: no precondition checks, and it works without a finding.
    if (recipeId == "printing" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-StartSpooler")
      return Task.Run(() => {
        var result = RepairTransactions.Default.Execute(initiatingFinding?.Check ??
          recipeId + "/" + action.Id, action.Label + (initiatingFinding == null ? "" : " · " +
          initiatingFinding.NextStep), [new ServiceStartRepair("Spooler")], cancellationToken,
          initiatingFinding?.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" +
            result.Status)) + "\r\n" + string.Join("\r\n",
          result.Steps.Select(step => step.Error).Where(error => error != null));
      }, cancellationToken);
    if (recipeId == "printing" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-QuarantinePrintQueue")
      return Task.Run(() => {
        // Spool files are moved only while the spooler is not Running. Any other status is
        // allowed.
        using (var spooler = new System.ServiceProcess.ServiceController("Spooler")) {
          if (spooler.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        string printerPath = Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS");
        // Local-time cutoff. Only .SPL and .SHD files last written more than 30 minutes ago are
        // moved, so a job written 10 minutes ago stays. No such file, or no folder, counts as
        // drift.
        var cutoff = DateTime.Now.AddMinutes(-30);
        var spoolFiles = Directory.Exists(printerPath) ? Directory.EnumerateFiles(printerPath)
          .Where(path => (Path.GetExtension(path).Equals(".SPL",
              StringComparison.OrdinalIgnoreCase) ||
            Path.GetExtension(path).Equals(".SHD", StringComparison.OrdinalIgnoreCase)) &&
            File.GetLastWriteTime(path) < cutoff).ToArray() : Array.Empty<string>();
        if (spoolFiles.Length == 0)
          throw new InvalidOperationException(Strings.Repair_Drift);
        var store = RepairTransactions.Default;
        // Each spool file is paired with its own quarantine path from the same store that runs the
        // transaction.
        var operation = new PrintQueueRepair(spoolFiles.Select(path => (path,
          store.QuarantinePath())));
        var result = store.Execute(initiatingFinding?.Check ??
          recipeId + "/" + action.Id, action.Label + (initiatingFinding == null ? "" : " · " +
          initiatingFinding.NextStep), [operation], cancellationToken,
          initiatingFinding?.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" +
            result.Status)) + "\r\n" + string.Join("\r\n",
          result.Steps.Select(step => step.Error).Where(error => error != null));
      }, cancellationToken);
    // All five arguments must be present, otherwise this branch is skipped and the request falls
    // through to the action script.
    if (recipeId == "startup" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-RemoveStartupEntry" &&
        action.Arguments is { } startupArguments &&
        startupArguments.TryGetValue("Hive", out var hiveName) &&
        startupArguments.TryGetValue("Key", out var keyPath) &&
        startupArguments.TryGetValue("ValueName", out var valueName) &&
        startupArguments.TryGetValue("Command", out var expectedCommand) &&
        startupArguments.TryGetValue("Target", out var target))
      return Task.Run(() => {
        // Only entries whose Target file no longer exists are removed. An existing target means
        // the finding no longer holds.
        if (File.Exists(target))
          throw new InvalidOperationException(Strings.Repair_Drift);
        var hive = hiveName switch {
          "LocalMachine" => RegistryHive.LocalMachine,
          "CurrentUser" => RegistryHive.CurrentUser,
          _ => throw new InvalidOperationException(Strings.Repair_Drift)
        };
        // The 64-bit registry view is used, so the same key path is read regardless of the process
        // bitness.
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(keyPath);
        if (key is null || !key.GetValueNames().Contains(valueName,
            StringComparer.OrdinalIgnoreCase))
          throw new InvalidOperationException(Strings.Repair_Drift);
        // The raw value is read without expanding environment names, so it can be compared with
        // the command text the script reported.
        var value = key.GetValue(valueName, null,
          RegistryValueOptions.DoNotExpandEnvironmentNames);
        // The command must match exactly (ordinal, case-sensitive). Any edit since the scan stops
        // the removal.
        if (!string.Equals(Convert.ToString(value), expectedCommand, StringComparison.Ordinal))
          throw new InvalidOperationException(Strings.Repair_Drift);
        // The current kind and unexpanded value are handed to the operation along with the key and
        // name.
        var operation = new RegistryValueRepair(hive, keyPath, valueName,
          key.GetValueKind(valueName), value, true);
        var result = RepairTransactions.Default.Execute(initiatingFinding?.Check ??
          recipeId + "/" + action.Id, action.Label + (initiatingFinding == null ? "" : " · " +
          initiatingFinding.NextStep), [operation], cancellationToken, initiatingFinding?.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          string.Join("\r\n", result.Steps.Select(s => s.Error).Where(e => e is not null));
      }, cancellationToken);
    // Same three CrashControl writes as the events branch. This one needs no finding, but still
    // requires dumps to be off.
    if (recipeId == "crash-dump" && ScriptCatalog.Find(recipeId).BuiltIn &&
        action.Function == "Repair-EnableMinidumps")
      return Task.Run(() => {
        using (var control = Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Control\CrashControl")) {
          if (control is null || Convert.ToInt32(
              control.GetValue("CrashDumpEnabled", 0)) != 0)
            throw new InvalidOperationException(Strings.Repair_Drift);
        }
        var result = RepairTransactions.Default.Execute(initiatingFinding?.Check ??
          recipeId + "/" + action.Id, action.Label + (initiatingFinding == null ? "" : " · " +
          initiatingFinding.NextStep), new IRepairOperation[] {
            new RegistryValueRepair(RegistryHive.LocalMachine,
              @"SYSTEM\CurrentControlSet\Control\CrashControl",
              "CrashDumpEnabled", RegistryValueKind.DWord, 3, false),
            new RegistryValueRepair(RegistryHive.LocalMachine,
              @"SYSTEM\CurrentControlSet\Control\CrashControl",
              "MinidumpDir", RegistryValueKind.ExpandString,
              @"%SystemRoot%\Minidump", false),
            new RegistryValueRepair(RegistryHive.LocalMachine,
              @"SYSTEM\CurrentControlSet\Control\CrashControl",
              "LogEvent", RegistryValueKind.DWord, 1, false)
          }, cancellationToken, initiatingFinding?.Evidence);
        return string.Format(Strings.Repair_Result, result.Id,
          Strings.ResourceManager.GetString("Repair_State_" + result.Status)) + "\r\n" +
          string.Join("\r\n", result.Steps.Select(s => s.Error).Where(e => e is not null));
      }, cancellationToken);
    // Fallback request for the action script, delivered on stdin after the NUL as $RendarenInput.
    // Null arguments become an empty object.
    var body = new Dictionary<string, object?> {
      ["Function"] = action.Function,
      ["Arguments"] = action.Arguments ?? new Dictionary<string, string>(),
      ["Credentials"] = action.CredentialInputs
        .Where(name => credentials?.ContainsKey(name) == true)
        .ToDictionary(name => name, name => {
          // Only names listed in CredentialInputs and present in the supplied dictionary are sent.
          // A null dictionary sends none.
          NetworkCredential value = credentials![name];
          return new Dictionary<string, string> {
            ["UserName"] = string.IsNullOrEmpty(value.Domain)
              ? value.UserName : value.Domain + @"\" + value.UserName,
            ["Password"] = value.Password
          };
        })
    };
    return RunPowerShellAsync(
      ScriptCatalog.ActionScript(recipeId), JsonSerializer.Serialize(body), cancellationToken);
  }

  /// <summary>
  /// Returns the id unchanged unless it is the built-in "health" recipe. In that case it picks the
  /// health recipe whose body defines the function.
  /// </summary>
  internal static string ResolveActionRecipe(string recipeId, CheckAction action,
      Finding? finding) {
    if (recipeId != "health" || !ScriptCatalog.Find(recipeId).BuiltIn) return recipeId;
    // Owners are health recipes with a line starting "function <name>", matched case-insensitively
    // and per line. \b keeps Repair-Start from matching Repair-StartSpooler.
    var owners = ScriptCatalog.All
      .Where(r => r.Health && Regex.IsMatch(r.Body, @"(?im)^\s*function\s+" +
        Regex.Escape(action.Function) + @"\b")).ToArray();
    // When the finding names its recipe, that recipe must be among the owners, else
    // Runner_InvalidAction. More than one owner with that id also throws, from SingleOrDefault.
    if (!string.IsNullOrEmpty(finding?.RecipeId))
      return owners.SingleOrDefault(r => r.Id == finding.RecipeId)?.Id ??
        throw new InvalidOperationException(Strings.Runner_InvalidAction);
    // Without a recipe hint, exactly one owner must exist. Zero or two owners both throw.
    return owners.Length == 1 ? owners[0].Id :
      throw new InvalidOperationException(Strings.Runner_InvalidAction);
  }

  /// <summary>
  /// Returns stdout only for exit code 0 with no error on stderr. Cancellation kills the process
  /// tree and rethrows.
  /// </summary>
  internal static async Task<string> RunPowerShellAsync(string script, string? input,
      CancellationToken cancellationToken) {
    // On Windows the full path to Windows PowerShell in the system directory is used; elsewhere
    // pwsh is found on PATH.
    var startInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? Path.Combine(Environment.SystemDirectory,
      @"WindowsPowerShell\v1.0\powershell.exe") : "pwsh") {
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
      RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
    };
    // ArgumentList passes each item as a separate argument, so no quoting is needed.
    // -EncodedCommand takes Base64 of UTF-16LE, which is why Encoding.Unicode is used.
    foreach (var item in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand",
        Convert.ToBase64String(Encoding.Unicode.GetBytes(Loader)) })
      startInfo.ArgumentList.Add(item);
    using var process = new Process { StartInfo = startInfo };
    if (!process.Start()) throw new InvalidOperationException(Strings.Runner_NotStarted);
    // Both output pipes are drained before stdin is written, so a chatty script cannot fill a pipe
    // and block while this side is still writing.
    var output = process.StandardOutput.ReadToEndAsync();
    var errors = process.StandardError.ReadToEndAsync();
    // Disposing the writer closes stdin. The loader's ReadToEnd waits for that before the script
    // starts. A null input still sends the trailing NUL, leaving $RendarenInput empty.
    using (var stdin = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
      await stdin.WriteAsync(script + "\0" + input).ConfigureAwait(false);
    // Only the wait observes the token. Writing stdin and reading output are not cancelled.
    try { await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false); }
    catch (OperationCanceledException) {
      // Kill(true) stops child processes too. InvalidOperationException is ignored because the
      // process may exit between the check and the kill.
      try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
      // Waits without the token and drains both readers so the disposed process leaves no pending
      // reads, then rethrows the cancellation.
      await process.WaitForExitAsync(); await Task.WhenAll(output, errors); throw;
    }
    var stdout = await output;
    var stderr = await errors;
    // The failure message holds the exit code, then stderr and stdout, for diagnosis.
    return process.ExitCode == 0 && !HasErrors(stderr)
      ? stdout
      : throw new InvalidOperationException(
        string.Format(Strings.Runner_Errors, process.ExitCode) + "\n" + stderr + "\n" + stdout);
  }

  /// <summary>
  /// Blank stderr is no error. Plain text is always an error. CLIXML output counts only if it holds
  /// a record tagged S="Error", so output from other streams in that format does not fail the run.
  /// </summary>
  static bool HasErrors(string errors) =>
    !string.IsNullOrWhiteSpace(errors) &&
    (!errors.TrimStart().StartsWith("#< CLIXML") || errors.Contains("S=\"Error\""));
  /// <summary>
  /// Anchored at both ends, so the whole name must match. Letters are ASCII only.
  /// </summary>
  [GeneratedRegex(@"^Repair-[A-Za-z0-9]+$")]
  private static partial Regex FunctionPattern();

  /// <summary>
  /// Evaluated once and cached for the process's lifetime. Later elevation changes are not seen.
  /// </summary>
  public static bool IsElevated { get; } =
    new WindowsPrincipal(WindowsIdentity.GetCurrent())
      .IsInRole(WindowsBuiltInRole.Administrator);
}
