/*
 * One shell namespace folder, bound through its absolute PIDL, with its items listed once. Every entry keeps its own
 * absolute PIDL, freed when the folder is disposed. Windows shell only.
 */
using System.Runtime.InteropServices;
using RENDAREN.Windows.Interop;

namespace RENDAREN.Windows;

/// <summary>
/// The constructor does all the shell work: resolve the name, bind IShellFolder, enumerate, and
/// build one Entry per child. The object owns every Entry's Image as well as its PIDL.
/// </summary>
internal sealed class ShellFolder : IDisposable
{
    /// <summary>
    /// Pidl is absolute and owned by the folder; to keep it past Dispose, copy it with ILClone as
    /// Open(Entry) does.
    /// </summary>
    internal sealed record Entry(string Name, bool IsFolder, Bitmap? Image, string ParsingName, nint Pidl);

    /// <summary>
    /// The folder's own absolute PIDL, set to 0 once freed so that a later Dispose skips it.
    /// </summary>
    private nint pidl;
    public string Name { get; }
    public List<Entry> Entries { get; } = [];

    private ShellFolder(nint pidl, nint owner)
    {
        // Stored before any call that can throw, so that Dispose in the catch frees it.
        this.pidl = pidl;
        try
        {
            Name = NameOf(pidl, 0);
            // GetObjectForIUnknown keeps its own reference, so the raw pointer is released at once
            // and the wrapper is released in finally.
            Check(SHBindToObject(null, pidl, 0, typeof(IShellFolder).GUID, out var raw));
            var folder = (IShellFolder)Marshal.GetObjectForIUnknown(raw);
            Marshal.Release(raw);
            try
            {
                // SHCONTF_FOLDERS | SHCONTF_NONFOLDERS; S_FALSE leaves no enumerator for an empty folder.
                if (folder.EnumObjects(owner, 0x20 | 0x40, out var items) != 0 || items is null) return;
                // Fetches one child at a time and stops on any result other than S_OK with exactly
                // one item, including the end of the list.
                while (items.Next(1, out var child, out var fetched) == 0 && fetched == 1)
                {
                    try
                    {
                        // GetAttributesOf clears the bits that do not apply, so the mask asks only
                        // about the folder bit and the test afterwards reads the answer.
                        var attributes = 0x20000000u; // SFGAO_FOLDER
                        folder.GetAttributesOf(1, [child], ref attributes);
                        // The child PIDL is relative and freed in finally, while ILCombine returns
                        // a new absolute PIDL that the entry keeps; the second name query fills
                        // ParsingName, which MainForm uses as the address.
                        var absolute = ILCombine(pidl, child);
                        Entries.Add(new(NameOf(absolute, 0), (attributes & 0x20000000u) != 0, IconOf(absolute), NameOf(absolute, 0x80028000), absolute));
                    }
                    finally { Marshal.FreeCoTaskMem(child); }
                }
                Marshal.ReleaseComObject(items);
            }
            finally { Marshal.ReleaseComObject(folder); }
        }
        catch
        {
            // A failure at any step frees the PIDL and the entries gathered so far, then rethrows.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Parses an address into a new PIDL that the ShellFolder then owns; a parse failure throws
    /// COMException before any object is built.
    /// </summary>
    public static ShellFolder Open(string address, nint owner)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        Check(SHParseDisplayName(address, 0, out var parsed, 0, out _));
        return new(parsed, owner);
    }

    /// <summary>
    /// Clones the PIDL so the new folder owns its copy and does not depend on the parent folder
    /// staying undisposed.
    /// </summary>
    public static ShellFolder Open(Entry entry, nint owner) => new(ILClone(entry.Pidl), owner);

    private static void Check(int hr)
    {
        // Any negative HRESULT becomes a COMException carrying the system message for that code.
        if (hr < 0) throw new COMException(Marshal.GetExceptionForHR(hr)?.Message, hr);
    }

    /// <summary>
    /// The shell allocates the name string; it is copied and freed here, and a null pointer gives
    /// an empty string.
    /// </summary>
    private static string NameOf(nint item, uint kind)
    {
        Check(SHGetNameFromIDList(item, kind, out var name));
        try { return Marshal.PtrToStringUni(name) ?? ""; } finally { Marshal.FreeCoTaskMem(name); }
    }

    /// <summary>
    /// Returns null when the call fails or yields no icon handle.
    /// </summary>
    private static Bitmap? IconOf(nint item)
    {
        var info = new FileInfo();
        // SHGFI_PIDL | SHGFI_ICON | SHGFI_SMALLICON
        if (SHGetFileInfo(item, 0, ref info, (uint)Marshal.SizeOf<FileInfo>(), 0x8 | 0x100 | 0x1) == 0 || info.Icon == 0) return null;
        // Icon.FromHandle does not take ownership, so the bitmap is copied out and the native
        // handle destroyed in finally.
        try { using var icon = Icon.FromHandle(info.Icon); return icon.ToBitmap(); }
        finally { ShellNative.DestroyIcon(info.Icon); }
    }

    /// <summary>
    /// A second call finds no entries and a zero PIDL, so nothing is freed twice.
    /// </summary>
    public void Dispose()
    {
        foreach (var entry in Entries)
        {
            entry.Image?.Dispose();
            Marshal.FreeCoTaskMem(entry.Pidl);
        }
        Entries.Clear();
        if (pidl != 0) Marshal.FreeCoTaskMem(pidl);
        pidl = 0;
    }

    /// <summary>
    /// Mirrors SHFILEINFOW, with fixed Unicode buffers of 260 and 80 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] internal static extern int SHParseDisplayName(string name, nint context, out nint pidl, uint request, out uint attributes);
    [DllImport("shell32.dll")] private static extern int SHBindToObject([MarshalAs(UnmanagedType.IUnknown)] object? parent, nint pidl, nint context, in Guid iid, out nint result);
    [DllImport("shell32.dll")] private static extern int SHGetNameFromIDList(nint pidl, uint kind, out nint name);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern nint SHGetFileInfo(nint pidl, uint attributes, ref FileInfo info, uint size, uint flags);
    [DllImport("shell32.dll")] private static extern nint ILCombine(nint first, nint second);
    [DllImport("shell32.dll")] private static extern nint ILClone(nint pidl);
}

internal static class ShellTaskPage
{
    /// <summary>A Control Panel item that the Control Panel shows as its own page rather than a shell folder of the item:
    /// registered in the Control Panel namespace without a ShellFolder key of its own. Windows only.</summary>
    public static bool IsTaskPage(string address)
    {
        // Only the last "::{id}" in the address counts, so a nested address is judged by its final
        // item. Example: "::{A}\::{B}" checks B.
        var matches = System.Text.RegularExpressions.Regex.Matches(address, @"::(\{[0-9a-fA-F-]{36}\})");
        if (!OperatingSystem.IsWindows() || matches.Count == 0) return false;
        var id = matches[^1].Groups[1].Value;
        // A task page needs a key under the Control Panel namespace and no ShellFolder key under
        // its class; a missing namespace key gives false.
        using var item = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ControlPanel\NameSpace\" + id);
        using var folder = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + id + @"\ShellFolder");
        return item is not null && folder is null;
    }
}
