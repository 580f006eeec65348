/*
 * Hosts a classic control panel module. The constructor loads the library, finds its CPlApplet
 * export and drives it through numbered messages to start it, count its applets and describe each
 * one. The result is one Entry per applet, holding its name, description, applet data and a bitmap
 * copy of its icon. Invoke hands an entry back to the export. Dispose sends the closing messages
 * before freeing the library, so every call into the export must happen while the module is
 * loaded.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using RENDAREN.Windows.Interop;

namespace RENDAREN.Windows;

/// <summary>
/// Thrown for every way a module can fail to be hosted; a failed load carries the Win32 error as
/// the inner exception.
/// </summary>
internal sealed class CplNotHostableException(string message, Exception? inner = null) : InvalidOperationException(message, inner);

internal sealed class ClassicCplModule : IDisposable
{
    private nint module;
    private readonly nint owner;
    private CplApplet? applet;
    /// <summary>
    /// True only after the export accepted message 1; Dispose sends the closing messages only while
    /// it is set, so a module that rejected it is freed without them.
    /// </summary>
    private bool initialized;
    public List<Entry> Entries { get; } = [];

    public ClassicCplModule(string path, nint owner)
    {
        this.owner = owner;
        module = LoadLibraryEx(Path.GetFullPath(path), 0, 0x1100);
        if (module == 0)
        {
            var message = string.Format(Strings.Cpl_LoadFailed, path);
            throw new CplNotHostableException(message, new Win32Exception(Marshal.GetLastWin32Error(), message));
        }
        // Any failure after the load, including a rejected start or a count outside 1 to 4096,
        // runs Dispose so the library is freed before the exception leaves the constructor.
        try
        {
            var export = GetProcAddress(module, "CPlApplet");
            if (export == 0) throw new CplNotHostableException(Strings.Cpl_NoExport);
            applet = Marshal.GetDelegateForFunctionPointer<CplApplet>(export);
            initialized = applet(owner, 1, 0, 0) != 0;
            if (!initialized) throw new CplNotHostableException(Strings.Cpl_InitRejected);
            var count = applet(owner, 2, 0, 0);
            if (count is < 1 or > 4096) throw new CplNotHostableException(Strings.Cpl_NoApplets);
            for (var i = 0; i < count; i++) ReadEntry(i);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void ReadEntry(int index)
    {
        // One buffer sized for the larger Unicode layout serves both queries, so either reply
        // layout fits in it.
        var raw = Marshal.AllocHGlobal(Marshal.SizeOf<NewCplInfoW>());
        try
        {
            // Zeroing before each query makes fields the applet leaves unwritten read as zero,
            // which drives the checks below.
            Marshal.Copy(new byte[Marshal.SizeOf<NewCplInfoW>()], 0, raw, Marshal.SizeOf<NewCplInfoW>());
            applet!(owner, 3, index, raw); // Win2000 CplInfo
            var ancient = Marshal.PtrToStructure<CplInfo>(raw);
            var name = ResourceString(ancient.Name);
            var description = ResourceString(ancient.Description);
            var data = ancient.Data;
            nint iconHandle = 0;
            var ownedIcon = false;
            // The second query is sent only when the first left an icon, name or description id at
            // zero.
            if (ancient.Icon == 0 || ancient.Name == 0 || ancient.Description == 0)
            {
                Marshal.Copy(new byte[Marshal.SizeOf<NewCplInfoW>()], 0, raw, Marshal.SizeOf<NewCplInfoW>());
                applet(owner, 8, index, raw);
                // The applet reports its layout in the first four bytes; a reply that writes
                // nothing leaves 0, matching neither size, so the resource-id results stay in use.
                var actualSize = Marshal.ReadInt32(raw);
                if (actualSize == Marshal.SizeOf<NewCplInfoW>())
                {
                    var unicode = Marshal.PtrToStructure<NewCplInfoW>(raw);
                    name = unicode.Name; description = unicode.Description; data = unicode.Data; iconHandle = unicode.Icon;
                }
                else if (actualSize == Marshal.SizeOf<NewCplInfoA>())
                {
                    var ansi = Marshal.PtrToStructure<NewCplInfoA>(raw);
                    name = ansi.Name; description = ansi.Description; data = ansi.Data; iconHandle = ansi.Icon;
                }
            }
            // A blank name falls back to a numbered label, so index 0 becomes Applet 1.
            Entries.Add(new Entry(index,
                string.IsNullOrWhiteSpace(name) ? $"Applet {index + 1}" : name, description, data, null));
            // Only an icon loaded here from the module's resources is owned and destroyed
            // afterwards; a handle from the second query is left alone.
            if (iconHandle == 0 && ancient.Icon > 0)
            {
                iconHandle = LoadImage(module, ancient.Icon, 1, 32, 32, 0);
                ownedIcon = iconHandle != 0;
            }
            try
            {
                // The bitmap copy outlives the icon handle; the last entry is replaced by a copy
                // carrying it, and Dispose frees it later.
                if (iconHandle != 0) using (var icon = Icon.FromHandle(iconHandle)) Entries[^1] = Entries[^1] with { Image = icon.ToBitmap() };
            }
            finally
            {
                if (ownedIcon) ShellNative.DestroyIcon(iconHandle);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(raw);
        }
    }

    private string ResourceString(int id)
    {
        // Zero or negative ids mean no string, giving an empty result without touching the module.
        if (id <= 0) return "";
        var text = new StringBuilder(1024);
        LoadString(module, (uint)id, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>
    /// Passes back the data value the applet gave at inquiry, together with its index.
    /// </summary>
    public void Invoke(Entry entry) => applet!(owner, 5, entry.Index, entry.Data);

    public void Dispose()
    {
        if (module == 0) return;
        if (initialized)
        {
            // Each applet gets message 6 with its own index and data before message 7 closes the
            // module, and both must run before FreeLibrary unloads the code they call into.
            foreach (var entry in Entries) applet!(owner, 6, entry.Index, entry.Data);
            applet!(owner, 7, 0, 0);
            initialized = false;
        }
        foreach (var entry in Entries) entry.Image?.Dispose();
        Entries.Clear();
        FreeLibrary(module);
        // Clearing the handle makes a second Dispose return at once.
        module = 0;
        applet = null;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate int CplApplet(nint owner, uint message, nint index, nint data);
    [StructLayout(LayoutKind.Sequential, Pack = 1)] private struct CplInfo { public int Icon, Name, Description; public nint Data; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)] private struct NewCplInfoA { public uint Size, Flags, HelpContext; public nint Data, Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Description; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string HelpFile; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)] private struct NewCplInfoW { public uint Size, Flags, HelpContext; public nint Data, Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Description; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string HelpFile; }
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] private static extern nint LoadLibraryEx(string file, nint reserved, uint flags);
    [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)] private static extern nint GetProcAddress(nint module, string name);
    [DllImport("user32", CharSet = CharSet.Unicode)] private static extern int LoadString(nint module, uint id, StringBuilder text, int capacity);
    [DllImport("user32", CharSet = CharSet.Unicode)] private static extern nint LoadImage(nint module, nint name, uint type, int width, int height, uint flags);
    [DllImport("kernel32")] private static extern bool FreeLibrary(nint module);
    internal sealed record Entry(int Index, string Name, string Description, nint Data, Bitmap? Image);
}
