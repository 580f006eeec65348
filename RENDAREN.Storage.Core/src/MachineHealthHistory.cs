namespace RENDAREN.Storage;

using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

/// <summary>The samples this computer keeps for each of its drives.</summary>
public static class MachineHealthHistory
{
  /// <summary>Every right that changes or creates, as distinct from reading and synchronising.</summary>
  private const FileSystemRights WriteRights = FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes
    | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete
    | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

  internal static bool Writes(FileSystemRights rights) => (rights & WriteRights) != 0;

  /// <summary>Whether today's reading has been saved yet.</summary>
  public static bool SampleDue(DateTime nowUtc, string? path = null)
  {
    HealthHistory history = new(path ?? HealthHistory.MachinePath);
    return history.Latest is not { } last || last.ToLocalTime().Date < nowUtc.ToLocalTime().Date;
  }

  /// <summary>Adds a reading of every drive to the history, or says why the history was not trusted.</summary>
  /// <remarks>
  /// A history folder that another account may write would let that account rewrite what this keeps,
  /// so such a folder is refused.
  /// </remarks>
  public static string? Record(IEnumerable<StorageDrive> drives, DateTime nowUtc, string? path = null)
  {
    // The folder is checked before the history file is read or written.
    path ??= HealthHistory.MachinePath;
    if (Trust(Path.GetDirectoryName(Path.GetFullPath(path))) is { } refusal)
      return refusal;
    if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
      return $"Refusing a reparse point as history file: {path}";

    HealthHistory history = new(path);
    history.Record(drives, nowUtc);
    return history.Error;
  }

  // Language neutral identifiers, so a system in another language still names the right accounts.
  private static readonly SecurityIdentifier System = new(WellKnownSidType.LocalSystemSid, null);
  private static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
  private static readonly SecurityIdentifier Users = new(WellKnownSidType.BuiltinUsersSid, null);

  /// <summary>Everyone, authenticated users, Users, interactive logons and Guests, by security identifier.</summary>
  private static readonly string[] Untrusted = ["S-1-1-0", "S-1-5-11", "S-1-5-32-545", "S-1-5-4", "S-1-5-32-546"];

  internal static string? Trust(string folder)
  {
    DirectoryInfo info = new(folder);
    if (!info.Exists)
    {
      // Made with inherited rules switched off, so only the system and administrators may change it and
      // everything written in it inherits the rules below.
      DirectorySecurity made = new();
      made.SetAccessRuleProtection(true, false);
      made.AddAccessRule(new FileSystemAccessRule(System, FileSystemRights.FullControl,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
      made.AddAccessRule(new FileSystemAccessRule(Administrators, FileSystemRights.FullControl,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
      made.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute,
        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
      info.Create(made);
      info.Refresh();
    }
    if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
      return $"Refusing a junction or symbolic link as history folder: {folder}";

    DirectorySecurity acl = info.GetAccessControl();
    SecurityIdentifier? owner = acl.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
    if (owner != System && owner != Administrators)
      return $"Refusing a history folder owned by {owner?.Value ?? "nobody"}: {folder}";

    foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
      if (rule.AccessControlType == AccessControlType.Allow && Untrusted.Contains(rule.IdentityReference.Value) && Writes(rule.FileSystemRights))
        return $"Refusing a history folder that {rule.IdentityReference.Value} may write: {folder}";
    return null;
  }
}
