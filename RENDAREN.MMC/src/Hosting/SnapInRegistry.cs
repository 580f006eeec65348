/*
 * Builds the list of snap-ins the console can offer: the three built-ins first, then one entry for
 * each registry subkey whose name parses as a GUID, with or without an FX: prefix. A display name
 * comes from the indirect resource string when that resolves, else from the plain name value, else
 * from the key name. Find looks one entry up over that same list. BitnessMismatchReason reads the
 * header of a COM server's DLL to tell whether it can load into this process's bitness.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RENDAREN.MMC.Hosting;

/// <summary>The snap-ins registered on this machine (HKLM\SOFTWARE\Microsoft\MMC\SnapIns), the built-ins first.</summary>
internal static class SnapInRegistry
{
    private const string SnapInsKey = @"SOFTWARE\Microsoft\MMC\SnapIns";

    public static IReadOnlyList<SnapInInfo> BuiltIns { get; } =
    [
        new() { Clsid = BuiltInSnapIns.FolderClsid, Name = "Folder", Provider = "RENDAREN", Standalone = true },
        new() { Clsid = BuiltInSnapIns.LinkClsid, Name = Strings.BuiltInSnapInWizard_LinkToWebAddress, Provider = "RENDAREN", Standalone = true },
        new() { Clsid = BuiltInSnapIns.ActiveXClsid, Name = Strings.BuiltInSnapInWizard_ActivexControl, Provider = "RENDAREN", Standalone = true },
    ];

    public static IReadOnlyList<SnapInInfo> All()
    {
        var result = new List<SnapInInfo>(BuiltIns);
        using var key = Registry.LocalMachine.OpenSubKey(SnapInsKey);
        // With the key absent, the loop runs over an empty array and only the built-ins are
        // returned.
        foreach (string name in key?.GetSubKeyNames() ?? [])
        {
            bool isFx = name.StartsWith("FX:", StringComparison.OrdinalIgnoreCase);
            // The first entry with a CLSID wins. A key repeating a built-in's CLSID, or an FX: and
            // a plain key sharing one GUID, leaves only the entry met first, in its registry
            // enumeration order.
            if (!Guid.TryParse(isFx ? name[3..] : name, out var clsid) || result.Any(s => s.Clsid == clsid)) continue;
            using var snapIn = key!.OpenSubKey(name);
            if (snapIn == null) continue;
            string? display = ResolveIndirectString(snapIn.GetValue("NameStringIndirect") as string) ?? snapIn.GetValue("NameString") as string;
            result.Add(new SnapInInfo
            {
                Clsid = clsid, IsFx = isFx, Name = display ?? name,
                Provider = snapIn.GetValue("Provider") as string, Version = snapIn.GetValue("Version") as string,
                Standalone = snapIn.GetSubKeyNames().Contains("StandAlone", StringComparer.OrdinalIgnoreCase),
                AboutClsid = Guid.TryParse(snapIn.GetValue("About") as string, out var about) ? about : null,
            });
        }
        return result;
    }

    /// <summary>
    /// Built-ins match on CLSID alone, whatever isFx is. Otherwise the registry is read again on
    /// every call, and the FX flag must match too.
    /// </summary>
    public static SnapInInfo? Find(Guid clsid, bool isFx = false) => BuiltIns.FirstOrDefault(s => s.Clsid == clsid) ?? All().FirstOrDefault(s => s.Clsid == clsid && s.IsFx == isFx);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, System.Text.StringBuilder output, int size, IntPtr reserved);

    /// <summary>An "@dll,-id" string resolved through the shell; null off Windows or when it does not resolve.</summary>
    public static string? ResolveIndirectString(string? raw)
    {
        // Only strings starting with "@" are passed to the shell. Null, empty or plain strings
        // return null, so the caller falls back to NameString.
        if (string.IsNullOrEmpty(raw) || !raw!.StartsWith("@", StringComparison.Ordinal) || !OperatingSystem.IsWindows()) return null;
        var buffer = new System.Text.StringBuilder(1024);
        // SHLoadIndirectString returns 0 (S_OK) on success. Any other result becomes null rather
        // than a partly filled buffer.
        return SHLoadIndirectString(raw, buffer, buffer.Capacity, IntPtr.Zero) == 0 ? buffer.ToString() : null;
    }

    /// <summary>Why a snap-in's in-process server cannot load into this process's bitness, or null when it can.</summary>
    public static string? BitnessMismatchReason(SnapInInfo info)
    {
        if (info.IsFx || BuiltIns.Any(b => b.Clsid == info.Clsid)) return null;
        using var server = Registry.ClassesRoot.OpenSubKey($@"CLSID\{info.Clsid:B}\InprocServer32");
        // Returns null when there is no registered in-process server path, or on a 32-bit OS,
        // where only 32-bit DLLs apply.
        if (server?.GetValue(null) is not string dll || !Environment.Is64BitOperatingSystem) return null;
        string path = Environment.ExpandEnvironmentVariables(dll);
        bool dll64 = File.Exists(path) && Is64Bit(path);
        // A path that does not exist yields no reason at all; loading is left to report that
        // failure.
        return File.Exists(path) && dll64 != Environment.Is64BitProcess
            ? string.Format(Strings.SnapInRegistry_DllThisHostRunsAsAndCannotLoadIt, dll64 ? "64-bit" : "32-bit", Environment.Is64BitProcess ? "64-bit" : "32-bit")
            : null;
    }

    private static bool Is64Bit(string path)
    {
        // Follows the PE layout: the Int32 at offset 0x3C gives the header's position, 4 skips its
        // signature, and the next UInt16 is the machine field. Only the value 0x8664 counts as
        // 64-bit.
        using var reader = new BinaryReader(File.OpenRead(path));
        reader.BaseStream.Position = 0x3C;
        reader.BaseStream.Position = reader.ReadInt32() + 4;
        return reader.ReadUInt16() == 0x8664;
    }
}
