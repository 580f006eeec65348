namespace RENDAREN.MMC.Hosting;

/// <summary>Where File/Save may not go without asking.</summary>
internal static class ConsoleSaveTargets
{
    /// <summary>The boundary is the directory itself, not just text under it.</summary>
    public static bool IsInWindowsDirectory(string path, string? windowsDirectory = null)
    {
        windowsDirectory ??= Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrEmpty(windowsDirectory))
        {
            return false;
        }

        try
        {
            string full = Path.GetFullPath(path);
            string boundary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(windowsDirectory)) + Path.DirectorySeparatorChar;
            return full.StartsWith(boundary, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Let the ordinary save path surface its own error.
            return false;
        }
    }
}
