/*
 * Guards reading extension scripts. The constructor resolves the folder, refuses UNC paths and
 * network drives, and checks the owner and ACL of the folder and of every ancestor up to the root.
 * It throws at the first failure, and off Windows it throws at once. Read then accepts only a file
 * that lies directly in that folder, where neither the file nor the folder is a reparse point,
 * with an acceptable owner and ACL and at most 1 MiB, and returns its text. Both paths share
 * Validate and the Writers list, and every refusal is an exception.
 */
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Reads extension scripts only from the extensions folder itself: a local folder, no links out of it, no oversized
/// files, and folder chain and file owned and writable only by SYSTEM, Administrators or TrustedInstaller. Owners and
/// ACLs can be read only on Windows: elsewhere every folder is refused, as RENDAREN.Admin's TrustedCheckFiles does.
/// </summary>
internal sealed class TrustedExtensionFiles : IDisposable
{
    /// <summary>
    /// 1024 * 1024 bytes: a file of exactly 1,048,576 bytes passes, and one byte more is refused.
    /// </summary>
    private const long MaxBytes = 1024 * 1024;
    /// <summary>
    /// Rights that would let another account delete, rename, re-permission or take over what lies
    /// below a folder; checked on every ancestor.
    /// </summary>
    private const FileSystemRights ParentMutation = FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
    /// <summary>
    /// The extensions folder itself must also not let other accounts add files or subfolders.
    /// </summary>
    private const FileSystemRights FolderMutation = ParentMutation | FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories;
    private const FileSystemRights FileMutation = ParentMutation | FileSystemRights.CreateFiles | FileSystemRights.AppendData;
    /// <summary>
    /// The owner and every allowing rule must name one of these three SIDs; Contains compares SIDs
    /// by value.
    /// </summary>
    private static readonly SecurityIdentifier[] Writers = [new(WellKnownSidType.LocalSystemSid, null), new(WellKnownSidType.BuiltinAdministratorsSid, null), new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464")];
    private readonly string _folder;

    public TrustedExtensionFiles(string folder)
    {
        if (!OperatingSystem.IsWindows()) throw new Win32Exception(50);
        _folder = Path.GetFullPath(folder);
        if (_folder.StartsWith(@"\\", StringComparison.Ordinal) || OperatingSystem.IsWindows() && new DriveInfo(Path.GetPathRoot(_folder)!).DriveType == DriveType.Network)
            throw new UnauthorizedAccessException(Strings.Extensions_Trust_LocalOnly);
        // Walks from the folder up to the drive root. For C:\Ext, C:\Ext is checked with
        // FolderMutation and C:\ only with ParentMutation, so others may create entries in
        // ancestors but may not alter the chain that leads here.
        if (OperatingSystem.IsWindows())
            for (var (directory, leaf) = (new DirectoryInfo(_folder), true); directory != null; (directory, leaf) = (directory.Parent, false))
                Validate(directory.GetAccessControl(), leaf ? FolderMutation : ParentMutation);
    }

    public string Read(string path)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        // The file must sit directly in the checked folder; a file in a subfolder or elsewhere has
        // a different DirectoryName and is refused.
        if (!string.Equals(file.DirectoryName, _folder, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException(Strings.Extensions_Changed);
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || (new DirectoryInfo(_folder).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException(Strings.Extensions_Trust_Reparse);
        if (OperatingSystem.IsWindows()) Validate(file.GetAccessControl(), FileMutation);
        if (file.Length > MaxBytes) throw new InvalidDataException(Strings.Extensions_Trust_TooLarge);
        return File.ReadAllText(file.FullName);
    }

    private static void Validate(FileSystemSecurity security, FileSystemRights rights)
    {
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Writers.Contains(owner))
            throw new UnauthorizedAccessException(Strings.Extensions_Trust_Owner + " " + Strings.Extensions_Trust_AccountDetails);
        // Inherited rules are included. Deny rules are ignored, and inherit-only rules are skipped
        // because they apply only to children, not to this object.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly) && (rule.FileSystemRights & rights) != 0
                && rule.IdentityReference is SecurityIdentifier sid && !Writers.Contains(sid))
                throw new UnauthorizedAccessException(Strings.Extensions_Trust_Writer + " " + Strings.Extensions_Trust_WriteDetails);
    }

    public void Dispose() { }
}
