/*
 * Reads diagnostics straight from Windows APIs, the registry and System.Diagnostics and turns each
 * result into a DiagnosticData table. Each table is built through Data, which stamps the OS
 * version, the UTC capture time and the status "captured". The column keys declared for a table
 * match the dictionary keys of its rows. Where a method checks its arguments, it does so before
 * RequireWindows, so a bad argument throws ArgumentException on any OS. Native handles are
 * released in finally blocks, so an exception between open and close still frees them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace RENDAREN.ExternalTools;

/// <summary>
/// Reads from Windows itself what some Sysinternals tools would report. Where the source exists only on
/// Windows, a read elsewhere fails with ERROR_NOT_SUPPORTED, which callers show as a failed capture.
/// </summary>
public static class WindowsDiagnosticData
{
    public static DiagnosticData SystemMemory()
    {
        RequireWindows("GetPerformanceInfo");
        // The struct size is passed so the API can check the layout. On a false return,
        // Win32Exception() picks up the last error, which the import records because it sets
        // SetLastError.
        if (!GetPerformanceInfo(out var info, (uint)Marshal.SizeOf<PerformanceInformation>())) throw new Win32Exception();
        // GetPerformanceInfo counts in pages, so each size below is pages times PageSize. For
        // example, 1,000 pages at a 4,096-byte page size give 4,096,000 bytes.
        var page = (long)info.PageSize;
        (string Category, string Scope, UIntPtr Pages)[] items =
        [
            ("physical-total", "physical", info.PhysicalTotal), ("physical-available", "physical", info.PhysicalAvailable),
            ("system-cache", "physical", info.SystemCache), ("kernel-paged", "kernel", info.KernelPaged),
            ("kernel-nonpaged", "kernel", info.KernelNonpaged), ("commit-total", "commit", info.CommitTotal),
            ("commit-limit", "commit", info.CommitLimit), ("commit-peak", "commit", info.CommitPeak)
        ];
        return Data("system-memory", "Windows GetPerformanceInfo",
            [new("category", "Category"), new("scope", "Scope"), new("size", "Size (bytes)", DiagnosticValueKind.Byte)],
            [.. items.Select(item => new DiagnosticRecord(new Dictionary<string, object?>
                { ["category"] = item.Category, ["scope"] = item.Scope, ["size"] = (long)item.Pages.ToUInt64() * page }))]);
    }

    public static DiagnosticData PendingFileOperations()
    {
        RequireWindows("The Session Manager registry");
        // A missing key leaves key null, so the null-conditional read skips both values and the
        // table comes back empty.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
        var rows = new List<DiagnosticRecord>();
        // Both values are read in this order and share one row list, so the sequence numbers run
        // on from the first value into the second.
        foreach (var name in new[] { "PendingFileRenameOperations", "PendingFileRenameOperations2" })
        {
            // A value that isn't a multi-string is skipped.
            if (key?.GetValue(name) is not string[] values) continue;
            // Strings come in source/destination pairs. With an odd count the last unpaired string
            // is ignored, so five strings give two rows.
            for (var i = 0; i + 1 < values.Length; i += 2)
            {
                // A leading '!' is trimmed before the NT prefix is removed. A destination that
                // ends up empty is reported as a delete.
                var destination = Win32Path(values[i + 1].TrimStart('!'));
                rows.Add(new(new Dictionary<string, object?>
                {
                    ["sequence"] = rows.Count + 1L, ["operation"] = destination.Length == 0 ? "delete" : "rename",
                    ["source"] = Win32Path(values[i]), ["destination"] = destination, ["registryvalue"] = name
                }));
            }
        }
        return Data("pending-file-operations", "Windows Session Manager",
            [new("sequence", "#", DiagnosticValueKind.Integer), new("operation", "Operation"), new("source", "Source"),
             new("destination", "Destination"), new("registryvalue", "Registry value")], rows);
    }

    public static DiagnosticData ServicePermissions(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        RequireWindows("The service control manager");
        // The manager is opened before the service and closed after it, through nested finally
        // blocks, so both handles are released on any exception.
        var manager = OpenSCManagerW(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw new Win32Exception();
        try
        {
            var service = OpenServiceW(manager, serviceName, 0x00020000);
            if (service == IntPtr.Zero) throw new Win32Exception();
            try
            {
                // This first call passes no buffer only to learn the needed size, and its return
                // value is ignored. The second call must succeed.
                QueryServiceObjectSecurity(service, 4, null, 0, out var needed);
                var buffer = new byte[needed];
                if (!QueryServiceObjectSecurity(service, 4, buffer, needed, out _)) throw new Win32Exception();
                var descriptor = new RawSecurityDescriptor(buffer, 0);
                // A descriptor without a DACL falls back to an empty ACL and gives no rows. Only
                // CommonAce entries are listed. Rights print as eight hex digits, e.g. 0x000F01FF,
                // and an unmapped SID shows as its string form through Account.
                var rows = (descriptor.DiscretionaryAcl ?? new RawAcl(2, 0)).OfType<CommonAce>().Select(ace => new DiagnosticRecord(
                    new Dictionary<string, object?>
                    {
                        ["accountname"] = Account(ace.SecurityIdentifier), ["access"] = ace.AceQualifier.ToString(),
                        ["rights"] = $"0x{ace.AccessMask:X8}", ["inheritance"] = ace.IsInherited ? "inherited" : "explicit"
                    }, new("service", serviceName, serviceName))).ToList();
                // The SDDL of the access section is kept as the table's raw text. No other method
                // here sets raw text.
                return Data("service-permissions", "Windows SCM",
                    [new("accountname", "Account"), new("access", "Access rule"), new("rights", "Permissions"), new("inheritance", "Inheritance")],
                    rows, descriptor.GetSddlForm(AccessControlSections.Access));
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    public static DiagnosticData ProcessModules(int processId, CancellationToken cancellationToken = default)
    {
        if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
        // GetProcessById throws when no process has that id.
        using var process = Process.GetProcessById(processId);
        var rows = new List<DiagnosticRecord>();
        // Each module is disposed once its row is built. Cancellation is checked once per module,
        // so a cancelled call throws and the rows built so far are discarded.
        foreach (ProcessModule module in process.Modules)
            using (module)
            {
                cancellationToken.ThrowIfCancellationRequested();
                rows.Add(new(new Dictionary<string, object?>
                {
                    ["name"] = module.ModuleName, ["path"] = module.FileName, ["baseaddress"] = $"0x{module.BaseAddress.ToInt64():X}",
                    ["size"] = (long)module.ModuleMemorySize, ["version"] = module.FileVersionInfo.FileVersion ?? ""
                }, new("file", module.FileName, module.ModuleName)));
            }
        return Data("loaded-modules", "Windows process modules",
            [new("name", "Module"), new("path", "Path"), new("baseaddress", "Base address"),
             new("size", "Size (bytes)", DiagnosticValueKind.Byte), new("version", "Version")], rows);
    }

    public static DiagnosticData ProcessThreads(int processId)
    {
        if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
        RequireWindows("Thread enumeration");
        using var process = Process.GetProcessById(processId);
        var rows = new List<DiagnosticRecord>();
        foreach (ProcessThread thread in process.Threads)
            using (thread)
                rows.Add(new(new Dictionary<string, object?>
                {
                    ["tid"] = (long)thread.Id, ["state"] = thread.ThreadState.ToString(), ["priority"] = (long)thread.CurrentPriority,
                    ["cputime"] = thread.TotalProcessorTime.TotalMilliseconds, ["startaddress"] = $"0x{thread.StartAddress.ToInt64():X}"
                }, new("thread", $"{processId}/{thread.Id}", $"{process.ProcessName} #{thread.Id}")));
        return Data("process-threads", "Windows threads",
            [new("tid", "TID", DiagnosticValueKind.Integer), new("state", "State"), new("priority", "Priority", DiagnosticValueKind.Integer),
             new("cputime", "CPU time (ms)", DiagnosticValueKind.Ratio), new("startaddress", "Start address")], rows);
    }

    public static DiagnosticData FileStreams(string path, CancellationToken cancellationToken = default)
    {
        // Only a fully qualified path gets past this check; anything else throws before the
        // platform check.
        FullPath(path);
        RequireWindows("NTFS stream enumeration");
        var rows = new List<DiagnosticRecord>();
        var find = FindFirstStreamW(path, 0, out var stream, 0);
        // FindFirstStreamW returns INVALID_HANDLE_VALUE (-1) on failure. A last error of 38 gives
        // an empty table, and any other error throws.
        if (find == new IntPtr(-1))
            return Marshal.GetLastWin32Error() == 38 ? StreamData(rows) : throw new Win32Exception();
        try
        {
            // This is a do-while because FindFirstStreamW has already filled the first stream. The
            // loop ends when FindNextStreamW returns false.
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Stream names begin with a colon, so appending one yields an identifier such as
                // C:\a.txt::$DATA.
                rows.Add(new(new Dictionary<string, object?> { ["name"] = stream.Name, ["size"] = stream.Size }, new("file-stream", path + stream.Name, stream.Name)));
            }
            while (FindNextStreamW(find, out stream));
        }
        finally { FindClose(find); }
        return StreamData(rows);
    }

    public static DiagnosticData HardLinks(string path, CancellationToken cancellationToken = default)
    {
        FullPath(path);
        RequireWindows("NTFS hard-link enumeration");
        // The link names returned have no drive, so the root without its trailing backslash is
        // prepended. For example, C:\ becomes C:, and \dir\f.txt becomes C:\dir\f.txt.
        var root = Path.GetPathRoot(Path.GetFullPath(path))!.TrimEnd('\\');
        var rows = new List<DiagnosticRecord>();
        // The buffer holds 1,024 characters. Length is in/out and is reset to the full capacity
        // before each next call, because the API overwrites it with the name's length.
        var name = new StringBuilder(1024);
        var length = (uint)name.Capacity;
        var find = FindFirstFileNameW(path, 0, ref length, name);
        if (find == new IntPtr(-1)) throw new Win32Exception();
        try
        {
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var link = root + name;
                rows.Add(new(new Dictionary<string, object?> { ["path"] = link }, new("file", link, Path.GetFileName(link))));
                length = (uint)name.Capacity;
            }
            while (FindNextFileNameW(find, ref length, name));
        }
        finally { FindClose(find); }
        return Data("file-hardlinks", "Windows FindFirstFileNameW", [new("path", "Path")], rows);
    }

    static DiagnosticData StreamData(List<DiagnosticRecord> rows) =>
        Data("file-streams", "Windows FindFirstStreamW", [new("name", "Stream"), new("size", "Size (bytes)", DiagnosticValueKind.Byte)], rows);

    /// <summary>
    /// Raw defaults to empty, and only ServicePermissions supplies it.
    /// </summary>
    static DiagnosticData Data(string feature, string source, DiagnosticColumn[] columns, List<DiagnosticRecord> rows, string raw = "") =>
        new(feature, source, Environment.OSVersion.Version.ToString(), DateTimeOffset.UtcNow, "captured", columns, rows, raw);

    static void RequireWindows(string source)
    {
        // Throws the ERROR_NOT_SUPPORTED code from the class summary, with a message that names
        // the unavailable source.
        if (!OperatingSystem.IsWindows()) throw new Win32Exception(50, $"{source} is available only on Windows.");
    }

    static void FullPath(string path)
    {
        // Rejects null, blank and relative paths. Drive-relative forms such as C:x.txt are also
        // rejected.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("A fully qualified path is required.", nameof(path));
    }

    /// <summary>
    /// Removes the NT object-manager prefix, so \??\C:\tmp\a.dll becomes C:\tmp\a.dll. Other
    /// strings pass through unchanged.
    /// </summary>
    static string Win32Path(string path) => path.StartsWith(@"\??\", StringComparison.Ordinal) ? path[4..] : path;

    static string Account(SecurityIdentifier sid)
    {
        // A SID that maps to no account is shown as its SID string. Any other translation error
        // propagates.
        try { return sid.Translate(typeof(NTAccount)).Value; }
        catch (IdentityNotMappedException) { return sid.Value; }
    }

    /// <summary>
    /// The fields are marshalled in declaration order, so their order must match the native
    /// structure. The UIntPtr fields are pointer-sized, which keeps the layout right in both 32-
    /// and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PerformanceInformation
    {
        public uint Size;
        public UIntPtr CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }

    /// <summary>
    /// Name is marshalled as an inline fixed-length UTF-16 buffer after the 64-bit size. This
    /// matches the structure the stream enumeration APIs fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StreamData32
    {
        public long Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)] public string Name;
    }

    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool GetPerformanceInfo(out PerformanceInformation information, uint size);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenServiceW(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceObjectSecurity(IntPtr service, uint information, byte[]? descriptor, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr FindFirstStreamW(string path, int level, out StreamData32 data, uint flags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool FindNextStreamW(IntPtr find, out StreamData32 data);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr FindFirstFileNameW(string path, uint flags, ref uint length, StringBuilder name);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool FindNextFileNameW(IntPtr find, ref uint length, StringBuilder name);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool FindClose(IntPtr find);
}
