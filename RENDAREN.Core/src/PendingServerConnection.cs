/*
 * Keeps one enrollment code on disk, encrypted with machine-scope DPAPI, inside a directory whose
 * access list admits only LocalSystem, Administrators and an optional test owner. Save checks the
 * code, creates the directory if needed and writes a record with a fresh Id. Confirm swaps that
 * record for one holding the server and agent id, and Clear deletes it; both act only when the
 * caller's Id still matches. Every public call runs Validate first and then holds an exclusive
 * lock file while it reads or writes, so the app and a service can share the file in turn.
 */
namespace RENDAREN.Core;

using System.Security.Principal;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using RENDAREN.Server.Protocol;

/// <summary>
/// Server one-shot enrollment configuration.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PendingServerConnection
{
    private readonly string directory;
    private string FilePath => Path.Combine(directory, "enrollment.bin");
    /// <summary>
    /// Extra SID treated as trusted by every check and given full control when Save creates the
    /// directory; null when the public constructor is used.
    /// </summary>
    private readonly SecurityIdentifier? testOwner;

    public PendingServerConnection() : this(DefaultDirectory()) { }
    internal PendingServerConnection(string directory, SecurityIdentifier? testOwner = null)
    {
        this.directory = directory;
        this.testOwner = testOwner;
    }

    /// <summary>
    /// Returns null without creating anything when the directory is absent, and null when the file
    /// is absent; an oversized or unreadable file throws instead.
    /// </summary>
    public SavedServerConnection? Read()
    {
        Validate();
        if (!Directory.Exists(directory)) return null;
        using var _ = Lock();
        return ReadFile();
    }

    /// <summary>
    /// A confirmed record has an empty Code, so after Confirm this returns null while Read still
    /// returns the record.
    /// </summary>
    public SavedServerConnection? ReadPending() => Read() is { Code.Length: > 0 } saved ? saved : null;

    /// <summary>
    /// Uses the nested path only if it already exists and passes Validate; otherwise it falls back
    /// to the sibling flat name, which Validate checks on each later call instead.
    /// </summary>
    private static string DefaultDirectory()
    {
        var root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var secure = Path.Combine(root, "RENDAREN", "ServerConnection");
        if (Directory.Exists(secure))
        {
            try { new PendingServerConnection(secure).Validate(); return secure; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return Path.Combine(root, "RENDAREN.ServerConnection");
    }

    public SavedServerConnection Save(string code)
    {
        var decoded = code.Length > 16_000 ? null : JoinCode.Decode(code);
        if (decoded is not var (serverUrl, _, _) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out var parsed) ||
            parsed.UserInfo.Length > 0 || (parsed.Scheme != "https" &&
            (parsed.Scheme != "http" || !parsed.IsLoopback)))
            throw new ArgumentException("Invalid enrollment code.");
        Validate();
        if (!Directory.Exists(directory))
        {
            var access = new DirectorySecurity();
            // Dropping inherited entries leaves the listed SIDs as the only ones with access.
            access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] {
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            }.Concat(testOwner is null ? Array.Empty<SecurityIdentifier>() : new[] { testOwner }))
                access.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                    AccessControlType.Allow));
            if (OperatingSystem.IsWindows()) new DirectoryInfo(directory).Create(access);
            else Directory.CreateDirectory(directory);
        }
        // Checks again after creation, because a directory that already existed may hold entries
        // the first pass did not inspect.
        Validate();
        using var _ = Lock();
        // The Id is a 32-digit hex GUID; Confirm and Clear compare against it, so a caller holding
        // an older Id cannot overwrite a newer save.
        var saved = new SavedServerConnection(Guid.NewGuid().ToString("N"), code.Trim());
        WriteFile(saved);
        return saved;
    }

    public void Confirm(string expectedId, string server, string agentId)
    {
        Validate();
        if (!Directory.Exists(directory)) return;
        using var _ = Lock();
        if (ReadFile()?.Id == expectedId)
            WriteFile(new SavedServerConnection(expectedId, "", TargetServer: server, AgentId: agentId));
    }

    /// <summary>
    /// The encrypted bytes go to a randomly named temp file, which is then moved over
    /// enrollment.bin, so readers see either the whole old file or the whole new one. The finally
    /// block wipes the plaintext; after a successful move the temp file is already gone.
    /// </summary>
    private void WriteFile(SavedServerConnection saved)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(saved);
        var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine));
            File.Move(temp, FilePath, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); File.Delete(temp); }
    }

    /// <summary>
    /// A null expectedId deletes the file without comparing Ids.
    /// </summary>
    public void Clear(string? expectedId = null)
    {
        Validate();
        if (!Directory.Exists(directory)) return;
        using var _ = Lock();
        if (expectedId is null || ReadFile()?.Id == expectedId) File.Delete(FilePath);
    }

    private SavedServerConnection? ReadFile()
    {
        if (!File.Exists(FilePath)) return null;
        if (new FileInfo(FilePath).Length > 64 * 1024) throw new InvalidDataException("Invalid enrollment configuration.");
        // Machine scope matches WriteFile, so processes under different accounts can both decrypt
        // it.
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.LocalMachine);
        try { return JsonSerializer.Deserialize<SavedServerConnection>(plain) ?? throw new InvalidDataException("Invalid enrollment configuration."); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>The App and the service's report loop take the lock in turn: a caller that finds it held
    /// (a sharing violation) waits a little and tries again.</summary>
    private FileStream Lock()
    {
        // Waits 50 ms between tries, up to about 5 seconds; after that, or on any other
        // IOException, the error escapes. The caller must dispose the stream to release the lock.
        for (var attempt = 0; ; attempt++)
        {
            try { return new(Path.Combine(directory, "configuration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException error) when (error.HResult == unchecked((int)0x80070020) && attempt < 100) { Thread.Sleep(50); }
        }
    }
    private bool Trusted(SecurityIdentifier sid) => sid == testOwner || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
        sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);

    /// <summary>
    /// Rejects a reparse point on the directory or any ancestor, then checks the parent's access
    /// list and, if the directory exists, the directory and each entry in it. The lock file is
    /// still checked for redirection but skips the access check.
    /// </summary>
    private void Validate()
    {
        for (var item = new DirectoryInfo(directory); item != null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Configuration path is redirected.");
        var parentInfo = new DirectoryInfo(directory).Parent;
        if (parentInfo is { Exists: true }) Check(parentInfo, parentOnly: true);
        if (!Directory.Exists(directory)) return;
        Check(new DirectoryInfo(directory));
        foreach (var item in new DirectoryInfo(directory).EnumerateFileSystemInfos())
        {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Configuration path is redirected.");
            if (item.Name != "configuration.lock") Check(item);
        }
    }

    /// <summary>
    /// Fails when the owner is untrusted, or when an Allow rule that applies to the item itself
    /// gives an untrusted SID delete, permission-change or take-ownership rights. Write rights
    /// count too, except on the parent, which may let other accounts create entries.
    /// </summary>
    private void Check(FileSystemInfo item, bool parentOnly = false)
    {
        if (!OperatingSystem.IsWindows()) return; // no Windows access lists to check
        FileSystemSecurity security = item is DirectoryInfo dir ? dir.GetAccessControl() : ((FileInfo)item).GetAccessControl();
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner))
            throw new UnauthorizedAccessException("Configuration owner is not trusted.");
        var dangerousRights = FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete |
                              FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
        if (!parentOnly)
            dangerousRights |= FileSystemRights.Write;
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                (rule.FileSystemRights & dangerousRights) != 0 && !Trusted((SecurityIdentifier)rule.IdentityReference))
                throw new UnauthorizedAccessException("Configuration can be changed by an unprivileged account.");
    }
}
