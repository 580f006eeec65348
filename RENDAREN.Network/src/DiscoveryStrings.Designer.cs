using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace RENDAREN.Network;

[GeneratedCode("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[DebuggerNonUserCode]
internal class DiscoveryStrings
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal DiscoveryStrings()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
        => resourceMan ??= new ResourceManager("RENDAREN.Network.DiscoveryStrings", typeof(DiscoveryStrings).Assembly);

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    private static string Get(string key) => ResourceManager.GetString(key, resourceCulture);

    internal static string Access_Address => Get(nameof(Access_Address));
    internal static string Access_ApiKey => Get(nameof(Access_ApiKey));
    internal static string Access_ApiSecret => Get(nameof(Access_ApiSecret));
    internal static string Access_ApiToken => Get(nameof(Access_ApiToken));
    internal static string Access_CertificateChanged => Get(nameof(Access_CertificateChanged));
    internal static string Access_ClientId => Get(nameof(Access_ClientId));
    internal static string Access_ClientSecret => Get(nameof(Access_ClientSecret));
    internal static string Access_Denied => Get(nameof(Access_Denied));
    internal static string Access_Empty => Get(nameof(Access_Empty));
    internal static string Access_HintFortiGate => Get(nameof(Access_HintFortiGate));
    internal static string Access_HintFritz => Get(nameof(Access_HintFritz));
    internal static string Access_HintMikroTik => Get(nameof(Access_HintMikroTik));
    internal static string Access_HintOmada => Get(nameof(Access_HintOmada));
    internal static string Access_HintOpnSense => Get(nameof(Access_HintOpnSense));
    internal static string Access_HintSnmp => Get(nameof(Access_HintSnmp));
    internal static string Access_HintSnmpV3 => Get(nameof(Access_HintSnmpV3));
    internal static string Access_HintUniFi => Get(nameof(Access_HintUniFi));
    internal static string Access_MethodAccount => Get(nameof(Access_MethodAccount));
    internal static string Access_MethodApi => Get(nameof(Access_MethodApi));
    internal static string Access_MethodKey => Get(nameof(Access_MethodKey));
    internal static string Access_MethodOpenApi => Get(nameof(Access_MethodOpenApi));
    internal static string Access_MethodRest => Get(nameof(Access_MethodRest));
    internal static string Access_NoAddress => Get(nameof(Access_NoAddress));
    internal static string Access_NoRight => Get(nameof(Access_NoRight));
    internal static string Access_NoSite => Get(nameof(Access_NoSite));
    internal static string Access_NotFound => Get(nameof(Access_NotFound));
    internal static string Access_NotLocal => Get(nameof(Access_NotLocal));
    internal static string Access_Password => Get(nameof(Access_Password));
    internal static string Access_Site => Get(nameof(Access_Site));
    internal static string Access_Status => Get(nameof(Access_Status));
    internal static string Access_Timeout => Get(nameof(Access_Timeout));
    internal static string Access_Tls => Get(nameof(Access_Tls));
    internal static string Access_Unexpected => Get(nameof(Access_Unexpected));
    internal static string Access_Unreachable => Get(nameof(Access_Unreachable));
    internal static string Access_User => Get(nameof(Access_User));
    internal static string Access_UserOptional => Get(nameof(Access_UserOptional));
    internal static string Access_Vendor => Get(nameof(Access_Vendor));

    internal static string Fact_Adapter => Get(nameof(Fact_Adapter));
    internal static string Fact_Address => Get(nameof(Fact_Address));
    internal static string Fact_Autoneg => Get(nameof(Fact_Autoneg));
    internal static string Fact_Band => Get(nameof(Fact_Band));
    internal static string Fact_Bssid => Get(nameof(Fact_Bssid));
    internal static string Fact_Capabilities => Get(nameof(Fact_Capabilities));
    internal static string Fact_ChannelShort => Get(nameof(Fact_ChannelShort));
    internal static string Fact_Chassis => Get(nameof(Fact_Chassis));
    internal static string Fact_CoChannel => Get(nameof(Fact_CoChannel));
    internal static string Fact_Description => Get(nameof(Fact_Description));
    internal static string Fact_Dhcp => Get(nameof(Fact_Dhcp));
    internal static string Fact_Dns => Get(nameof(Fact_Dns));
    internal static string Fact_Duplex => Get(nameof(Fact_Duplex));
    internal static string Fact_Firmware => Get(nameof(Fact_Firmware));
    internal static string Fact_Gateway => Get(nameof(Fact_Gateway));
    internal static string Fact_Guest => Get(nameof(Fact_Guest));
    internal static string Fact_Mac => Get(nameof(Fact_Mac));
    internal static string Fact_Management => Get(nameof(Fact_Management));
    internal static string Fact_Manufacturer => Get(nameof(Fact_Manufacturer));
    internal static string Fact_ManufacturerLocal => Get(nameof(Fact_ManufacturerLocal));
    internal static string Fact_MaxFrame => Get(nameof(Fact_MaxFrame));
    internal static string Fact_Metric => Get(nameof(Fact_Metric));
    internal static string Fact_Model => Get(nameof(Fact_Model));
    internal static string Fact_Mtu => Get(nameof(Fact_Mtu));
    internal static string Fact_Name => Get(nameof(Fact_Name));
    internal static string Fact_Phy => Get(nameof(Fact_Phy));
    internal static string Fact_Port => Get(nameof(Fact_Port));
    internal static string Fact_Ports => Get(nameof(Fact_Ports));
    internal static string Fact_PortSpeed => Get(nameof(Fact_PortSpeed));
    internal static string Fact_Power => Get(nameof(Fact_Power));
    internal static string Fact_PowerClass => Get(nameof(Fact_PowerClass));
    internal static string Fact_Rate => Get(nameof(Fact_Rate));
    internal static string Fact_Route => Get(nameof(Fact_Route));
    internal static string Fact_Security => Get(nameof(Fact_Security));
    internal static string Fact_Seen => Get(nameof(Fact_Seen));
    internal static string Fact_Serial => Get(nameof(Fact_Serial));
    internal static string Fact_Signal => Get(nameof(Fact_Signal));
    internal static string Fact_Source => Get(nameof(Fact_Source));
    internal static string Fact_Speed => Get(nameof(Fact_Speed));
    internal static string Fact_Ssid => Get(nameof(Fact_Ssid));
    internal static string Fact_State => Get(nameof(Fact_State));
    internal static string Fact_System => Get(nameof(Fact_System));
    internal static string Fact_Uptime => Get(nameof(Fact_Uptime));
    internal static string Fact_Visible => Get(nameof(Fact_Visible));
    internal static string Fact_Vlan => Get(nameof(Fact_Vlan));
    internal static string Fact_Vlans => Get(nameof(Fact_Vlans));
    internal static string Fact_VoiceVlan => Get(nameof(Fact_VoiceVlan));

    internal static string Found_Clients => Get(nameof(Found_Clients));
    internal static string Found_Count => Get(nameof(Found_Count));
    internal static string Found_Interface => Get(nameof(Found_Interface));
    internal static string Found_Neighbor => Get(nameof(Found_Neighbor));
    internal static string Found_Network => Get(nameof(Found_Network));
    internal static string Found_ReportedBy => Get(nameof(Found_ReportedBy));
    internal static string Found_Segment => Get(nameof(Found_Segment));
    internal static string Found_System => Get(nameof(Found_System));

    internal static string Fritz_Band => Get(nameof(Fritz_Band));

    internal static string Html_Confirmed => Get(nameof(Html_Confirmed));
    internal static string Html_Details => Get(nameof(Html_Details));
    internal static string Html_Empty => Get(nameof(Html_Empty));
    internal static string Html_Fit => Get(nameof(Html_Fit));
    internal static string Html_Help => Get(nameof(Html_Help));
    internal static string Html_Inferred => Get(nameof(Html_Inferred));
    internal static string Html_Next => Get(nameof(Html_Next));
    internal static string Html_Offline => Get(nameof(Html_Offline));
    internal static string Html_Parent => Get(nameof(Html_Parent));
    internal static string Html_Previous => Get(nameof(Html_Previous));
    internal static string Html_Print => Get(nameof(Html_Print));
    internal static string Html_Search => Get(nameof(Html_Search));
    internal static string Html_Title => Get(nameof(Html_Title));
    internal static string Html_Wireless => Get(nameof(Html_Wireless));
    internal static string Html_Zoom => Get(nameof(Html_Zoom));

    internal static string Link_DuplexMismatch => Get(nameof(Link_DuplexMismatch));
    internal static string Link_HalfDuplex => Get(nameof(Link_HalfDuplex));
    internal static string Link_NoAutoneg => Get(nameof(Link_NoAutoneg));
    internal static string Link_Slow => Get(nameof(Link_Slow));
    internal static string Link_SpeedMismatch => Get(nameof(Link_SpeedMismatch));

    internal static string Panel_Down => Get(nameof(Panel_Down));
    internal static string Panel_Sfp => Get(nameof(Panel_Sfp));
    internal static string Panel_Up => Get(nameof(Panel_Up));
    internal static string Panel_Uplink => Get(nameof(Panel_Uplink));

    internal static string Radar_Connected => Get(nameof(Radar_Connected));
    internal static string Radar_Hidden => Get(nameof(Radar_Hidden));

    internal static string Snmp_AuthPassword => Get(nameof(Snmp_AuthPassword));
    internal static string Snmp_ByFdb => Get(nameof(Snmp_ByFdb));
    internal static string Snmp_Community => Get(nameof(Snmp_Community));
    internal static string Snmp_DevicesAt => Get(nameof(Snmp_DevicesAt));
    internal static string Snmp_DeviceSilent => Get(nameof(Snmp_DeviceSilent));
    internal static string Snmp_ErrorPorts => Get(nameof(Snmp_ErrorPorts));
    internal static string Snmp_Fdb => Get(nameof(Snmp_Fdb));
    internal static string Snmp_FdbSource => Get(nameof(Snmp_FdbSource));
    internal static string Snmp_InErrors => Get(nameof(Snmp_InErrors));
    internal static string Snmp_Learned => Get(nameof(Snmp_Learned));
    internal static string Snmp_Location => Get(nameof(Snmp_Location));
    internal static string Snmp_Log => Get(nameof(Snmp_Log));
    internal static string Snmp_LogAccess => Get(nameof(Snmp_LogAccess));
    internal static string Snmp_LogOneByOne => Get(nameof(Snmp_LogOneByOne));
    internal static string Snmp_LogSkipped => Get(nameof(Snmp_LogSkipped));
    internal static string Snmp_NoAnswerShort => Get(nameof(Snmp_NoAnswerShort));
    internal static string Snmp_NotQueried => Get(nameof(Snmp_NotQueried));
    internal static string Snmp_Ports => Get(nameof(Snmp_Ports));
    internal static string Snmp_PortsValue => Get(nameof(Snmp_PortsValue));
    internal static string Snmp_PrivacyPassword => Get(nameof(Snmp_PrivacyPassword));
    internal static string Snmp_ReportedBy => Get(nameof(Snmp_ReportedBy));
    internal static string Snmp_SharedPort => Get(nameof(Snmp_SharedPort));
    internal static string Snmp_SharedPortNote => Get(nameof(Snmp_SharedPortNote));
    internal static string Snmp_Unplaced => Get(nameof(Snmp_Unplaced));
    internal static string Snmp_UnplacedNote => Get(nameof(Snmp_UnplacedNote));
    internal static string Snmp_User => Get(nameof(Snmp_User));
    internal static string Snmp_VirtualCount => Get(nameof(Snmp_VirtualCount));

    internal static string Topo_AccessPoint => Get(nameof(Topo_AccessPoint));
    internal static string Topo_Camera => Get(nameof(Topo_Camera));
    internal static string Topo_Device => Get(nameof(Topo_Device));
    internal static string Topo_GatewayNoMac => Get(nameof(Topo_GatewayNoMac));
    internal static string Topo_Internet => Get(nameof(Topo_Internet));
    internal static string Topo_InternetNote => Get(nameof(Topo_InternetNote));
    internal static string Topo_IoT => Get(nameof(Topo_IoT));
    internal static string Topo_Mobile => Get(nameof(Topo_Mobile));
    internal static string Topo_Pdu => Get(nameof(Topo_Pdu));
    internal static string Topo_Phone => Get(nameof(Topo_Phone));
    internal static string Topo_Printer => Get(nameof(Topo_Printer));
    internal static string Topo_Router => Get(nameof(Topo_Router));
    internal static string Topo_Segment => Get(nameof(Topo_Segment));
    internal static string Topo_SegmentCount => Get(nameof(Topo_SegmentCount));
    internal static string Topo_SegmentMore => Get(nameof(Topo_SegmentMore));
    internal static string Topo_SegmentSource => Get(nameof(Topo_SegmentSource));
    internal static string Topo_Station => Get(nameof(Topo_Station));
    internal static string Topo_Storage => Get(nameof(Topo_Storage));
    internal static string Topo_Switch => Get(nameof(Topo_Switch));
    internal static string Topo_ThisComputer => Get(nameof(Topo_ThisComputer));
    internal static string Topo_Ups => Get(nameof(Topo_Ups));
    internal static string Topo_Upstream => Get(nameof(Topo_Upstream));
    internal static string Topo_VirtualMachine => Get(nameof(Topo_VirtualMachine));

    internal static string Value_Full => Get(nameof(Value_Full));
    internal static string Value_Half => Get(nameof(Value_Half));
    internal static string Value_Off => Get(nameof(Value_Off));
    internal static string Value_On => Get(nameof(Value_On));

    internal static string Wifi_BetterBand => Get(nameof(Wifi_BetterBand));
    internal static string Wifi_CoChannel => Get(nameof(Wifi_CoChannel));
    internal static string Wifi_VeryWeakSignal => Get(nameof(Wifi_VeryWeakSignal));
    internal static string Wifi_WeakSignal => Get(nameof(Wifi_WeakSignal));

    internal static string Wlan_Airtime => Get(nameof(Wlan_Airtime));
    internal static string Wlan_Associated => Get(nameof(Wlan_Associated));
    internal static string Wlan_Channel => Get(nameof(Wlan_Channel));
    internal static string Wlan_Clients => Get(nameof(Wlan_Clients));
    internal static string Wlan_Distance => Get(nameof(Wlan_Distance));
    internal static string Wlan_Errors => Get(nameof(Wlan_Errors));
    internal static string Wlan_NoClientSignal => Get(nameof(Wlan_NoClientSignal));
    internal static string Wlan_Noise => Get(nameof(Wlan_Noise));
    internal static string Wlan_Radio => Get(nameof(Wlan_Radio));
    internal static string Wlan_Segment => Get(nameof(Wlan_Segment));
    internal static string Wlan_SegmentNote => Get(nameof(Wlan_SegmentNote));
    internal static string Wlan_User => Get(nameof(Wlan_User));
    internal static string Wlan_ViaController => Get(nameof(Wlan_ViaController));
    internal static string Wlan_WeakClient => Get(nameof(Wlan_WeakClient));
}
