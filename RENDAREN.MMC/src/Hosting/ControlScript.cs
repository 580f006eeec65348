using System.Text;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Runs an ActiveX node's PowerShell script with the node's live control as <c>$control</c>. A script runs only after
/// the user approved that exact text for that console file (a saved console's approvals are kept per user).
/// </summary>
internal static class ControlScript
{
    internal sealed record Result(bool Succeeded, string Output);

    /// <summary>Where the approvals of saved consoles are kept: one hash of console path and script a line.</summary>
    internal static string ConsentFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "MMC", "control-script-consent.txt");

    private static readonly HashSet<string> Unsaved = [];

    private static string Key(string consoleFilePath, string script) => ExtensionScript.ContentHash(Path.GetFullPath(consoleFilePath).ToUpperInvariant() + "\n" + script);

    public static bool HasConsent(string? consoleFilePath, string script)
    {
        if (consoleFilePath == null) return Unsaved.Contains(ExtensionScript.ContentHash(script));
        return File.Exists(ConsentFile) && File.ReadLines(ConsentFile).Contains(Key(consoleFilePath, script));
    }

    public static void GrantConsent(string? consoleFilePath, string script)
    {
        if (HasConsent(consoleFilePath, script)) return;
        if (consoleFilePath == null) { Unsaved.Add(ExtensionScript.ContentHash(script)); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(ConsentFile)!);
        File.AppendAllText(ConsentFile, Key(consoleFilePath, script) + Environment.NewLine);
    }

    public static Result Run(string? consoleFilePath, string script, object? control)
    {
        if (!HasConsent(consoleFilePath, script)) return new Result(false, Strings.ControlScript_ExecutionRefusedThisScriptHasNotBeenApproved);
        // The control is a COM object and Windows PowerShell runs in-process only there.
        if (!OperatingSystem.IsWindows()) return new Result(false, Strings.ControlScript_CouldNotRunTheScript + " " + new PlatformNotSupportedException().Message);
        try { return RunInProcess(script, control); }
        catch (Exception e) when (e is not OutOfMemoryException) { return new Result(false, Strings.ControlScript_CouldNotRunTheScript + " " + e.Message); }
    }

    // Its own method: only Windows loads System.Management.Automation.
    private static Result RunInProcess(string script, object? control)
    {
        using var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace();
        runspace.ThreadOptions = System.Management.Automation.Runspaces.PSThreadOptions.UseCurrentThread;
        runspace.Open();
        runspace.SessionStateProxy.SetVariable("control", control);
        using var shell = System.Management.Automation.PowerShell.Create();
        shell.Runspace = runspace;
        var output = new StringBuilder();
        foreach (var item in shell.AddScript(script).Invoke()) output.AppendLine(item?.ToString());
        foreach (var error in shell.Streams.Error) output.AppendLine(Strings.ControlScript_Error + ": " + error);
        bool failed = shell.HadErrors;
        return new Result(!failed, output.Length > 0 ? output.ToString() : failed ? Strings.ControlScript_ErrorWithoutOutput : Strings.ControlScript_NoResult);
    }
}
