/*
 * Chooses which boot settings the settings page offers for a BCD entry, based on the entry's
 * object kind, and picks the label shown for any element of that entry. For returns one of the
 * static arrays below; for EFI applications and unlisted kinds it builds a new array on each call.
 * Inherited, device-options and other objects get an empty list. Label asks For first, then checks
 * a few fixed cases for the boot managers' order and shell elements, and finally falls back to the
 * catalogue.
 */
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Boot;

/// <summary>The settings offered for an entry, by the kind of object it is.</summary>
public static class BootSettings
{
    /// <summary>
    /// One shared instance, placed in the OS loader list, the EFI application list and the fallback
    /// list that For builds.
    /// </summary>
    static readonly BootSetting Description = new(BcdElements.Description, Strings.Setting_Description, SettingKind.Text);
    /// <summary>
    /// In each Choices array the null value comes first, paired with the Windows-default label.
    /// This instance goes into the OS loader list unchanged. The boot manager list uses a with-copy
    /// of it, so changing either one leaves the other as it is.
    /// </summary>
    static readonly BootSetting MenuStyle = new(BcdElements.BootMenuPolicy, Strings.Setting_MenuStyle, SettingKind.Choice, Strings.Hint_MenuStyle)
    {
        Choices = new[] {
            ((ulong?)null, Strings.Choice_WindowsDefault),
            (1UL, Strings.Choice_MenuStandard),
            (0UL, Strings.Choice_MenuLegacy)
        }
    };

    /// <summary>
    /// The menu style copy here has OnDefault set and its own label. Label skips OnDefault
    /// settings, so BootMenuPolicy on the boot manager gets its label from the
    /// Setting_MenuStyleDefault string only here; Label itself falls through to the catalogue name.
    /// </summary>
    static readonly BootSetting[] BootManager =
    {
        new(BcdElements.DefaultObject, Strings.Setting_Default, SettingKind.Entry),
        new(BcdElements.Timeout, Strings.Setting_Timeout, SettingKind.Number, Strings.Hint_Timeout) { Unit = Strings.Unit_Seconds },
        new(BcdElements.DisplayBootMenu, Strings.Setting_DisplayBootMenu, SettingKind.Boolean, Strings.Hint_DisplayBootMenu),
        MenuStyle with { OnDefault = true, Label = Strings.Setting_MenuStyleDefault },
        new(BcdElements.BootSequence, Strings.Setting_BootSequence, SettingKind.Once, Strings.Hint_BootSequence)
    };

    /// <summary>The firmware offers only its one-boot sequence.</summary>
    static readonly BootSetting[] FirmwareBootManager =
    {
        new(BcdElements.BootSequence, Strings.Setting_FirmwareBootSequence, SettingKind.Once, Strings.Hint_FirmwareBootSequence)
    };

    /// <summary>
    /// Settings that can stop a machine from booting or weaken its checks are marked Risky.
    /// NumberOfProcessors and TruncatePhysicalMemory set ZeroRemoves, and their units read as "no
    /// limit". The memory setting pairs a Maximum of 16777216 with a Scale of 1048576 and a
    /// megabyte unit.
    /// </summary>
    static readonly BootSetting[] OsLoader =
    {
        Description,
        new(BcdElements.SafeBoot, Strings.Setting_SafeBoot, SettingKind.SafeMode, Strings.Hint_SafeBoot) { Risky = true },
        MenuStyle,
        new(BcdElements.DisplayAdvancedOptions, Strings.Setting_AdvancedOptions, SettingKind.Boolean, Strings.Hint_AdvancedOptions),
        new(0x26000041u, Strings.Setting_QuietBoot, SettingKind.Boolean),
        new(BcdElements.BootLog, Strings.Setting_BootLog, SettingKind.Boolean, Strings.Hint_BootLog),
        new(BcdElements.Sos, Strings.Setting_Sos, SettingKind.Boolean),
        new(BcdElements.HypervisorLaunchType, Strings.Setting_Hypervisor, SettingKind.Choice, Strings.Hint_Hypervisor) { Choices = new[] { ((ulong?)null, Strings.Choice_WindowsDefault), (1UL, Strings.Choice_HypervisorAuto), (0UL, Strings.Choice_HypervisorOff) } },
        new(BcdElements.NxPolicy, Strings.Setting_Nx, SettingKind.Choice, Strings.Hint_Nx) { Choices = new[] { ((ulong?)null, Strings.Choice_WindowsDefault), (0UL, Strings.Choice_NxOptIn), (1UL, Strings.Choice_NxOptOut), (3UL, Strings.Choice_NxAlwaysOn), (2UL, Strings.Choice_NxAlwaysOff) }, Risky = true },
        new(BcdElements.BootStatusPolicy, Strings.Setting_BootStatus, SettingKind.Choice, Strings.Hint_BootStatus)
        {
            Choices = new[] {
                ((ulong?)null, Strings.Choice_WindowsDefault),
                (0UL, Strings.Choice_DisplayAllFailures),
                (1UL, Strings.Choice_IgnoreAllFailures),
                (2UL, Strings.Choice_IgnoreShutdownFailures),
                (3UL, Strings.Choice_IgnoreBootFailures)
            }
        },
        new(BcdElements.AutoRecoveryEnabled, Strings.Setting_Recovery, SettingKind.Boolean, Strings.Hint_Recovery),
        new(BcdElements.NumberOfProcessors, Strings.Setting_NumProc, SettingKind.Number, Strings.Hint_NumProc) { Maximum = 2048, Unit = Strings.Unit_NoLimit, ZeroRemoves = true, Risky = true },
        new(BcdElements.TruncatePhysicalMemory, Strings.Setting_MaxMemory, SettingKind.Number, Strings.Hint_MaxMemory) { Maximum = 16777216, Scale = 1048576, Unit = Strings.Unit_MegabytesNoLimit, ZeroRemoves = true, Risky = true },
        new(BcdElements.AllowPrereleaseSignatures, Strings.Setting_TestSigning, SettingKind.Boolean, Strings.Hint_TestSigning) { Risky = true },
        new(BcdElements.DisableIntegrityChecks, Strings.Setting_NoIntegrityChecks, SettingKind.Boolean, Strings.Hint_NoIntegrityChecks) { Risky = true },
        new(BcdElements.KernelDebugger, Strings.Setting_Debug, SettingKind.Boolean, Strings.Hint_Debug) { Risky = true }
    };

