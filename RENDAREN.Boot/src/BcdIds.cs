/*
 * Holds the fixed GUID strings of the store's well-known objects and a table giving each its
 * bcdedit alias. Helpers compare ids case-insensitively, spell an id the way bcdedit does and make
 * new ones. Alias checks the current id first, so the running entry reads {current} even when its
 * id also has another alias. An unknown id comes back lower-cased.
 */
using System;
using System.Collections.Generic;

namespace RENDAREN.Boot
{
  /// <summary>Identifier constants and bcdedit names.</summary>
  public static class BcdIds
  {
    public const string BootMgr = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";
    public const string FwBootMgr = "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}";
    public const string MemDiag = "{b2721d73-1db4-4c62-bf78-c548a880142d}";
    public const string Ntldr = "{466f5a88-0af2-4f76-9038-095b170dc21c}";
    public const string Current = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";

    public const string GlobalSettings = "{7ea2e1ac-2e61-4728-aaa3-896d9d0a9f0e}";
    public const string DbgSettings = "{4636856e-540f-4170-a130-a84776f4c654}";
    public const string EmsSettings = "{0ce4991b-e6b3-4b16-b23c-5e0d9250e5d9}";
    public const string BadMemory = "{5189b25c-5558-4bf2-bca4-289b11bd29e2}";

    public const string BootLoaderSettings = "{6efb52bf-1766-41db-a6b3-0ee5eff72bd7}";
    public const string ResumeLoaderSettings = "{1afa9c49-16ab-4a5c-901b-212802da9460}";
    public const string HypervisorSettings = "{7ff607e0-4395-11db-b0de-0800200c9a66}";
    public const string RamdiskOptions = "{ae5534e0-a924-466c-b836-758539a3ee3a}";

    /// <summary>
    /// Keyed case-insensitively, so an id read in upper case still finds its alias.
    /// </summary>
    static readonly Dictionary<string, string> Aliases
      = new(System.StringComparer.OrdinalIgnoreCase) {
                                                       [BootMgr]         = "{bootmgr}",
                                                       [FwBootMgr]       = "{fwbootmgr}",
                                                       [MemDiag]         = "{memdiag}",
                                                       [Ntldr]           = "{ntldr}",
                                                       [Current]         = "{current}",
                                                       [GlobalSettings]  = "{globalsettings}",
                                                       [DbgSettings]     = "{dbgsettings}",
                                                       [EmsSettings]     = "{emssettings}",
                                                       [BadMemory]       = "{badmemory}",
                                                       [BootLoaderSettings]   = "{bootloadersettings}",
                                                       [ResumeLoaderSettings] = "{resumeloadersettings}",
                                                       [HypervisorSettings]   = "{hypervisorsettings}",
                                                       [RamdiskOptions]       = "{ramdiskoptions}",
                                                     };

    /// <summary>
    /// Ordinal and case-insensitive, so ids differing only in hex digit case are the same object;
    /// two nulls compare equal.
    /// </summary>
    public static bool Equal(string a, string b) => string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An id counts as well-known only if it is in the alias table, and the session refuses to
    /// delete such objects.
    /// </summary>
    public static bool IsWellKnown(string id) => Aliases.ContainsKey(id);

    /// <summary>The bcdedit spelling of an identifier; the current entry is {current}.</summary>
    public static string Alias(string id, string currentId = null)
      => currentId != null && Equal(id, currentId) ? "{current}"
                                                    : Aliases.TryGetValue(id, out var alias) ? alias
                                                                                             : id.ToLowerInvariant();

    /// <summary>
    /// Format D gives 32 lowercase hex digits in hyphenated groups, and the braces give it the same
    /// form as the constants above.
    /// </summary>
    public static string NewId() => "{" + System.Guid.NewGuid().ToString("D") + "}";
  }
}
