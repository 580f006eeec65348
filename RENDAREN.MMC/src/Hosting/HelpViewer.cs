using System.Diagnostics;
using System.IO;
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Displays HTML Help topics by starting hh.exe as a separate process.
/// </summary>
internal static class HelpViewer
{
    /// <summary>
    /// Opens an HTML help topic ("file.chm", "file.chm::/section.htm") with hh.exe.
    /// Returns false when the help file named in the topic can't be found anywhere on
    /// this system (<paramref name="missingFile"/> then names it), or when hh.exe
    /// could not be started.
    /// </summary>
    public static bool Open(string helpTopic, out string? missingFile)
    {
        missingFile = null;
        if (string.IsNullOrWhiteSpace(helpTopic))
            return false;
        int anchor = helpTopic.IndexOf("::", StringComparison.Ordinal);
        string file = Environment.ExpandEnvironmentVariables(
            anchor < 0 ? helpTopic : helpTopic[..anchor]);
        string anchorPart = anchor < 0 ? string.Empty : helpTopic[anchor..];

        string? resolved = Resolve(file);
        SnapInDiagnostics.Trace($"HelpViewer.Open('{helpTopic}') -> " +
                                (resolved is null ? "file not found on this system" : $"'{resolved}{anchorPart}'"));
        if (resolved is null)
        {
            missingFile = Path.GetFileName(file);
            return false;
        }

        string target = (resolved + anchorPart).Replace("\"", string.Empty);
        try
        {
            ProcessStartInfo info = new()
            {
                FileName = "hh.exe",
                Arguments = $"\"{target}\"",
                UseShellExecute = true
            };
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            SnapInDiagnostics.Trace($"HelpViewer.Open: starting hh.exe failed: {ex.Message}");
            return false;
        }
    }

    private static string? Resolve(string file)
    {
        if (File.Exists(file))
            return Path.GetFullPath(file);
        if (Path.IsPathRooted(file))
            return null;  // an absolute path that isn't there - not searched for elsewhere
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (string directory in new[] { Path.Combine(windows, "Help"), Environment.SystemDirectory })
        {
            string candidate = Path.Combine(directory, file);
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }
}