    /// <summary>The settings the page offers for an entry.</summary>
    public static IReadOnlyList<BootSetting> For(BcdEntry entry) => entry.Kind switch
    {
        BcdObjectKind.BootManager => BootManager,
        BcdObjectKind.FirmwareBootManager => FirmwareBootManager,
        BcdObjectKind.OsLoader => OsLoader,
        BcdObjectKind.Inherited or BcdObjectKind.DeviceOptions or BcdObjectKind.Other => System.Array.Empty<BootSetting>(),
        BcdObjectKind.EfiApplication => new[]
        {
            Description,
            new BootSetting(BcdElements.ApplicationPath, Strings.Setting_EfiPath, SettingKind.Text, Strings.Hint_EfiPath) { Risky = true }
        },
        _ => new[] { Description }
    };

    /// <summary>The label shown for an element of an entry.</summary>
    /// <remarks>
    /// The entry's own setting for the element names it, unless that setting is
    /// only offered on the default. Failing that, a few elements get a label by
    /// the kind of object, and everything else takes the catalogue's name.
    /// </remarks>
    public static string Label(BcdEntry owner, uint type)
    {
        // Settings marked OnDefault are ignored, and the first match in list order wins. For
        // example, BootMenuPolicy on an OS loader matches MenuStyle and returns Setting_MenuStyle.
        // On the boot manager the only match is the OnDefault copy, so the search moves on.
        var setting = For(owner).FirstOrDefault(s => s.Type == type && !s.OnDefault);
        // FirstOrDefault returns null when no setting has this type.
        if (setting != null)
            return setting.Label;

        // An alternate shell on an OS loader gets its own label.
        if (type == BcdElements.SafeBootAlternateShell && owner.Kind == BcdObjectKind.OsLoader)
            return Strings.Setting_SafeBootShell;

        // On the boot manager and the firmware's, the order elements get their own
        // labels; the firmware's display order is the firmware order.
        if (owner.Kind is BcdObjectKind.BootManager or BcdObjectKind.FirmwareBootManager && type == BcdElements.DisplayOrder)
            return owner.Kind == BcdObjectKind.FirmwareBootManager ? Strings.Setting_FirmwareOrder : Strings.Setting_DisplayOrder;
        // The is-pattern binds tighter than &&, so this reads as (kind is BootManager or
        // FirmwareBootManager) && type == ToolsDisplayOrder. Both boot manager kinds share a
        // single tools label.
        if (owner.Kind is BcdObjectKind.BootManager or BcdObjectKind.FirmwareBootManager && type == BcdElements.ToolsDisplayOrder)
            return Strings.Setting_ToolsOrder;

        // Every element not handled above, on any kind of object, is named by the catalogue using
        // the owner's object type and the element type.
        return BcdElementCatalog.Name(owner.Type, type);
    }
}
