/*
 * Resolves a requested file and its arguments to a rooted path of an existing .msc or .exe file,
 * and treats an mmc.exe call as a request for the console named in its arguments. Resolved
 * launches go to Program.ForwardTool; anything else falls back to a shell Process.Start.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RENDAREN.ServerManager.Host
{
    /// <summary>
    /// Server Manager's tool launches, redirected here by RENDAREN.App's patch of GeneralHelper.LaunchProcess:
    /// consoles and programs in the system folder open in RENDAREN (Program.ForwardTool), the rest start as before.
    /// </summary>
    public static class ToolLaunchBridge
    {
        public static bool TryResolve(string file, string arguments, out string path, out string resolvedArguments)
        {
            path = Environment.ExpandEnvironmentVariables((file ?? "").Trim().Trim('"'));
            resolvedArguments = (arguments ?? "").Trim();
            if (Path.GetFileName(path).Equals("mmc.exe", StringComparison.OrdinalIgnoreCase) && resolvedArguments.Length > 0)
            {
                // The console is the quoted first token or the text before the first space. For
                // example, "\"compmgmt.msc\" /computer=x" gives console compmgmt.msc, and the two
                // skipped quote characters leave "/computer=x" as the remaining arguments.
                var console = resolvedArguments.StartsWith("\"", StringComparison.Ordinal)
                    ? resolvedArguments.Substring(1, Math.Max(0, resolvedArguments.IndexOf('"', 1) - 1))
                    : resolvedArguments.Split(' ')[0];
                path = Environment.ExpandEnvironmentVariables(console);
                resolvedArguments = resolvedArguments.Substring(Math.Min(resolvedArguments.Length,
                    console.Length + (resolvedArguments.StartsWith("\"", StringComparison.Ordinal) ? 2 : 0))).Trim();
            }
            if (path.Length == 0) return false;
            // A bare name such as eventvwr.msc is looked up in the system directory.
            if (!Path.IsPathRooted(path)) path = Path.Combine(Environment.SystemDirectory, path);
            var extension = Path.GetExtension(path);
            return File.Exists(path) && (extension.Equals(".msc", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".exe", StringComparison.OrdinalIgnoreCase));
        }

        public static bool TryLaunch(string file, string arguments, string server, bool elevated, bool wait)
        {
            string path, resolved;
            // A false result makes Launch start the file normally.
            if (!TryResolve(file, arguments, out path, out resolved)) return false;
            Program.ForwardTool(path, resolved, server);
            return true;
        }

        public static void Launch(string file, string arguments, string server, bool elevated, bool wait)
        {
            if (TryLaunch(file, arguments, server, elevated, wait)) return;
            // Process.Start can return null, so the wait uses a null check.
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true, Verb = elevated ? "runas" : "" }))
                if (wait) process?.WaitForExit();
        }
    }
}
