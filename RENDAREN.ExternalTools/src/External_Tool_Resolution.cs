/*
 * Catalogs Sysinternals tools as immutable records and keeps a license-consent marker on disk.
 * Each record holds the tool's id, owning area, integration kind, risk level, a default
 * executable, an optional download package, its page, and optional per-architecture builds. Find
 * looks tools up by id in the fixed list. Accept writes a fixed revision string to a file under
 * the locator's cache directory. IsAccepted reads that file back and is true only when its text
 * matches the revision exactly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.ExternalTools;

/// <summary>
/// Positional order matters to the catalog below: id, display name, owner, integration, risk,
/// default executable, package URL, page, then the Arm64 and x64 executables. The last two may be
/// left out when no separate build is listed.
/// </summary>
public sealed record ExternalTool(
    string Id,
    string Name,
    string RendarenOwner,
    ToolIntegration Integration,
    ToolRisk Risk,
    string Executable,
    string? PackageDownloadUrl,
    string DownloadPage,
    string? Arm64Executable = null,
    string? X64Executable = null)
{
    /// <summary>
    /// Chooses by the OS architecture, not the process architecture, so a 32-bit process on x64
    /// Windows still gets the 64-bit name. Example: autorunsc on X64 gives autorunsc64.exe.
    /// listdlls on Arm64 has no Arm64 name, so it falls back to listdlls.exe. Any other
    /// architecture always uses Executable.
    /// </summary>
    public string ExecutableForCurrentArchitecture =>
        RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => X64Executable ?? Executable,
            Architecture.Arm64 => Arm64Executable ?? Executable,
            _ => Executable,
        };
}

/// <summary>
/// The verified Sysinternals Suite inventory sorted into ownership buckets.
/// No file is downloaded or executed merely because it is catalogued.
/// </summary>
public static class SysinternalsCatalog
{
    public const string SuitePage = "https://learn.microsoft.com/en-us/sysinternals/downloads/sysinternals-suite";
    public const string LicensePage = "https://learn.microsoft.com/en-us/sysinternals/license-terms";
    /// <summary>
    /// Both prefixes end in a slash because entries append only a bare page slug or zip name to
    /// them.
    /// </summary>
    const string Pages = "https://learn.microsoft.com/en-us/sysinternals/downloads/";
    const string Downloads = "https://download.sysinternals.com/files/";

    /// <summary>
    /// The match is ordinal and ignores case, so "ProcDump" finds the procdump entry. The first
    /// match wins, and an unknown or null id yields null.
    /// </summary>
    public static ExternalTool? Find(string id) =>
        All.FirstOrDefault(tool => string.Equals(tool.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Several entries share one package, for example Autoruns.zip for both autorunsc and autoruns.
    /// Entries with a null package URL carry only their page. Entries marked Excluded, Destructive
    /// or WritesSystem are still listed, so this list alone does not mean a tool may be used.
    /// </summary>
    public static IReadOnlyList<ExternalTool> All { get; } =
    [
        new("autorunsc", "Autorunsc", "RENDAREN.Windows", ToolIntegration.Cli, ToolRisk.ReadOnly, "autorunsc.exe", Downloads + "Autoruns.zip", Pages + "autoruns", "autorunsc64a.exe", "autorunsc64.exe"),
        new("autoruns", "Autoruns", "RENDAREN.Windows", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "Autoruns.exe", Downloads + "Autoruns.zip", Pages + "autoruns", "Autoruns64a.exe", "Autoruns64.exe"),
        new("sigcheck", "Sigcheck", "RENDAREN.Windows", ToolIntegration.Cli, ToolRisk.ReadOnly, "sigcheck.exe", Downloads + "Sigcheck.zip", Pages + "sigcheck", "sigcheck64a.exe", "sigcheck64.exe"),
        new("listdlls", "ListDLLs", "RENDAREN.Main", ToolIntegration.Cli, ToolRisk.ReadOnly, "listdlls.exe", Downloads + "ListDlls.zip", Pages + "listdlls", null, "listdlls64.exe"),
        new("handle", "Handle", "RENDAREN.Main", ToolIntegration.Cli, ToolRisk.ReadOnly, "handle.exe", Downloads + "Handle.zip", Pages + "handle", "handle64a.exe", "handle64.exe"),
        new("dbgviewcli", "DebugView CLI", "RENDAREN.Main", ToolIntegration.Cli, ToolRisk.ReadOnly, "dbgviewcli.exe", Downloads + "DebugView.zip", Pages + "debugview", "dbgviewcli64a.exe", "dbgviewcli64.exe"),
        new("process-explorer", "Process Explorer", "RENDAREN.Main", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "procexp.exe", Downloads + "ProcessExplorer.zip", Pages + "process-explorer", "procexp64a.exe", "procexp64.exe"),
        new("procmon", "Process Monitor", "RENDAREN.Windows", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "procmon.exe", null, Pages + "procmon", "procmon64a.exe", "procmon64.exe"),
        new("sysmon", "Sysmon", "RENDAREN.Windows", ToolIntegration.EventLog, ToolRisk.ReadOnly, null!, null, Pages + "sysmon"),
        new("procdump", "ProcDump", "RENDAREN.Crash", ToolIntegration.Cli, ToolRisk.RequiresConsent, "procdump.exe", Downloads + "Procdump.zip", Pages + "procdump", "procdump64a.exe", "procdump64.exe"),
        new("vmmap", "VMMap", "RENDAREN.Crash", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "VMMap.exe", Downloads + "VMMap.zip", Pages + "vmmap", null, "VMMap64.exe"),
        new("rammap", "RAMMap", "RENDAREN.MSInfo", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "RAMMap.exe", Downloads + "RAMMap.zip", Pages + "rammap", "RAMMap64a.exe", "RAMMap64.exe"),
        new("coreinfo", "Coreinfo", "RENDAREN.MSInfo", ToolIntegration.Cli, ToolRisk.ReadOnly, "coreinfo.exe", Downloads + "Coreinfo.zip", Pages + "coreinfo", "coreinfo64a.exe", "coreinfo64.exe"),
        new("clockres", "ClockRes", "RENDAREN.MSInfo", ToolIntegration.Native, ToolRisk.ReadOnly, "clockres.exe", null, Pages + "clockres"),
        new("psping", "PsPing", "RENDAREN.Network", ToolIntegration.Cli, ToolRisk.ReadOnly, "psping.exe", Downloads + "PSTools.zip", Pages + "psping", null, "psping64.exe"),
        new("psfile", "PsFile", "RENDAREN.Network", ToolIntegration.Native, ToolRisk.ReadOnly, "psfile.exe", null, Pages + "psfile"),
        new("tcpview", "TCPView", "RENDAREN.Network", ToolIntegration.Native, ToolRisk.ReadOnly, "tcpview.exe", null, Pages + "tcpview"),
        new("pipelists", "PipeList", "RENDAREN.Network", ToolIntegration.Cli, ToolRisk.ReadOnly, "pipelist.exe", Downloads + "PipeList.zip", Pages + "pipelist"),
        new("accesschk", "AccessChk", "RENDAREN.Admin", ToolIntegration.Cli, ToolRisk.ReadOnly, "accesschk.exe", Downloads + "AccessChk.zip", Pages + "accesschk", "accesschk64a.exe", "accesschk64.exe"),
        new("accessenum", "AccessEnum", "RENDAREN.Admin", ToolIntegration.OriginalGui, ToolRisk.ReadOnly, "AccessEnum.exe", null, Pages + "accessenum"),
        new("adexplorer", "AD Explorer", "RENDAREN.Admin", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "ADExplorer.exe", null, Pages + "adexplorer"),
        new("adinsight", "AD Insight", "RENDAREN.Admin", ToolIntegration.Investigate, ToolRisk.RequiresConsent, "ADInsight.exe", null, Pages + "adinsight"),
        new("adrestore", "AD Restore", "RENDAREN.Admin", ToolIntegration.Excluded, ToolRisk.WritesSystem, "adrestore.exe", null, Pages + "adrestore"),
        new("disk2vhd", "Disk2vhd", "RENDAREN.Storage", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "disk2vhd.exe", null, Pages + "disk2vhd"),
        new("ntfsinfo", "NTFSInfo", "RENDAREN.Storage", ToolIntegration.Native, ToolRisk.ReadOnly, "ntfsinfo.exe", null, Pages + "ntfsinfo"),
        new("streams", "Streams", "RENDAREN.Storage", ToolIntegration.Cli, ToolRisk.ReadOnly, "streams.exe", Downloads + "Streams.zip", Pages + "streams"),
        new("findlinks", "FindLinks", "RENDAREN.Storage", ToolIntegration.Cli, ToolRisk.ReadOnly, "findlinks.exe", Downloads + "FindLinks.zip", Pages + "findlinks"),
        new("pendmoves", "PendMoves", "RENDAREN.WindowsUpdate", ToolIntegration.Cli, ToolRisk.ReadOnly, "pendmoves.exe", Downloads + "pendmoves.zip", Pages + "pendmoves"),
        new("winobj", "WinObj", "RENDAREN.Main", ToolIntegration.OriginalGui, ToolRisk.ReadOnly, "winobj.exe", null, Pages + "winobj"),
        new("rdcman", "RDCMan", "RENDAREN.MMC", ToolIntegration.OriginalGui, ToolRisk.RequiresConsent, "RDCMan.exe", null, Pages + "rdcman"),
        new("notmyfault", "NotMyFault", "RENDAREN.Crash", ToolIntegration.Excluded, ToolRisk.Destructive, "notmyfault.exe", null, Pages + "notmyfault"),
        new("sdelete", "SDelete", "RENDAREN.Storage", ToolIntegration.Excluded, ToolRisk.Destructive, "sdelete.exe", null, Pages + "sdelete"),
        new("psexec", "PsExec", "RENDAREN.Server", ToolIntegration.Excluded, ToolRisk.WritesSystem, "psexec.exe", null, Pages + "psexec"),
        new("psshutdown", "PsShutdown", "RENDAREN.Main", ToolIntegration.Native, ToolRisk.WritesSystem, "psshutdown.exe", null, Pages + "psshutdown"),
        new("psservice", "PsService", "RENDAREN.Admin", ToolIntegration.Native, ToolRisk.WritesSystem, "psservice.exe", null, Pages + "psservice")
    ];
}

/// <summary>Execution is allowed only after this Microsoft license has been accepted.</summary>
public static class SysinternalsLicense
{
    /// <summary>
    /// The consent file must hold exactly this text. Changing it makes every earlier acceptance
    /// read as not accepted.
    /// </summary>
    const string Revision = "sysinternals-suite-terms-v1";
    /// <summary>
    /// Computed on each access, so it follows whatever CacheDirectory returns at that moment.
    /// </summary>
    static string ConsentFile => Path.Combine(ExternalToolLocator.CacheDirectory, "suite-license.txt");

    /// <summary>
    /// The file is read again on every access, with no cached answer.
    /// </summary>
    public static bool IsAccepted => Read(ConsentFile);

    public static void Accept(bool userAcceptedTerms)
    {
        // Passing false throws instead of silently leaving consent unrecorded.
        if (!userAcceptedTerms) throw new InvalidOperationException("Explicit Suite license acceptance is required.");
        Write(ConsentFile);
    }

    internal static bool Read(string path)
    {
        try
        {
            // The length check keeps an oversized file from being read in full. The string
            // comparison is exact, so even a trailing newline makes the result false.
            return File.Exists(path) && new FileInfo(path).Length < 256 && File.ReadAllText(path) == Revision;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    internal static void Write(string path)
    {
        // Creates the cache directory first, because the temp write below fails if the directory
        // is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A fresh GUID per call keeps concurrent writers from sharing one temp file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, Revision);
            // Overwrite is enabled, so a stale or foreign consent file is replaced. The final name
            // appears only after the full text has been written to the temp file.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
