/*
 * Named constants for a subset of element ids, grouped by the same class prefixes the catalog
 * uses. FormatOf reads the encoding nibble of an id, and BcdDeviceType holds the device type
 * numbers. The constants are plain uint values, so one id can appear under two names when it means
 * different things in different object scopes.
 */
namespace RENDAREN.Boot;

/// <summary>
/// Element <c>Type</c> identifiers for the common, human-visible settings.
/// </summary>
/// <remarks>
/// The format is bits 24–27 of the type: 1 = device, 2 = string, 3 = object,
/// 4 = object list, 5 = integer, 6 = boolean, 7 = integer list.
/// </remarks>
public static class BcdElements
{
    /// <summary>The element's on-disk encoding.</summary>
    public enum Format
    {
        /// <summary>
        /// Members keep their implicit values 0 to 7 in this order because FormatOf casts the
        /// nibble (type &gt;&gt; 24) &amp; 0xF directly to Format. For example, 0x25000020 gives 5,
        /// which is Integer, and nibbles 8 to 15 give values with no named member.
        /// </summary>
        Unknown,
        Device,
        String,
        Object,
        ObjectList,
        Integer,
        Boolean,
        IntegerList
    }

    // --- Library (applies to every object) --------------------------------
    public const uint ApplicationDevice = 0x1100_0001;
    public const uint ApplicationPath = 0x1200_0002;
    public const uint Description = 0x1200_0004;
    public const uint PreferredLocale = 0x1200_0005;
    public const uint InheritedObjects = 0x1400_0006;
    public const uint TruncatePhysicalMemory = 0x1500_0007;
    public const uint RecoverySequence = 0x1400_0008;
    public const uint AutoRecoveryEnabled = 0x1600_0009;
    /// <summary>
    /// Matches the catalog's "bootdebug" row; constant names here need not equal catalog names.
    /// </summary>
    public const uint DebuggerEnabled = 0x1600_0010;
    public const uint EmsEnabled = 0x1600_0020;
    public const uint DisplayAdvancedOptions = 0x1600_0040;
    public const uint DisplayOptionsEdit = 0x1600_0041;
    public const uint DisableIntegrityChecks = 0x1600_0048;
    public const uint AllowPrereleaseSignatures = 0x1600_0049;

    // --- Boot manager -----------------------------------------------------
    public const uint DisplayOrder = 0x2400_0001;
    public const uint BootSequence = 0x2400_0002;
    public const uint DefaultObject = 0x2300_0003;
    public const uint Timeout = 0x2500_0004;
    public const uint ResumeObject = 0x2300_0006;
    public const uint ToolsDisplayOrder = 0x2400_0010;
    public const uint DisplayBootMenu = 0x2600_0020;

    // --- OS loader --------------------------------------------------------
    public const uint OsDevice = 0x2100_0001;
    public const uint SystemRoot = 0x2200_0002;
    /// <summary>
    /// Same value as DefaultObject. Only the object's scope tells them apart, which is why the
    /// catalog resolves application-class ids per scope.
    /// </summary>
    public const uint LoaderResumeObject = 0x2300_0003;
    public const uint NxPolicy = 0x2500_0020;
    public const uint RemoveMemory = 0x2500_0031;
    public const uint NumberOfProcessors = 0x2500_0061;
    public const uint SafeBoot = 0x2500_0080;
    public const uint SafeBootAlternateShell = 0x2600_0081;
    public const uint BootLog = 0x2600_0090;
    public const uint Sos = 0x2600_0091;
    public const uint KernelDebugger = 0x2600_00A0;
    public const uint BootMenuPolicy = 0x2500_00C2;
    public const uint BootStatusPolicy = 0x2500_00E0;
    public const uint HypervisorLaunchType = 0x2500_00F0;
    public const uint WinPe = 0x2600_0022;

    // --- Ramdisk options ----------------------------------------------------
    public const uint RamdiskSdiDevice = 0x3100_0003;
    /// <summary>
    /// A class 3 device-option id. Its format nibble 2 marks it as a string, while the nibble 1 of
    /// RamdiskSdiDevice marks a device.
    /// </summary>
    public const uint RamdiskSdiPath = 0x3200_0004;

    /// <summary>The encoding for <paramref name="type"/>, from bits 24–27.</summary>
    public static Format FormatOf(uint type) => (Format)(type >> 24 & 0xF);
}

/// <summary>The <see cref="BcdDevice.DeviceType"/> values of the store's device elements.</summary>
public static class BcdDeviceType
{
    /// <summary>
    /// Values compared against BcdDevice.DeviceType.
    /// </summary>
    public const int Boot = 1;
    public const int Partition = 2;
    public const int File = 3;
    public const int Ramdisk = 4;
    public const int QualifiedPartition = 6;
    public const int Locate = 7;
    public const int LocateEx = 8;
}
