/*
 * Launches programs through the shell's runas verb, so Windows asks for administrator consent and
 * the exit code is awaited. It also runs PowerShell scripts elevated, starting powershell.exe from
 * the system folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using RENDAREN.Management;

namespace RENDAREN.Storage;

/// <summary>Starts programs with administrative rights.</summary>
internal static class Elevated
{
    /// <summary>
    /// Combines the system directory with a name, which may also be a relative subpath such as the
    /// PowerShell folder.
    /// </summary>
    internal static string System32(string program)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), program);

    /// <summary>
    /// Starts <paramref name="program"/> through the Windows elevation prompt and waits for its exit code.
    /// </summary>
    /// <remarks>
    /// Returns null when the prompt is refused or no process was started.
    /// </remarks>
    internal static async Task<int?> RunAsync(string program, IReadOnlyList<string> arguments, bool hidden, CancellationToken token)
    {
        // The runas verb raises the elevation prompt only when the shell executes the program, so
        // UseShellExecute must stay true.
        var start = new ProcessStartInfo(program) { UseShellExecute = true, Verb = "runas", WindowStyle = hidden ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal };
        foreach (var a in arguments) start.ArgumentList.Add(a);
        try
        {
            // With shell execute, Start can return null, and that is reported like a refused
            // prompt.
            using var process = Process.Start(start);
            if (process is null) return null;
            // Cancelling the token ends the wait by throwing OperationCanceledException to the
            // caller, and the elevated process is not stopped.
            await process.WaitForExitAsync(token);
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return null; } // prompt refused
    }

    /// <summary>
    /// Runs a short PowerShell script elevated, waiting for it and returning its exit code.
    /// </summary>
    internal static Task<int?> ScriptAsync(string script, CancellationToken token)
    {
        // EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no quoting as an argument.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        return RunAsync(System32(Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe")),
            ["-NoProfile", "-EncodedCommand", encoded], false, token);
    }
}
