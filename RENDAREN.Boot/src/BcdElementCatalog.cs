/*
 * Turns raw element ids into names, and gives enumerated integer elements names for their values.
 * Find splits an element id by its top four bits. Class 1 goes to the Library table and class 3 to
 * the Device table for any object. Class 2 is looked up in the table that BcdTypes.ScopeOf picks
 * from the object's type. Name wraps Find and falls back to "custom:" plus eight lowercase hex
 * digits, so 0x25009999 under any object becomes "custom:25009999". All tables are built once,
 * during static initialization, from tuple rows passed through Table.
 */
using System.Globalization;

namespace RENDAREN.Boot;

/// <summary>
/// The names of element types.
/// </summary>
public static class BcdElementCatalog
{
    /// <summary>
    /// Value tables map an integer element's stored value to a display name and are attached to
    /// rows through BcdElementInfo.Values. They are declared above the element tables because
    /// static initializers run in textual order, and a table moved below a row that uses it would
    /// be attached as null.
    /// </summary>
    private static readonly Dictionary<ulong, string> Nx = new() { [0] = "OptIn", [1] = "OptOut", [2] = "AlwaysOff", [3] = "AlwaysOn" };
    private static readonly Dictionary<ulong, string> Pae = new() { [0] = "Default", [1] = "ForceEnable", [2] = "ForceDisable" };
    /// <summary>
    /// Keyed by the value stored in the OS loader's safeboot element, so 1 reads as "Network".
    /// </summary>
    private static readonly Dictionary<ulong, string> SafeBoot = new() { [0] = "Minimal", [1] = "Network", [2] = "DsRepair" };
    /// <summary>
    /// Shared by the OS loader and resume tables, both under bootmenupolicy.
    /// </summary>
    private static readonly Dictionary<ulong, string> MenuPolicy = new() { [0] = "Legacy", [1] = "Standard" };
    /// <summary>
    /// Eight values, 0 through 7, used by bootstatuspolicy in the OS loader table.
    /// </summary>
    private static readonly Dictionary<ulong, string> StatusPolicy = new()
    {
        [0] = "DisplayAllFailures", [1] = "IgnoreAllFailures",
        [2] = "IgnoreShutdownFailures", [3] = "IgnoreBootFailures",
        [4] = "IgnoreCheckpointFailures", [5] = "DisplayShutdownFailures",
        [6] = "DisplayBootFailures", [7] = "DisplayCheckpointFailures"
    };
    /// <summary>
    /// Used only by hypervisorlaunchtype.
    /// </summary>
    private static readonly Dictionary<ulong, string> LaunchType = new() { [0] = "Off", [1] = "Auto" };
    /// <summary>
    /// Shared by the library debugtype and the OS loader's hypervisordebugtype, so both render 3 as
    /// "NET".
    /// </summary>
    private static readonly Dictionary<ulong, string> DebugType = new() { [0] = "Serial", [1] = "1394", [2] = "USB", [3] = "NET" };
    private static readonly Dictionary<ulong, string> X2Apic = new() { [0] = "Default", [1] = "Disable", [2] = "Enable" };
    private static readonly Dictionary<ulong, string> TscSync = new() { [0] = "Default", [1] = "Legacy", [2] = "Enhanced" };
    private static readonly Dictionary<ulong, string> DriverFailure = new() { [0] = "Fatal", [1] = "UseErrorControl" };
    private static readonly Dictionary<ulong, string> FirstMegabyte = new() { [0] = "UseNone", [1] = "UseAll", [2] = "UsePrivate" };
    private static readonly Dictionary<ulong, string> ConfigAccess = new() { [0] = "Default", [1] = "DisallowMmConfig" };
    /// <summary>
    /// Keys are indices, not pixel counts: 0 renders as "1024x768" and 1 as "800x600".
    /// </summary>
    private static readonly Dictionary<ulong, string> Resolution = new() { [0] = "1024x768", [1] = "800x600", [2] = "1024x600" };
    /// <summary>
    /// Each row is a boxed ValueTuple matched by its shape: two items give an element without value
    /// names, and three attach a value table. The int literals are cast to uint unchanged, since
    /// every listed id is below 0x80000000. A row of any other shape throws ArgumentException, and
    /// two rows with the same id make ToDictionary throw. Either happens during static
    /// initialization, so the first use of the class fails with a TypeInitializationException.
    /// </summary>
    private static Dictionary<uint, BcdElementInfo> Table(params object[] rows) =>
        rows.Select(r => r switch
        {
            (int t, string n) => new BcdElementInfo((uint)t, n),
            (int t, string n, Dictionary<ulong, string> v) => new BcdElementInfo((uint)t, n, v),
            _ => throw new ArgumentException(r.ToString())
        }).ToDictionary(i => i.Type);

