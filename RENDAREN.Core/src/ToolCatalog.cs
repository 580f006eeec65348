/*
 * Builds a fixed, localized list of launchable administration tools and supplies the rules for
 * grouping, labeling, searching and trimming it for display. Every entry passes through Tool,
 * which looks up its name and description in the string resources for the current UI culture, so a
 * missing key throws InvalidOperationException while the class is first initialized. All holds the
 * base entries first, after DescribeBaseTool assigns their groups, and then the admin entries.
 * PurposeOf, DisplayName and PurposeLabel derive labels that Matches adds to the search text.
 * IsSimple, SimpleOnly, InView and WithoutNativeDuplicates share the SimpleTools, Replaces and
 * HideEverywhere sets to decide which entries a view shows and under which text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RENDAREN.Core;

/// <summary>Complete administration catalog: native apps, administrative snap-ins and hardware settings.</summary>
public static class ToolCatalog
{
    /// <summary>
    /// As an expression-bodied property this is rebuilt on every read; here only the All
    /// initializer reads it, so each entry is created and its resources resolved once. The factory
    /// used sets kind and glyph, and the rd-licensing row passes ToolKind.Executable through Mmc's
    /// optional kind so it keeps the ⚙ glyph while targeting licmgr.exe. Some keyword strings mix
    /// English and German terms, so words in either language match in Matches.
    /// </summary>
    private static IEnumerable<ToolEntry> AdminTools =>
    [
        Mmc("shares", "network", "fsmgmt.msc", "network-sharing", "SMB CIFS fileserver shares"),
        Mmc("local-policy", "administration", "gpedit.msc", "policies-security", "GPO policies", Strings.Prerequisite_ProEnterpriseServer),
        Mmc("security-policy", "security", "secpol.msc", "policies-security", "audit password rights", Strings.Prerequisite_ProEnterpriseServer),
        Mmc("policy-result", "administration", "rsop.msc", "policies-security", "GPO RSOP resultant policy"),
        Mmc("machine-certificates", "security", "certlm.msc", "certificates-identity", "TLS SSL PKI root machine"),
        Mmc("tpm", "security", "tpm.msc", "policies-security", "TPM trusted platform chip"),
        Mmc("performance", "system", "perfmon.msc", "diagnostics", "performance counters CPU RAM"),
        Mmc("wmi", "administration", "WmiMgmt.msc", "diagnostics", "WMI CIM instrumentation"),
        Mmc("component-services", "administration", "comexp.msc", "windows-maintenance", "DCOM COM+ component services"),
        Mmc("print-management", "devices", "printmanagement.msc", "hardware-printing", "printer spooler printserver", Strings.Prerequisite_PrintManagement),
        Mmc("ad-domains", "administration", "domain.msc", "active-directory", "AD trust forest UPN", Strings.Prerequisite_RsatAdDs),
        Mmc("ad-sites", "administration", "dssite.msc", "active-directory", "AD sites replication subnets", Strings.Prerequisite_RsatAdDs),
        Mmc("adsi", "administration", "adsiedit.msc", "active-directory", "AD LDAP schema attributes", Strings.Prerequisite_RsatAdDs),
        Mmc("group-policy", "administration", "gpmc.msc", "active-directory", "GPO GPMC policies domain", Strings.Prerequisite_RsatGroupPolicy),
        Mmc("dns", "network", "dnsmgmt.msc", "active-directory", "DNS zones records resolver", Strings.Prerequisite_RsatDns),
        Mmc("dhcp", "network", "dhcpmgmt.msc", "active-directory", "DHCP scope lease reservation", Strings.Prerequisite_RsatDhcp),
        Mmc("dfs", "network", "dfsmgmt.msc", "active-directory", "DFS DFSR replication fileserver", Strings.Prerequisite_RsatDfs),
        Mmc("file-server", "system", "fsrm.msc", "active-directory", "FSRM quotas file screening", Strings.Prerequisite_RsatFsrm),
        Mmc("certificate-authority", "security", "certsrv.msc", "certificates-identity", "CA ADCS PKI CRL", Strings.Prerequisite_RsatAdcs),
        Mmc("certificate-templates", "security", "certtmpl.msc", "certificates-identity", "PKI ADCS enrollment template", Strings.Prerequisite_RsatAdcs),
        Mmc("hyper-v", "administration", "virtmgmt.msc", "virtualization", "VM hypervisor virtual machine", Strings.Prerequisite_HyperV),
        Mmc("failover-cluster", "administration", "CluAdmin.msc", "virtualization", "cluster failover HA CSV", Strings.Prerequisite_RsatCluster),
        Mmc("network-policy", "network", "nps.msc", "virtualization", "NPS RADIUS 802.1x", Strings.Prerequisite_Nps),
        Mmc("routing", "network", "rrasmgmt.msc", "virtualization", "RRAS VPN routing NAT", Strings.Prerequisite_RsatRemoteAccess),
        Mmc("server-backup", "system", "wbadmin.msc", "storage-backup", "backup restore server", Strings.Prerequisite_ServerBackup),
        Mmc("deployment", "administration", "WdsMgmt.msc", "virtualization", "WDS PXE deployment images", Strings.Prerequisite_Wds),
        Mmc("rd-licensing", "administration", "licmgr.exe", "virtualization", "RDS CAL terminal server", Strings.Prerequisite_RdLicensing, ToolKind.Executable),
        Page("bitlocker", "security", "D9EF8727-CAC2-4E60-809E-86F80A666C91", "policies-security", "encryption recovery key TPM"),
        Page("credentials", "users", "1206F5F1-0569-412C-8FEC-3204630DFB70", "accounts-access", "credential vault password"),
        Page("user-accounts", "users", "60632754-C523-4B62-B45C-4172DA012619", "accounts-access", "account login"),
        Page("network-sharing", "network", "8E908FC9-BECC-40F6-915B-F4CA0E70D03D", "network-sharing", "sharing network profile"),
        Page("storage-spaces", "system", "F942C606-0914-47AB-BE56-1321B8035096", "storage-backup", "storage spaces pool RAID"),
        Page("backup", "system", "B98A2BEA-7D42-4558-8BD1-832F41BAC6FD", "storage-backup", "backup restore image"),
        Page("file-history", "system", "F6B6E965-E9B2-444B-9286-10C9152EDBC5", "storage-backup", "file history backup"),
        Page("recovery", "system", "9FE63AFD-59CF-4419-9775-ABCC3849F861", "storage-backup", "restore recovery"),
        Page("indexing", "system", "87D66A43-7B11-4A28-9811-C86EE395ACF7", "windows-maintenance", "search index"),
        Page("maintenance", "security", "BB64F8A7-BEE7-4E1A-AB8D-7D8273F7FDB6", "windows-maintenance", "maintenance action center"),
        Page("remote-apps", "users", "241D7C96-F8BF-4F85-B01F-E2B043341A4B", "accounts-access", "RDS RDP remoteapp feed"),
        Page("sync", "network", "9C73F5E5-7AE7-4E32-A8E8-8D23B85255BF", "network-sharing", "offline files sync CSC"),
        Page("work-folders", "network", "ECDB0924-4208-451E-8EE0-373C0956DE16", "network-sharing", "work folders enterprise sync"),
        Page("windows-tools", "administration", "D20EA4E1-3957-11D2-A40B-0C5020524153", "windows-maintenance", "administrative tools"),
        Cpl("system-properties", "system", "sysdm.cpl", "windows-maintenance", "domain join environment variables"),
        Cpl("date-time", "system", "timedate.cpl", "windows-maintenance", "NTP timezone time"),
        Cpl("region", "system", "intl.cpl", "windows-maintenance", "locale language region"),
        Cpl("sound", "devices", "mmsys.cpl", "hardware-printing", "audio microphone playback"),
        Cpl("mouse", "devices", "main.cpl", "hardware-printing", "mouse pointer"),
        Cpl("telephony", "devices", "telephon.cpl", "hardware-printing", "TAPI modem"),
        Settings("bluetooth", "devices", "ms-settings:bluetooth", "hardware-printing", "Bluetooth koppeln Kopplung pairing Headset Kopfhörer Maus Tastatur"),
        Settings("printers-settings", "devices", "ms-settings:printers", "hardware-printing", "Drucker Standarddrucker Scanner printer default"),
        Page("devices-printers", "devices", "A8A91A66-3A7D-4424-8D24-04E180695C7A", "hardware-printing", "devices printers Geräte Drucker"),
        Settings("installed-apps", "apps", "ms-settings:appsfeatures", "apps-programs", "Apps Programme deinstallieren entfernen Software"),
        Settings("default-apps", "apps", "ms-settings:defaultapps", "apps-programs", "Standardprogramm Browser Dateityp öffnen mit"),
        Settings("startup-apps", "apps", "ms-settings:startupapps", "apps-programs", "Autostart Start Anmeldung"),
        Settings("network-status", "network", "ms-settings:network-status", "network-sharing", "WLAN WiFi Internet Verbindung Flugmodus Ethernet VPN"),
        Exe("task-manager", "system", "Taskmgr.exe", "diagnostics", "process startup CPU memory"),
        Exe("resource-monitor", "system", "resmon.exe", "diagnostics", "resource handles CPU RAM IO"),
        Exe("reliability", "system", "perfmon.exe", "diagnostics", "reliability crash WER", "/rel"),
        Exe("system-config", "administration", "msconfig.exe", "windows-maintenance", "boot startup configuration"),
        Exe("registry", "administration", "%SystemRoot%\\regedit.exe", "windows-maintenance", "registry HKLM HKCU"),
        Exe("features", "apps", "OptionalFeatures.exe", "apps-programs", "roles features Hyper-V IIS"),
        Exe("cleanup", "system", "cleanmgr.exe", "storage-backup", "cleanup disk temporary"),
        Exe("optimize", "system", "dfrgui.exe", "storage-backup", "TRIM SSD defrag optimize"),
        Exe("iscsi", "network", "iscsicpl.exe", "storage-backup", "SAN iSCSI storage"),
        Exe("odbc64", "administration", "odbcad32.exe", "databases-applications", "ODBC DSN SQL database"),
        Exe("odbc32", "administration", "%SystemRoot%\\SysWOW64\\odbcad32.exe", "databases-applications", "ODBC DSN SQL x86 database"),
        Tool("iis", "administration", "◎", ToolKind.ManagedApplication, "inetsrv\\InetMgr.exe", "databases-applications", "IIS HTTP HTTPS webserver apppool", Strings.Prerequisite_Iis),
        Tool("ad-center", "users", "⚙", ToolKind.ManagedApplication, "dsac.exe", "active-directory", "AD ADAC domain recycle bin", Strings.Prerequisite_RsatAdDs),
        Tool("server-manager", "administration", "▥", ToolKind.ManagedApplication, "ServerManager.exe", "active-directory", "server roles features", Strings.Prerequisite_ServerManager),
        Exe("rdp", "network", "mstsc.exe", "accounts-access", "RDP remote desktop terminal"),
        Exe("uac", "security", "UserAccountControlSettings.exe", "policies-security", "UAC elevation"),
        Exe("advanced-system", "system", "SystemPropertiesAdvanced.exe", "windows-maintenance", "PATH environment profiles dump"),
        Exe("remote-system", "system", "SystemPropertiesRemote.exe", "accounts-access", "RDP remote assistance"),
        Exe("system-protection", "system", "SystemPropertiesProtection.exe", "storage-backup", "restore point protection"),
        Exe("performance-options", "system", "SystemPropertiesPerformance.exe", "diagnostics", "pagefile virtual memory DEP"),
    ];

    /// <summary>
    /// Built once during static initialization with the CurrentUICulture in effect at that moment,
    /// so names and descriptions stay in that language even if the culture changes later. The base
    /// array is mapped through DescribeBaseTool before being spread, which supplies groups for the
    /// entries created here without one. Any missing Tool_ resource makes this initializer throw,
    /// which surfaces as a TypeInitializationException on first use of ToolCatalog.
    /// </summary>
    public static IReadOnlyList<ToolEntry> All { get; } =
    [
        .. new[]
        {
            Tool("display", "devices", "▣", ToolKind.Module, "display", "hardware-printing", "Anzeige Bildschirm Monitor Auflösung Anordnung Bildfrequenz Hz DPI Skalierung Textgröße Farbtiefe Display resolution monitor alignment refresh rate scaling color depth ClearType themes Bildschirmschoner screensaver"),
            Tool("crash", "system", "ⓘ", ToolKind.Crash, "", "troubleshooting", "Bluescreen BSOD dump dmp mdmp crash stack Treiber driver"),
            Tool("windows-update", "system", "⟳", ToolKind.WindowsUpdate, "", "", "Updates KB Patch Sicherheitsupdate security update Treiber driver optional Neustart restart WSUS Updateverlauf history"),
            Tool("winget", "apps", "⬇", ToolKind.WinGet, "", "", "WinGet winget Paket package Software Programme installieren install deinstallieren uninstall entfernen aktualisieren upgrade Store"),
            Tool("services", "administration", "⚙", ToolKind.Mmc, "services.msc"),
            Tool("computer", "administration", "▣", ToolKind.Mmc, "compmgmt.msc"),
            Tool("network", "network", "◎", ToolKind.Shell, "::{7007ACC7-3202-11D1-AAD2-00805FC1270E}"),
            Tool("firewall", "security", "▦", ToolKind.Mmc, "wf.msc"),
            Tool("events", "administration", "▤", ToolKind.Mmc, "eventvwr.msc"),
            Tool("power", "system", "ϟ", ToolKind.Shell, "::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0\\::{025A5937-A6BE-4686-A844-36FE4BEC8B6D}"),
            Tool("devices", "devices", "▣", ToolKind.Mmc, "devmgmt.msc"),
            Tool("users", "users", "♙", ToolKind.Mmc, "lusrmgr.msc"),
            Tool("certificates", "security", "◇", ToolKind.Mmc, "certmgr.msc"),
            Tool("tasks", "administration", "◷", ToolKind.Mmc, "taskschd.msc"),
            Tool("disk", "system", "▤", ToolKind.Mmc, "diskmgmt.msc"),
            Tool("ad", "administration", "▥", ToolKind.Mmc, "dsa.msc"),
            Tool("control", "system", "▦", ToolKind.Shell, "::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0"),
            Tool("programs", "apps", "▣", ToolKind.Shell, "::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0\\::{7B81BE6A-CE2B-4676-A29E-EB907A5126C5}"),
            Tool("internet", "network", "◎", ToolKind.Applet, "inetcpl.cpl"),
            Tool("diagnostics", "network", "◎", ToolKind.Network, "", "", "ping tracert traceroute pathping mtr nslookup dig netstat tcpview portscan wol wake-on-lan subnet cidr"),
            Tool("info", "system", "ⓘ", ToolKind.SystemInformation, ""),
            Tool("system-history", "system", "◷", ToolKind.SystemInformation, "history", "diagnostics", "system history snapshots changes devices software BIOS drivers timeline Historie Verlauf Änderungen"),
            Tool("health", "system", "ⓘ", ToolKind.Admin, "health", "troubleshooting", "troubleshooting health errors diagnose Probleme PowerShell"),
            Tool("check-events", "administration", "ⓘ", ToolKind.Admin, "events", "troubleshooting", "crash Fehler event log PowerShell"),
            Tool("check-services", "administration", "ⓘ", ToolKind.Admin, "services", "troubleshooting", "service startup stopped PowerShell"),
            Tool("check-storage", "system", "ⓘ", ToolKind.Admin, "storage", "troubleshooting", "disk volume health space PowerShell"),
            Tool("check-network", "network", "ⓘ", ToolKind.Admin, "network", "troubleshooting", "IP DNS gateway route PowerShell"),
            Tool("check-security", "security", "ⓘ", ToolKind.Admin, "security", "troubleshooting", "firewall antivirus Defender PowerShell"),
            Tool("check-startup", "administration", "ⓘ", ToolKind.Admin, "startup", "troubleshooting", "autostart scheduled tasks PowerShell"),
            Tool("check-domain", "users", "ⓘ", ToolKind.Admin, "domain", "troubleshooting", "AD trust secure channel PowerShell"),
        }.Select(DescribeBaseTool),
        .. AdminTools,
    ];

    /// <summary>
    /// Defaults the kind to ToolKind.Mmc but lets a caller override it while keeping the ⚙ glyph;
    /// prerequisite defaults to empty.
    /// </summary>
    private static ToolEntry Mmc(string id, string category, string file, string group, string keywords, string prerequisite = "", ToolKind kind = ToolKind.Mmc)
        => Tool(id, category, "⚙", kind, file, group, keywords, prerequisite);

    /// <summary>
    /// In the verbatim interpolated string doubled braces are literal, so {{{clsid}}} yields a
    /// brace, the CLSID and a closing brace. For example clsid B98A2BEA-7D42-4558-8BD1-832F41BAC6FD
    /// gives ::{26EE0668-A00A-44D7-9371-BEB064C98683}\0\::{B98A2BEA-7D42-4558-8BD1-832F41BAC6FD},
    /// the same shape as the hand-written power and programs targets. Callers pass the CLSID
    /// without braces.
    /// </summary>
    private static ToolEntry Page(string id, string category, string clsid, string group, string keywords)
        => Tool(id, category, "▦", ToolKind.Shell, $@"::{{26EE0668-A00A-44D7-9371-BEB064C98683}}\0\::{{{clsid}}}", group, keywords);

    private static ToolEntry Cpl(string id, string category, string file, string group, string keywords)
        => Tool(id, category, "▦", ToolKind.Applet, file, group, keywords);

    private static ToolEntry Settings(string id, string category, string uri, string group, string keywords)
        => Tool(id, category, "⚙", ToolKind.Settings, uri, group, keywords);

    /// <summary>
    /// Takes arguments before prerequisite, the reverse of Tool's parameter order, and puts them
    /// back in Tool's order when forwarding; the reliability row relies on this to pass /rel as
    /// arguments. Targets containing %SystemRoot% are stored unexpanded.
    /// </summary>
    private static ToolEntry Exe(string id, string category, string file, string group, string keywords, string arguments = "", string prerequisite = "")
        => Tool(id, category, "⚙", ToolKind.Executable, file, group, keywords, prerequisite, arguments);

    private static ToolEntry DescribeBaseTool(ToolEntry tool)
    {
        // Crash and WindowsUpdate entries keep what they were created with, so crash stays in
        // troubleshooting and windows-update keeps an empty group.
        if (tool.Kind is ToolKind.Crash or ToolKind.WindowsUpdate)
        {
            return tool;
        }

        // The with expression yields a modified copy. Listed ids get a fixed group whatever was
        // passed; for example services, created without one, becomes diagnostics. Other ids keep a
        // non-empty group, such as troubleshooting for health, and fall back to
        // windows-maintenance when empty, as for tasks and computer. Only ad and network get
        // replacement keywords, and only ad gains a prerequisite.
        var updated = tool with
        {
            Group = tool.Id switch
            {
                "services" or "events" or "info" or "diagnostics" => "diagnostics",
                "internet" or "network" => "network-sharing",
                "firewall" => "policies-security",
                "certificates" => "certificates-identity",
                "ad" => "active-directory",
                "disk" => "storage-backup",
                "users" => "accounts-access",
                "devices" => "hardware-printing",
                "programs" or "winget" => "apps-programs",
                _ => string.IsNullOrEmpty(tool.Group) ? "windows-maintenance" : tool.Group,
            },
            Keywords = tool.Id == "ad" ? "AD LDAP domain users computers" :
                tool.Id == "network" ? "adapter NIC IP" : tool.Keywords,
            Prerequisite = tool.Id == "ad" ? Strings.Prerequisite_RsatAdDs : tool.Prerequisite,
        };

        return updated;
    }

    /// <summary>
    /// Name and Description are resolved from resources by id rather than passed in, so adding an
    /// entry needs Tool_&lt;id&gt;_Name and Tool_&lt;id&gt;_Description keys, with any hyphen in
    /// the id written as an underscore.
    /// </summary>
    private static ToolEntry Tool(string id, string category, string glyph, ToolKind kind, string target,
        string group = "", string keywords = "", string prerequisite = "", string arguments = "")
        => new(id, ToolText(id, "Name"), category, ToolText(id, "Description"), glyph, kind, target, group, keywords, prerequisite, arguments);

    /// <summary>
    /// For example id check-events with part Name yields the key Tool_check_events_Name.
    /// </summary>
    private static string ToolText(string id, string part) => Text($"Tool_{id.Replace('-', '_')}_{part}");

    /// <summary>
    /// A null lookup becomes an InvalidOperationException naming the key, so no entry is built with
    /// a null name or description.
    /// </summary>
    private static string Text(string key)
        => Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture) ??
           throw new InvalidOperationException($"Missing resource {key}.");

    /// <summary>
    /// Built-in categories use Category_ resources through Text and therefore throw when one is
    /// missing. Any other key is treated as a group, looked up as Group_ with hyphens turned into
    /// underscores, and falls back to the key itself when no resource exists, so an unknown group
    /// shows its raw key.
    /// </summary>
    public static string DisplayName(string key) => ToolCategories.IsBuiltIn(key)
        ? Text($"Category_{ToolCategories.Key(key)}")
        : Strings.ResourceManager.GetString($"Group_{ToolGroups.Key(key).Replace('-', '_')}", CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// Id rules are checked before kind rules and override them: events is an Mmc entry, which the
    /// kind rules would make Manage, but it is classed as Check; display, a Module, is classed as
    /// Settings. Unlisted ids fall through to their kind, and Shell, Applet and Settings entries
    /// such as power, internet or bluetooth reach Settings through the last default.
    /// </summary>
    public static ToolPurpose PurposeOf(ToolEntry tool) => tool.Id switch
    {
        "display" => ToolPurpose.Settings,
        "events" or "performance" or "reliability" or "resource-monitor" or "policy-result" => ToolPurpose.Check,
        "ble-monitor" or "info" or "usb" or "inspector" or "firmware-setup" => ToolPurpose.Information,
        "cleanup" or "odbc64" or "odbc32" or "system-config" or "rdp" or "iis" or "ad-center" or "server-manager" or "task-manager" or "registry" or "features" or "optimize" or "iscsi" => ToolPurpose.Manage,
        _ => tool.Kind switch
        {
            ToolKind.Network or ToolKind.Admin or ToolKind.Crash => ToolPurpose.Check,
            ToolKind.SystemInformation => ToolPurpose.Information,
            ToolKind.Mmc or ToolKind.Executable or ToolKind.WindowsUpdate or ToolKind.WinGet or ToolKind.Module => ToolPurpose.Manage,
            _ => ToolPurpose.Settings,
        },
    };

    /// <summary>
    /// Information and any value not named above share the last branch, so an unexpected purpose is
    /// labeled as Information.
    /// </summary>
    public static string PurposeLabel(ToolPurpose purpose) => purpose switch
    {
        ToolPurpose.Settings => Strings.Purpose_Settings,
        ToolPurpose.Manage => Strings.Purpose_Manage,
        ToolPurpose.Check => Strings.Purpose_Check,
        _ => Strings.Purpose_Information,
    };

    /// <summary>
    /// Every word must occur, case-insensitively under the current culture, somewhere in one string
    /// joining name, description, category and group display names, keywords, target, prerequisite
    /// and purpose label. Words may match different fields: "dns zone" finds the dns entry through
    /// DNS and zones in its keywords. An empty or all-space query has no words, so All returns true
    /// for every tool. Trim removes other whitespace, such as tabs, at a word's ends; a word that
    /// trims to empty matches anything.
    /// </summary>
    public static bool Matches(ToolEntry tool, string search) => search
        .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => word.Trim())
        .All(word => $"{tool.Name} {tool.Description} {DisplayName(tool.Category)} {DisplayName(tool.Group)} {tool.Keywords} {tool.Target} {tool.Prerequisite} {PurposeLabel(PurposeOf(tool))}"
            .Contains(word, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Membership is exact and case-sensitive, since SimpleTools uses the default string comparer.
    /// </summary>
    public static bool IsSimple(ToolEntry tool) => SimpleTools.Contains(tool.Id);

    // Primary, self-explanatory tools for non-technical users. All other tools remain in the full view.
    private static readonly HashSet<string> SimpleTools =
    [
        "windows-update", "health", "info", "power", "date-time", "region", "cleanup", "task-manager",
        "reliability", "recovery", "file-history", "control", "display", "bluetooth-devices", "bluetooth",
        "printers-settings", "devices-printers", "sound", "mouse", "usb", "storage", "devices", "installed-apps",
        "winget", "default-apps", "startup-manager", "startup-apps", "network-status", "network-sharing", "internet",
        "rdp", "check-network", "user-accounts", "credentials", "maintenance", "bitlocker"
    ];

    /// <summary>
    /// Maps a replacing id to the id it supersedes: when the key's tool is present, SimpleOnly
    /// drops the value's tool, and for keys also in HideEverywhere so does WithoutNativeDuplicates.
    /// </summary>
    private static readonly Dictionary<string, string> Replaces = new()
    {
        ["bluetooth-devices"] = "bluetooth",
        ["startup-manager"] = "startup-apps",
    };

    /// <summary>
    /// Replacements that apply in the full view as well as the simple view; ids are matched
    /// ignoring case.
    /// </summary>
    private static readonly HashSet<string> HideEverywhere = new(StringComparer.OrdinalIgnoreCase)
    {
        "bluetooth-devices",
    };

    public static IEnumerable<ToolEntry> WithoutNativeDuplicates(IEnumerable<ToolEntry> tools)
    {
        // Materialized so the input is enumerated once and the module scan and the final filter
        // see the same entries.
        var all = tools.ToList();
        // Only Module-kind entries count as loaded; a tool whose id is a replacing key but has
        // another kind triggers nothing here.
        var loadedModules = all.Where(tool => tool.Kind == ToolKind.Module).Select(tool => tool.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A replacement applies only when its key is both in HideEverywhere and loaded: a
        // bluetooth-devices module hides bluetooth, while a startup-manager module leaves
        // startup-apps visible because startup-manager is not in HideEverywhere.
        var hiddenNativeTools = Replaces
            .Where(replacement => HideEverywhere.Contains(replacement.Key) && loadedModules.Contains(replacement.Key))
            .Select(replacement => replacement.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Returns a lazy filter over the materialized list that keeps input order and compares ids
        // ignoring case.
        return all.Where(tool => !hiddenNativeTools.Contains(tool.Id));
    }

    public static IEnumerable<ToolEntry> SimpleOnly(IEnumerable<ToolEntry> tools)
    {
        // Materialized so the replacement check and the filter work on the same entries.
        var list = tools.Where(IsSimple).ToList();
        // Unlike WithoutNativeDuplicates, any present key counts regardless of kind or
        // HideEverywhere, compared with exact case: with both startup-manager and startup-apps
        // present, startup-apps is dropped; with only startup-apps, it stays.
        var replaced = Replaces.Where(r => list.Any(t => t.Id == r.Key)).Select(r => r.Value).ToHashSet();
        return list.Where(t => !replaced.Contains(t.Id));
    }

    /// <summary>
    /// Returns the entry unchanged outside the simple view or for tools not in SimpleTools.
    /// Otherwise the copy takes Simple_ name and description texts, which throw through Text if
    /// missing, and appends the full-view name to the keywords so Matches still finds the tool by
    /// it. For date-time the keys are Simple_date_time_Name and Simple_date_time_Description.
    /// </summary>
    public static ToolEntry InView(ToolEntry tool, bool simple) =>
        !simple || !IsSimple(tool) ? tool : tool with
        {
            Name = SimpleText(tool.Id, "Name"),
            Description = SimpleText(tool.Id, "Description"),
            Keywords = tool.Keywords + " " + tool.Name,
        };

    /// <summary>
    /// Same key scheme as ToolText with a Simple_ prefix instead of Tool_.
    /// </summary>
    private static string SimpleText(string id, string part) => Text($"Simple_{id.Replace('-', '_')}_{part}");
}
