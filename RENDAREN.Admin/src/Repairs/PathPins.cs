using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Admin.Repairs;

/// <summary>
/// Holds open handles on every existing directory above a path (without delete sharing), so that none of them
/// can be renamed or replaced while a file is moved. Windows only; other systems have no such handles.
/// </summary>
internal sealed class PathPins : IDisposable
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    private readonly List<SafeFileHandle> handles = [];

    public PathPins(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            for (var directory = new FileInfo(Path.GetFullPath(path)).Directory; directory is not null; directory = directory.Parent)
            {
                if (!directory.Exists) continue;
                // FILE_READ_ATTRIBUTES, share read|write, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT
                var handle = CreateFile(directory.FullName, 0x80, 3, 0, 3, 0x02000000u | 0x00200000u, 0);
                if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
                handles.Add(handle);
            }
        }
        catch { Dispose(); throw; }
    }

    public void Dispose()
    {
        foreach (var handle in handles) handle.Dispose();
        handles.Clear();
    }
}