    /// <summary>The meaning of an element id, or null if it isn't in the catalog.</summary>
    /// <remarks>
    /// Which table applies depends on the element's class: 1 and 3 are library
    /// and device elements for every object; 2 is application-class, and the
    /// object's type decides which application table.
    /// </remarks>
    public static BcdElementInfo? Find(uint objectType, uint elementType) => (elementType >> 28) switch
    {
        1 => Library.GetValueOrDefault(elementType),
        3 => Device.GetValueOrDefault(elementType),
        2 => (BcdTypes.ScopeOf(objectType) switch
        {
            BcdElementScope.BootManager => BootManager,
            BcdElementScope.OsLoader => OsLoader,
            BcdElementScope.Resume => Resume,
            BcdElementScope.MemDiag => MemDiag,
            _ => null
        })?.GetValueOrDefault(elementType),
        _ => null
    };

    /// <summary>The canonical element name, or a "custom:" name for anything undocumented.</summary>
    public static string Name(uint objectType, uint elementType) =>
        Find(objectType, elementType)?.Name ??
        $"custom:{elementType.ToString("x8", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Class 1 ids, consulted for every object. The second hex digit is the format that
    /// BcdElements.FormatOf reads, so 0x15000007 is an integer and 0x1600000F is a boolean.
    /// </summary>
    private static readonly Dictionary<uint, BcdElementInfo> Library = Table(
        (0x11000001, "device"), (0x12000002, "path"),
        (0x12000004, "description"), (0x12000005, "locale"),
        (0x14000006, "inherit"), (0x15000007, "truncatememory"),
        (0x14000008, "recoverysequence"), (0x16000009, "recoveryenabled"),
        (0x1700000A, "badmemorylist"), (0x1600000B, "badmemoryaccess"),
        (0x1500000C, "firstmegabytepolicy", FirstMegabyte), (0x1500000D, "relocatephysical"),
        (0x1500000E, "avoidlowmemory"),
        (0x1600000F, "traditionalkseg"), (0x16000010, "bootdebug"),
        (0x15000011, "debugtype", DebugType), (0x15000012, "debugaddress"),
        (0x15000013, "debugport"), (0x15000014, "baudrate"), (0x15000015, "channel"),
        (0x12000016, "targetname"), (0x16000017, "noumex"), (0x15000018, "debugstart"),
        (0x12000019, "busparams"), (0x1500001A, "hostip"), (0x1500001B, "port"),
        (0x1600001C, "dhcp"), (0x1200001D, "key"),
        (0x16000020, "bootems"), (0x15000022, "emsport"), (0x15000023, "emsbaudrate"),
        (0x12000030, "loadoptions"), (0x16000040, "advancedoptions"), (0x16000041, "optionsedit"),
        (0x15000042, "keyringaddress"),
        (0x11000043, "bootstatdevice"), (0x12000044, "bootstatfilepath"),
        (0x16000045, "preservebootstat"), (0x16000046, "graphicsmodedisabled"),
        (0x15000047, "configaccesspolicy", ConfigAccess),
        (0x16000048, "nointegritychecks"), (0x16000049, "testsigning"),
        (0x1200004A, "fontpath"), (0x1500004B, "integrityservices"), (0x1500004C, "volumebandid"),
        (0x16000050, "extendedinput"), (0x15000051, "initialconsoleinput"),
        (0x15000052, "graphicsresolution", Resolution),
        (0x16000053, "restartonfailure"), (0x16000054, "highestmode"),
        (0x16000060, "isolatedcontext"),
        (0x15000065, "displaymessage"), (0x15000066, "displaymessageoverride"),
        (0x16000068, "nobootuxtext"), (0x16000069, "nobootuxprogress"),
        (0x1600006A, "nobootuxfade"), (0x1600006C, "bootuxdisabled"), (0x16000071, "multibootsystem"),
        (0x16000072, "nokeyboard"), (0x15000073, "aliaswindowskey"),
        (0x16000074, "bootshutdowndisabled"), (0x17000077, "allowedinmemorysettings"));

    /// <summary>
    /// Chosen when ScopeOf returns BootManager, which it does for low type bits 1 or 2, so the
    /// firmware boot manager and the boot manager share this table. Its ids overlap the other
    /// application tables: 0x23000003 is "default" here but "resumeobject" in the OS loader table.
    /// </summary>
    private static readonly Dictionary<uint, BcdElementInfo> BootManager = Table(
        (0x24000001, "displayorder"), (0x24000002, "bootsequence"),
        (0x23000003, "default"), (0x25000004, "timeout"),
        (0x26000005, "resume"), (0x23000006, "resumeobject"),
        (0x24000007, "startupsequence"),
        (0x24000010, "toolsdisplayorder"), (0x26000020, "displaybootmenu"),
        (0x26000021, "noerrordisplay"),
        (0x21000022, "bcddevice"), (0x22000023, "bcdfilepath"),
        (0x26000024, "hormenabled"), (0x26000025, "hiberboot"),
        (0x26000028, "processcustomactionsfirst"), (0x27000030, "customactions"),
        (0x26000031, "persistbootsequence"), (0x26000032, "skipstartupsequence"));

