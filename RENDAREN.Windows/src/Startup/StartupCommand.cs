using System.Runtime.InteropServices;
using System.Text;

namespace RENDAREN.Windows.Startup;

/// <summary>A command stored as the string it is. Resolving the executable means handling unquoted paths with
/// spaces, so each prefix is checked against the file system.</summary>
public static partial class StartupCommand
{
    /// <summary>Tried in order for a candidate with no extension.</summary>
    private static readonly string[] Extensions = [".exe", ".com", ".bat", ".cmd"];

    /// <summary>
    ///  The file a command runs: a quoted path, else the shortest space-delimited prefix that resolves, else the
    ///  whole command. When nothing resolves, the quoted text or the first token is returned as written; null only
    ///  for an empty command or a quote that is unresolved and not properly closed.
    /// </summary>
    public static string? TargetOf(string command)
    {
        var trimmed = Environment.ExpandEnvironmentVariables(command.Trim());
        if (trimmed.Length == 0)
            return null;
        if (trimmed[0] == '"')
        {
            var end = trimmed.IndexOf('"', 1);
            return Resolve(end > 1 ? trimmed[1..end] : trimmed[1..]) ?? (end <= 1 ? null : trimmed[1..end]);
        }
        for (var i = trimmed.IndexOf(' '); i > 0; i = trimmed.IndexOf(' ', i + 1))
            if (Resolve(trimmed[..i]) is { } found)
                return found;
        return Resolve(trimmed) ?? trimmed[..(trimmed.IndexOf(' ') is > 0 and var space ? space : trimmed.Length)];
    }

    private static string? Resolve(string candidate)
    {
        if (candidate.Length == 0 || candidate.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return null;
        var bases = Path.IsPathFullyQualified(candidate)
            ? [candidate]
            : new[] { Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows) }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(static directory => directory.Trim()))
                .Select(directory => Path.Combine(directory, candidate));
        foreach (var basePath in bases)
        {
            try
            {
                if (File.Exists(basePath))
                    return Path.GetFullPath(basePath);
                if (!Path.HasExtension(basePath))
                    foreach (var ext in Extensions)
                        if (File.Exists(basePath + ext))
                            return Path.GetFullPath(basePath + ext);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // A malformed candidate is skipped rather than rejecting every other one.
            }
        }
        return null;
    }

    /// <summary>
    ///  Reads a shortcut's own target and arguments, which is what Explorer's Startup folder executes — an icon,
    ///  hotkey, or description it stores is deliberately not used. The COM class is a registered Shell component,
    ///  so no engine is hand-written here.
    /// </summary>
    public static (string Target, string Arguments)? ReadShortcut(string path)
    {
        object? link = null;
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(path, 0);
            var file = new StringBuilder(32768);
            var args = new StringBuilder(32768);
            var shellLink = (IShellLinkW)link;
            shellLink.GetPath(file, file.Capacity, IntPtr.Zero, 0x04);
            shellLink.GetArguments(args, args.Capacity);
            return (Environment.ExpandEnvironmentVariables(file.ToString()), args.ToString());
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or FileNotFoundException
                                     or UnauthorizedAccessException)
        {
            return null; // a shortcut that cannot be read is still a row — it just resolves to nothing
        }
        finally
        {
            if (link is not null)
                Marshal.FinalReleaseComObject(link);
        }
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000010b-0000-0000-C000-000000000046")]
    private interface IPersistFile
    {
        void GetClassID(out Guid classId);

        [PreserveSig]
        int IsDirty();

        void Load([MarshalAs(UnmanagedType.LPWStr)] string fileName, uint mode);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, nint findData, uint flags);
        void GetIDList(out nint idList);
        void SetIDList(nint idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int size);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int size);
    }
}