    /// <summary>
    /// Chosen when ScopeOf returns OsLoader, for example for object type 0x10200003. In that case
    /// element 0x25000020 resolves to "nx", and its value 2 to "AlwaysOff".
    /// </summary>
    private static readonly Dictionary<uint, BcdElementInfo> OsLoader = Table(
        (0x21000001, "osdevice"), (0x22000002, "systemroot"),
        (0x23000003, "resumeobject"),
        (0x26000004, "stampdisks"),
        (0x26000010, "detecthal"), (0x22000011, "kernel"), (0x22000012, "hal"),
        (0x22000013, "dbgtransport"),
        (0x25000020, "nx", Nx), (0x25000021, "pae", Pae),
        (0x26000022, "winpe"), (0x26000024, "nocrashautoreboot"),
        (0x26000025, "lastknowngood"),
        (0x26000026, "oslnointegritychecks"), (0x26000027, "osltestsigning"),
        (0x26000030, "nolowmem"), (0x25000031, "removememory"),
        (0x25000032, "increaseuserva"), (0x25000033, "perfmem"),
        (0x26000040, "vga"), (0x26000041, "quietboot"),
        (0x26000042, "novesa"), (0x26000043, "novga"),
        (0x25000050, "clustermodeaddressing"), (0x26000051, "usephysicaldestination"),
        (0x25000052, "restrictapiccluster"), (0x26000054, "uselegacyapicmode"),
        (0x25000055, "x2apicpolicy", X2Apic),
        (0x26000060, "onecpu"), (0x25000061, "numproc"),
        (0x26000062, "maxproc"), (0x25000063, "configflags"),
        (0x26000064, "maxgroup"), (0x26000065, "groupaware"), (0x25000066, "groupsize"),
        (0x26000070, "usefirmwarepcisettings"), (0x25000071, "msi"), (0x25000072, "pciexpress"),
        (0x25000080, "safeboot", SafeBoot),
        (0x26000081, "safebootalternateshell"), (0x26000090, "bootlog"),
        (0x26000091, "sos"), (0x260000A0, "debug"),
        (0x260000A1, "halbreakpoint"), (0x260000A2, "useplatformclock"),
        (0x260000A3, "forcelegacyplatform"), (0x260000A4, "useplatformtick"),
        (0x260000A5, "disabledynamictick"),
        (0x250000A6, "tscsyncpolicy", TscSync), (0x260000B0, "ems"),
        (0x250000C1, "driverloadfailurepolicy", DriverFailure), (0x250000C2, "bootmenupolicy", MenuPolicy),
        (0x260000C3, "onetimeadvancedoptions"), (0x260000C4, "onetimeoptionsedit"),
        (0x250000E0, "bootstatuspolicy", StatusPolicy),
        (0x260000E1, "disableelamdrivers"),
        (0x250000F0, "hypervisorlaunchtype", LaunchType),
        (0x220000F1, "hypervisorpath"), (0x260000F2, "hypervisordebug"),
        (0x250000F3, "hypervisordebugtype", DebugType),
        (0x250000F4, "hypervisordebugport"), (0x250000F5, "hypervisorbaudrate"),
        (0x250000F6, "hypervisorchannel"), (0x260000F8, "hypervisordisableslat"),
        (0x220000F9, "hypervisorbusparams"),
        (0x250000FA, "hypervisornumproc"), (0x250000FB, "hypervisorrootprocpernode"),
        (0x260000FC, "hypervisoruselargevtlb"),
        (0x250000FD, "hypervisorhostip"), (0x250000FE, "hypervisorhostport"),
        (0x250000FF, "hypervisordebugpages"));

    /// <summary>
    /// Resume-scope names. Here 0x26000004 is a boolean "pae", which is unrelated to the integer
    /// pae at 0x25000021 in the OS loader table.
    /// </summary>
    private static readonly Dictionary<uint, BcdElementInfo> Resume = Table(
        (0x21000001, "filedevice"), (0x22000002, "filepath"),
        (0x26000003, "customsettings"),
        (0x26000004, "pae"), (0x21000005, "associatedosdevice"),
        (0x26000006, "debugoptionenabled"), (0x25000007, "bootux"),
        (0x25000008, "bootmenupolicy", MenuPolicy),
        (0x26000024, "hormenabled"));

    /// <summary>
    /// Holds only two ids, so any other class 2 element under a memory diagnostics object falls
    /// back to a custom name.
    /// </summary>
    private static readonly Dictionary<uint, BcdElementInfo> MemDiag = Table(
        (0x25000001, "passcount"), (0x25000002, "testmix"));

    /// <summary>
    /// Class 3 ids, consulted for every object regardless of its type, because Find does not call
    /// ScopeOf for them.
    /// </summary>
    private static readonly Dictionary<uint, BcdElementInfo> Device = Table(
        (0x35000001, "ramdiskimageoffset"),
        (0x35000002, "ramdisktftpclientport"),
        (0x31000003, "ramdisksdidevice"), (0x32000004, "ramdisksdipath"),
        (0x35000005, "ramdiskimagelength"), (0x36000006, "exportascd"),
        (0x35000007, "ramdisktftpblocksize"), (0x35000008, "ramdisktftpwindowsize"),
        (0x36000009, "ramdiskmcenabled"), (0x3600000A, "ramdiskmctftpfallback"),
        (0x3600000B, "ramdisktftpvarwindow"));

}
