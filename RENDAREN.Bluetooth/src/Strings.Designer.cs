namespace RENDAREN.Bluetooth {
    /// <summary>
    ///  Ein stark typisierte Ressourcenklasse zum Suchen von gebietsschemabasierten Zeichenfolgen usw.
    /// </summary>
    // Diese Klasse wurde von der StronglyTypedResourceBuilder automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Bearbeitungsvorgang hinzuzufügen oder zu entfernen, bearbeiten Sie die ResX-Datei und führen Sie ResGen
    // mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///  Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RENDAREN.Bluetooth.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///  Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///  Ressourcenzuordnungssuchvorgänge, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string Action_Pair {
            get {
                return ResourceManager.GetString("Action_Pair", resourceCulture);
            }
        }
        
        internal static string Action_RadioOff {
            get {
                return ResourceManager.GetString("Action_RadioOff", resourceCulture);
            }
        }
        
        internal static string Action_RadioOn {
            get {
                return ResourceManager.GetString("Action_RadioOn", resourceCulture);
            }
        }
        
        internal static string Action_ReadBattery {
            get {
                return ResourceManager.GetString("Action_ReadBattery", resourceCulture);
            }
        }
        
        internal static string Action_Remove {
            get {
                return ResourceManager.GetString("Action_Remove", resourceCulture);
            }
        }
        
        internal static string Action_Search {
            get {
                return ResourceManager.GetString("Action_Search", resourceCulture);
            }
        }
        
        internal static string Action_Settings {
            get {
                return ResourceManager.GetString("Action_Settings", resourceCulture);
            }
        }

        internal static string Action_StopSearch {
            get {
                return ResourceManager.GetString("Action_StopSearch", resourceCulture);
            }
        }
        
        internal static string Adapter_None {
            get {
                return ResourceManager.GetString("Adapter_None", resourceCulture);
            }
        }
        
        internal static string Address_Public {
            get {
                return ResourceManager.GetString("Address_Public", resourceCulture);
            }
        }
        
        internal static string Address_Random {
            get {
                return ResourceManager.GetString("Address_Random", resourceCulture);
            }
        }
        
        internal static string Address_RandomNonResolvable {
            get {
                return ResourceManager.GetString("Address_RandomNonResolvable", resourceCulture);
            }
        }
        
        internal static string Address_RandomResolvable {
            get {
                return ResourceManager.GetString("Address_RandomResolvable", resourceCulture);
            }
        }
        
        internal static string Address_RandomStatic {
            get {
                return ResourceManager.GetString("Address_RandomStatic", resourceCulture);
            }
        }

        internal static string Battery_FromGatt {
            get {
                return ResourceManager.GetString("Battery_FromGatt", resourceCulture);
            }
        }
        
        internal static string Battery_FromWindows {
            get {
                return ResourceManager.GetString("Battery_FromWindows", resourceCulture);
            }
        }
        
        internal static string Battery_LastKnown {
            get {
                return ResourceManager.GetString("Battery_LastKnown", resourceCulture);
            }
        }
        
        internal static string Battery_Queried {
            get {
                return ResourceManager.GetString("Battery_Queried", resourceCulture);
            }
        }

        internal static string BatteryQuery_Denied {
            get {
                return ResourceManager.GetString("BatteryQuery_Denied", resourceCulture);
            }
        }
        
        internal static string BatteryQuery_Done {
            get {
                return ResourceManager.GetString("BatteryQuery_Done", resourceCulture);
            }
        }
        
        internal static string BatteryQuery_Failed {
            get {
                return ResourceManager.GetString("BatteryQuery_Failed", resourceCulture);
            }
        }
        
        internal static string BatteryQuery_NoService {
            get {
                return ResourceManager.GetString("BatteryQuery_NoService", resourceCulture);
            }
        }
        
        internal static string BatteryQuery_Running {
            get {
                return ResourceManager.GetString("BatteryQuery_Running", resourceCulture);
            }
        }
        
        internal static string BatteryQuery_Unreachable {
            get {
                return ResourceManager.GetString("BatteryQuery_Unreachable", resourceCulture);
            }
        }

        internal static string Class_AudioVideo {
            get {
                return ResourceManager.GetString("Class_AudioVideo", resourceCulture);
            }
        }
        
        internal static string Class_BloodPressure {
            get {
                return ResourceManager.GetString("Class_BloodPressure", resourceCulture);
            }
        }
        
        internal static string Class_Camera {
            get {
                return ResourceManager.GetString("Class_Camera", resourceCulture);
            }
        }
        
        internal static string Class_CarAudio {
            get {
                return ResourceManager.GetString("Class_CarAudio", resourceCulture);
            }
        }

        internal static string Class_CardReader {
            get {
                return ResourceManager.GetString("Class_CardReader", resourceCulture);
            }
        }
        
        internal static string Class_Computer {
            get {
                return ResourceManager.GetString("Class_Computer", resourceCulture);
            }
        }
        
        internal static string Class_CordlessPhone {
            get {
                return ResourceManager.GetString("Class_CordlessPhone", resourceCulture);
            }
        }

        internal static string Class_Desktop {
            get {
                return ResourceManager.GetString("Class_Desktop", resourceCulture);
            }
        }
        
        internal static string Class_Digitizer {
            get {
                return ResourceManager.GetString("Class_Digitizer", resourceCulture);
            }
        }
        
        internal static string Class_Display {
            get {
                return ResourceManager.GetString("Class_Display", resourceCulture);
            }
        }
        
        internal static string Class_Earbuds {
            get {
                return ResourceManager.GetString("Class_Earbuds", resourceCulture);
            }
        }

        internal static string Class_GameConsole {
            get {
                return ResourceManager.GetString("Class_GameConsole", resourceCulture);
            }
        }
        
        internal static string Class_Gamepad {
            get {
                return ResourceManager.GetString("Class_Gamepad", resourceCulture);
            }
        }
        
        internal static string Class_Glasses {
            get {
                return ResourceManager.GetString("Class_Glasses", resourceCulture);
            }
        }
        
        internal static string Class_Glucose {
            get {
                return ResourceManager.GetString("Class_Glucose", resourceCulture);
            }
        }

        internal static string Class_Handheld {
            get {
                return ResourceManager.GetString("Class_Handheld", resourceCulture);
            }
        }
        
        internal static string Class_HandsFree {
            get {
                return ResourceManager.GetString("Class_HandsFree", resourceCulture);
            }
        }
        
        internal static string Class_Headphones {
            get {
                return ResourceManager.GetString("Class_Headphones", resourceCulture);
            }
        }
        
        internal static string Class_Headset {
            get {
                return ResourceManager.GetString("Class_Headset", resourceCulture);
            }
        }

        internal static string Class_Health {
            get {
                return ResourceManager.GetString("Class_Health", resourceCulture);
            }
        }
        
        internal static string Class_HearingAid {
            get {
                return ResourceManager.GetString("Class_HearingAid", resourceCulture);
            }
        }
        
        internal static string Class_HeartRate {
            get {
                return ResourceManager.GetString("Class_HeartRate", resourceCulture);
            }
        }
        
        internal static string Class_HiFi {
            get {
                return ResourceManager.GetString("Class_HiFi", resourceCulture);
            }
        }

        internal static string Class_Imaging {
            get {
                return ResourceManager.GetString("Class_Imaging", resourceCulture);
            }
        }
        
        internal static string Class_Joystick {
            get {
                return ResourceManager.GetString("Class_Joystick", resourceCulture);
            }
        }
        
        internal static string Class_Keyboard {
            get {
                return ResourceManager.GetString("Class_Keyboard", resourceCulture);
            }
        }
        
        internal static string Class_KeyboardMouse {
            get {
                return ResourceManager.GetString("Class_KeyboardMouse", resourceCulture);
            }
        }

        internal static string Class_Laptop {
            get {
                return ResourceManager.GetString("Class_Laptop", resourceCulture);
            }
        }
        
        internal static string Class_Loudspeaker {
            get {
                return ResourceManager.GetString("Class_Loudspeaker", resourceCulture);
            }
        }
        
        internal static string Class_Microphone {
            get {
                return ResourceManager.GetString("Class_Microphone", resourceCulture);
            }
        }
        
        internal static string Class_MobilePhone {
            get {
                return ResourceManager.GetString("Class_MobilePhone", resourceCulture);
            }
        }

        internal static string Class_Modem {
            get {
                return ResourceManager.GetString("Class_Modem", resourceCulture);
            }
        }
        
        internal static string Class_Monitor {
            get {
                return ResourceManager.GetString("Class_Monitor", resourceCulture);
            }
        }
        
        internal static string Class_Mouse {
            get {
                return ResourceManager.GetString("Class_Mouse", resourceCulture);
            }
        }
        
        internal static string Class_Network {
            get {
                return ResourceManager.GetString("Class_Network", resourceCulture);
            }
        }

        internal static string Class_Pen {
            get {
                return ResourceManager.GetString("Class_Pen", resourceCulture);
            }
        }
        
        internal static string Class_Peripheral {
            get {
                return ResourceManager.GetString("Class_Peripheral", resourceCulture);
            }
        }
        
        internal static string Class_Phone {
            get {
                return ResourceManager.GetString("Class_Phone", resourceCulture);
            }
        }
        
        internal static string Class_PortableAudio {
            get {
                return ResourceManager.GetString("Class_PortableAudio", resourceCulture);
            }
        }

        internal static string Class_Printer {
            get {
                return ResourceManager.GetString("Class_Printer", resourceCulture);
            }
        }
        
        internal static string Class_PulseOximeter {
            get {
                return ResourceManager.GetString("Class_PulseOximeter", resourceCulture);
            }
        }
        
        internal static string Class_RemoteControl {
            get {
                return ResourceManager.GetString("Class_RemoteControl", resourceCulture);
            }
        }
        
        internal static string Class_Scale {
            get {
                return ResourceManager.GetString("Class_Scale", resourceCulture);
            }
        }
        
        internal static string Class_Scanner {
            get {
                return ResourceManager.GetString("Class_Scanner", resourceCulture);
            }
        }

        internal static string Class_Sensor {
            get {
                return ResourceManager.GetString("Class_Sensor", resourceCulture);
            }
        }
        
        internal static string Class_Server {
            get {
                return ResourceManager.GetString("Class_Server", resourceCulture);
            }
        }
        
        internal static string Class_SetTopBox {
            get {
                return ResourceManager.GetString("Class_SetTopBox", resourceCulture);
            }
        }
        
        internal static string Class_Smartphone {
            get {
                return ResourceManager.GetString("Class_Smartphone", resourceCulture);
            }
        }

        internal static string Class_Tablet {
            get {
                return ResourceManager.GetString("Class_Tablet", resourceCulture);
            }
        }
        
        internal static string Class_Tag {
            get {
                return ResourceManager.GetString("Class_Tag", resourceCulture);
            }
        }
        
        internal static string Class_Television {
            get {
                return ResourceManager.GetString("Class_Television", resourceCulture);
            }
        }
        
        internal static string Class_Thermometer {
            get {
                return ResourceManager.GetString("Class_Thermometer", resourceCulture);
            }
        }

        internal static string Class_Touchpad {
            get {
                return ResourceManager.GetString("Class_Touchpad", resourceCulture);
            }
        }
        
        internal static string Class_Toy {
            get {
                return ResourceManager.GetString("Class_Toy", resourceCulture);
            }
        }
        
        internal static string Class_VideoConferencing {
            get {
                return ResourceManager.GetString("Class_VideoConferencing", resourceCulture);
            }
        }
        
        internal static string Class_Watch {
            get {
                return ResourceManager.GetString("Class_Watch", resourceCulture);
            }
        }
        
        internal static string Class_Wearable {
            get {
                return ResourceManager.GetString("Class_Wearable", resourceCulture);
            }
        }

        internal static string Cli_NoAdapter {
            get {
                return ResourceManager.GetString("Cli_NoAdapter", resourceCulture);
            }
        }
        
        internal static string Cli_Scan {
            get {
                return ResourceManager.GetString("Cli_Scan", resourceCulture);
            }
        }
        
        internal static string Cli_Snapshot {
            get {
                return ResourceManager.GetString("Cli_Snapshot", resourceCulture);
            }
        }

        internal static string Column_Address {
            get {
                return ResourceManager.GetString("Column_Address", resourceCulture);
            }
        }
        
        internal static string Column_Battery {
            get {
                return ResourceManager.GetString("Column_Battery", resourceCulture);
            }
        }
        
        internal static string Column_Device {
            get {
                return ResourceManager.GetString("Column_Device", resourceCulture);
            }
        }
        
        internal static string Column_Distance {
            get {
                return ResourceManager.GetString("Column_Distance", resourceCulture);
            }
        }
        
        internal static string Column_LastSeen {
            get {
                return ResourceManager.GetString("Column_LastSeen", resourceCulture);
            }
        }

        internal static string Column_Maker {
            get {
                return ResourceManager.GetString("Column_Maker", resourceCulture);
            }
        }
        
        internal static string Column_Signal {
            get {
                return ResourceManager.GetString("Column_Signal", resourceCulture);
            }
        }

        internal static string Detail_Address {
            get {
                return ResourceManager.GetString("Detail_Address", resourceCulture);
            }
        }
        
        internal static string Detail_AddressType {
            get {
                return ResourceManager.GetString("Detail_AddressType", resourceCulture);
            }
        }
        
        internal static string Detail_Appearance {
            get {
                return ResourceManager.GetString("Detail_Appearance", resourceCulture);
            }
        }
        
        internal static string Detail_Battery {
            get {
                return ResourceManager.GetString("Detail_Battery", resourceCulture);
            }
        }
        
        internal static string Detail_BeaconId {
            get {
                return ResourceManager.GetString("Detail_BeaconId", resourceCulture);
            }
        }

        internal static string Detail_BeaconSent {
            get {
                return ResourceManager.GetString("Detail_BeaconSent", resourceCulture);
            }
        }
        
        internal static string Detail_BeaconUptime {
            get {
                return ResourceManager.GetString("Detail_BeaconUptime", resourceCulture);
            }
        }
        
        internal static string Detail_Bytes {
            get {
                return ResourceManager.GetString("Detail_Bytes", resourceCulture);
            }
        }
        
        internal static string Detail_Central {
            get {
                return ResourceManager.GetString("Detail_Central", resourceCulture);
            }
        }

        internal static string Detail_Chip {
            get {
                return ResourceManager.GetString("Detail_Chip", resourceCulture);
            }
        }
        
        internal static string Detail_ClassOfDevice {
            get {
                return ResourceManager.GetString("Detail_ClassOfDevice", resourceCulture);
            }
        }
        
        internal static string Detail_Connectable {
            get {
                return ResourceManager.GetString("Detail_Connectable", resourceCulture);
            }
        }
        
        internal static string Detail_Connected {
            get {
                return ResourceManager.GetString("Detail_Connected", resourceCulture);
            }
        }

        internal static string Detail_DeviceClass {
            get {
                return ResourceManager.GetString("Detail_DeviceClass", resourceCulture);
            }
        }
        
        internal static string Detail_Distance {
            get {
                return ResourceManager.GetString("Detail_Distance", resourceCulture);
            }
        }
        
        internal static string Detail_Driver {
            get {
                return ResourceManager.GetString("Detail_Driver", resourceCulture);
            }
        }
        
        internal static string Detail_EndpointId {
            get {
                return ResourceManager.GetString("Detail_EndpointId", resourceCulture);
            }
        }
        
        internal static string Detail_Events {
            get {
                return ResourceManager.GetString("Detail_Events", resourceCulture);
            }
        }

        internal static string Detail_ExtendedAdvertising {
            get {
                return ResourceManager.GetString("Detail_ExtendedAdvertising", resourceCulture);
            }
        }
        
        internal static string Detail_FirstSeen {
            get {
                return ResourceManager.GetString("Detail_FirstSeen", resourceCulture);
            }
        }
        
        internal static string Detail_HciValue {
            get {
                return ResourceManager.GetString("Detail_HciValue", resourceCulture);
            }
        }
        
        internal static string Detail_Humidity {
            get {
                return ResourceManager.GetString("Detail_Humidity", resourceCulture);
            }
        }

        internal static string Detail_Illuminance {
            get {
                return ResourceManager.GetString("Detail_Illuminance", resourceCulture);
            }
        }
        
        internal static string Detail_InstancePath {
            get {
                return ResourceManager.GetString("Detail_InstancePath", resourceCulture);
            }
        }
        
        internal static string Detail_Kind {
            get {
                return ResourceManager.GetString("Detail_Kind", resourceCulture);
            }
        }
        
        internal static string Detail_LastSeen {
            get {
                return ResourceManager.GetString("Detail_LastSeen", resourceCulture);
            }
        }
        
        internal static string Detail_LastValue {
            get {
                return ResourceManager.GetString("Detail_LastValue", resourceCulture);
            }
        }

        internal static string Detail_Log {
            get {
                return ResourceManager.GetString("Detail_Log", resourceCulture);
            }
        }
        
        internal static string Detail_Maker {
            get {
                return ResourceManager.GetString("Detail_Maker", resourceCulture);
            }
        }
        
        internal static string Detail_Manufacturer {
            get {
                return ResourceManager.GetString("Detail_Manufacturer", resourceCulture);
            }
        }
        
        internal static string Detail_ManufacturerData {
            get {
                return ResourceManager.GetString("Detail_ManufacturerData", resourceCulture);
            }
        }

        internal static string Detail_MaxAdvertising {
            get {
                return ResourceManager.GetString("Detail_MaxAdvertising", resourceCulture);
            }
        }
        
        internal static string Detail_Model {
            get {
                return ResourceManager.GetString("Detail_Model", resourceCulture);
            }
        }
        
        internal static string Detail_Name {
            get {
                return ResourceManager.GetString("Detail_Name", resourceCulture);
            }
        }
        
        internal static string Detail_Offload {
            get {
                return ResourceManager.GetString("Detail_Offload", resourceCulture);
            }
        }
        
        internal static string Detail_Paired {
            get {
                return ResourceManager.GetString("Detail_Paired", resourceCulture);
            }
        }

        internal static string Detail_PairedAs {
            get {
                return ResourceManager.GetString("Detail_PairedAs", resourceCulture);
            }
        }
        
        internal static string Detail_PairedSince {
            get {
                return ResourceManager.GetString("Detail_PairedSince", resourceCulture);
            }
        }
        
        internal static string Detail_Peripheral {
            get {
                return ResourceManager.GetString("Detail_Peripheral", resourceCulture);
            }
        }
        
        internal static string Detail_Present {
            get {
                return ResourceManager.GetString("Detail_Present", resourceCulture);
            }
        }

        internal static string Detail_Pressure {
            get {
                return ResourceManager.GetString("Detail_Pressure", resourceCulture);
            }
        }
        
        internal static string Detail_Problem {
            get {
                return ResourceManager.GetString("Detail_Problem", resourceCulture);
            }
        }
        
        internal static string Detail_Profile {
            get {
                return ResourceManager.GetString("Detail_Profile", resourceCulture);
            }
        }
        
        internal static string Detail_Profiles {
            get {
                return ResourceManager.GetString("Detail_Profiles", resourceCulture);
            }
        }

        internal static string Detail_Rate {
            get {
                return ResourceManager.GetString("Detail_Rate", resourceCulture);
            }
        }
        
        internal static string Detail_RateValue {
            get {
                return ResourceManager.GetString("Detail_RateValue", resourceCulture);
            }
        }
        
        internal static string Detail_Recognized {
            get {
                return ResourceManager.GetString("Detail_Recognized", resourceCulture);
            }
        }
        
        internal static string Detail_Reference {
            get {
                return ResourceManager.GetString("Detail_Reference", resourceCulture);
            }
        }

        internal static string Detail_Service {
            get {
                return ResourceManager.GetString("Detail_Service", resourceCulture);
            }
        }
        
        internal static string Detail_ServiceData {
            get {
                return ResourceManager.GetString("Detail_ServiceData", resourceCulture);
            }
        }
        
        internal static string Detail_Services {
            get {
                return ResourceManager.GetString("Detail_Services", resourceCulture);
            }
        }
        
        internal static string Detail_Signal {
            get {
                return ResourceManager.GetString("Detail_Signal", resourceCulture);
            }
        }
        
        internal static string Detail_SignalRange {
            get {
                return ResourceManager.GetString("Detail_SignalRange", resourceCulture);
            }
        }
        
        internal static string Detail_SignalValue {
            get {
                return ResourceManager.GetString("Detail_SignalValue", resourceCulture);
            }
        }
        
        internal static string Detail_State {
            get {
                return ResourceManager.GetString("Detail_State", resourceCulture);
            }
        }

        internal static string Detail_Temperature {
            get {
                return ResourceManager.GetString("Detail_Temperature", resourceCulture);
            }
        }
        
        internal static string Detail_Transport {
            get {
                return ResourceManager.GetString("Detail_Transport", resourceCulture);
            }
        }
        
        internal static string Detail_Trend {
            get {
                return ResourceManager.GetString("Detail_Trend", resourceCulture);
            }
        }
        
        internal static string Detail_TxPower {
            get {
                return ResourceManager.GetString("Detail_TxPower", resourceCulture);
            }
        }
        
        internal static string Detail_Version {
            get {
                return ResourceManager.GetString("Detail_Version", resourceCulture);
            }
        }

        internal static string Detail_VersionValue {
            get {
                return ResourceManager.GetString("Detail_VersionValue", resourceCulture);
            }
        }
        
        internal static string Detail_Voltage {
            get {
                return ResourceManager.GetString("Detail_Voltage", resourceCulture);
            }
        }

        internal static string Device_NoName {
            get {
                return ResourceManager.GetString("Device_NoName", resourceCulture);
            }
        }
        
        internal static string Device_Unnamed {
            get {
                return ResourceManager.GetString("Device_Unnamed", resourceCulture);
            }
        }

        internal static string Diagnostics_Empty {
            get {
                return ResourceManager.GetString("Diagnostics_Empty", resourceCulture);
            }
        }
        
        internal static string Diagnostics_Filter {
            get {
                return ResourceManager.GetString("Diagnostics_Filter", resourceCulture);
            }
        }
        
        internal static string Diagnostics_Invalid {
            get {
                return ResourceManager.GetString("Diagnostics_Invalid", resourceCulture);
            }
        }
        
        internal static string Diagnostics_OpenFailed {
            get {
                return ResourceManager.GetString("Diagnostics_OpenFailed", resourceCulture);
            }
        }
        
        internal static string Diagnostics_OpenTitle {
            get {
                return ResourceManager.GetString("Diagnostics_OpenTitle", resourceCulture);
            }
        }
        
        internal static string Diagnostics_Saved {
            get {
                return ResourceManager.GetString("Diagnostics_Saved", resourceCulture);
            }
        }

        internal static string Diagnostics_SaveFailed {
            get {
                return ResourceManager.GetString("Diagnostics_SaveFailed", resourceCulture);
            }
        }
        
        internal static string Diagnostics_SaveTitle {
            get {
                return ResourceManager.GetString("Diagnostics_SaveTitle", resourceCulture);
            }
        }

        internal static string Event_Configured {
            get {
                return ResourceManager.GetString("Event_Configured", resourceCulture);
            }
        }
        
        internal static string Event_Deleted {
            get {
                return ResourceManager.GetString("Event_Deleted", resourceCulture);
            }
        }
        
        internal static string Event_InstallRequired {
            get {
                return ResourceManager.GetString("Event_InstallRequired", resourceCulture);
            }
        }
        
        internal static string Event_Other {
            get {
                return ResourceManager.GetString("Event_Other", resourceCulture);
            }
        }
        
        internal static string Event_Started {
            get {
                return ResourceManager.GetString("Event_Started", resourceCulture);
            }
        }

        internal static string Events_AccessDenied {
            get {
                return ResourceManager.GetString("Events_AccessDenied", resourceCulture);
            }
        }
        
        internal static string Events_NoLog {
            get {
                return ResourceManager.GetString("Events_NoLog", resourceCulture);
            }
        }

        internal static string Finding_AdapterReadFailed {
            get {
                return ResourceManager.GetString("Finding_AdapterReadFailed", resourceCulture);
            }
        }
        
        internal static string Finding_BatteryAfterPairing {
            get {
                return ResourceManager.GetString("Finding_BatteryAfterPairing", resourceCulture);
            }
        }
        
        internal static string Finding_BatteryCritical {
            get {
                return ResourceManager.GetString("Finding_BatteryCritical", resourceCulture);
            }
        }
        
        internal static string Finding_BatteryLow {
            get {
                return ResourceManager.GetString("Finding_BatteryLow", resourceCulture);
            }
        }
        
        internal static string Finding_BatteryQuery {
            get {
                return ResourceManager.GetString("Finding_BatteryQuery", resourceCulture);
            }
        }
        
        internal static string Finding_Connected {
            get {
                return ResourceManager.GetString("Finding_Connected", resourceCulture);
            }
        }
        
        internal static string Finding_ConnectedBattery {
            get {
                return ResourceManager.GetString("Finding_ConnectedBattery", resourceCulture);
            }
        }
        
        internal static string Finding_Lost {
            get {
                return ResourceManager.GetString("Finding_Lost", resourceCulture);
            }
        }
        
        internal static string Finding_NoAdapter {
            get {
                return ResourceManager.GetString("Finding_NoAdapter", resourceCulture);
            }
        }
        
        internal static string Finding_NoAdapterShort {
            get {
                return ResourceManager.GetString("Finding_NoAdapterShort", resourceCulture);
            }
        }
        
        internal static string Finding_NoLowEnergy {
            get {
                return ResourceManager.GetString("Finding_NoLowEnergy", resourceCulture);
            }
        }
        
        internal static string Finding_NotConnected {
            get {
                return ResourceManager.GetString("Finding_NotConnected", resourceCulture);
            }
        }
        
        internal static string Finding_NotConnectedSeen {
            get {
                return ResourceManager.GetString("Finding_NotConnectedSeen", resourceCulture);
            }
        }
        
        internal static string Finding_NotPairable {
            get {
                return ResourceManager.GetString("Finding_NotPairable", resourceCulture);
            }
        }
        
        internal static string Finding_NotPaired {
            get {
                return ResourceManager.GetString("Finding_NotPaired", resourceCulture);
            }
        }
        
        internal static string Finding_PairedHere {
            get {
                return ResourceManager.GetString("Finding_PairedHere", resourceCulture);
            }
        }
        
        internal static string Finding_PairingBattery {
            get {
                return ResourceManager.GetString("Finding_PairingBattery", resourceCulture);
            }
        }
        
        internal static string Finding_PartialRead {
            get {
                return ResourceManager.GetString("Finding_PartialRead", resourceCulture);
            }
        }
        
        internal static string Finding_ProblemCode {
            get {
                return ResourceManager.GetString("Finding_ProblemCode", resourceCulture);
            }
        }
        
        internal static string Finding_RadioDisabled {
            get {
                return ResourceManager.GetString("Finding_RadioDisabled", resourceCulture);
            }
        }
        
        internal static string Finding_RadioOff {
            get {
                return ResourceManager.GetString("Finding_RadioOff", resourceCulture);
            }
        }
        
        internal static string Finding_RandomAddress {
            get {
                return ResourceManager.GetString("Finding_RandomAddress", resourceCulture);
            }
        }
        
        internal static string Finding_Range {
            get {
                return ResourceManager.GetString("Finding_Range", resourceCulture);
            }
        }
        
        internal static string Finding_Unused {
            get {
                return ResourceManager.GetString("Finding_Unused", resourceCulture);
            }
        }
        
        internal static string Finding_Version {
            get {
                return ResourceManager.GetString("Finding_Version", resourceCulture);
            }
        }

        internal static string Flag_General {
            get {
                return ResourceManager.GetString("Flag_General", resourceCulture);
            }
        }
        
        internal static string Flag_LeOnly {
            get {
                return ResourceManager.GetString("Flag_LeOnly", resourceCulture);
            }
        }
        
        internal static string Flag_Limited {
            get {
                return ResourceManager.GetString("Flag_Limited", resourceCulture);
            }
        }

        internal static string Group_Anonymous {
            get {
                return ResourceManager.GetString("Group_Anonymous", resourceCulture);
            }
        }
        
        internal static string Group_Found {
            get {
                return ResourceManager.GetString("Group_Found", resourceCulture);
            }
        }
        
        internal static string Group_NoneFound {
            get {
                return ResourceManager.GetString("Group_NoneFound", resourceCulture);
            }
        }
        
        internal static string Group_NonePaired {
            get {
                return ResourceManager.GetString("Group_NonePaired", resourceCulture);
            }
        }
        
        internal static string Group_Paired {
            get {
                return ResourceManager.GetString("Group_Paired", resourceCulture);
            }
        }
        
        internal static string Group_Searching {
            get {
                return ResourceManager.GetString("Group_Searching", resourceCulture);
            }
        }

        internal static string Menu_Copy {
            get {
                return ResourceManager.GetString("Menu_Copy", resourceCulture);
            }
        }
        
        internal static string Menu_CopyAddress {
            get {
                return ResourceManager.GetString("Menu_CopyAddress", resourceCulture);
            }
        }
        
        internal static string Menu_CopyAll {
            get {
                return ResourceManager.GetString("Menu_CopyAll", resourceCulture);
            }
        }
        
        internal static string Menu_DeviceProperties {
            get {
                return ResourceManager.GetString("Menu_DeviceProperties", resourceCulture);
            }
        }
        
        internal static string Menu_OpenDiagnostics {
            get {
                return ResourceManager.GetString("Menu_OpenDiagnostics", resourceCulture);
            }
        }

        internal static string Menu_SaveDiagnostics {
            get {
                return ResourceManager.GetString("Menu_SaveDiagnostics", resourceCulture);
            }
        }
        
        internal static string Monitor_Disabled {
            get {
                return ResourceManager.GetString("Monitor_Disabled", resourceCulture);
            }
        }
        
        internal static string Monitor_Failed {
            get {
                return ResourceManager.GetString("Monitor_Failed", resourceCulture);
            }
        }
        
        internal static string Monitor_InUse {
            get {
                return ResourceManager.GetString("Monitor_InUse", resourceCulture);
            }
        }
        
        internal static string Monitor_Listening {
            get {
                return ResourceManager.GetString("Monitor_Listening", resourceCulture);
            }
        }

        internal static string Monitor_NoneInFile {
            get {
                return ResourceManager.GetString("Monitor_NoneInFile", resourceCulture);
            }
        }
        
        internal static string Monitor_NotSupported {
            get {
                return ResourceManager.GetString("Monitor_NotSupported", resourceCulture);
            }
        }
        
        internal static string Monitor_Paused {
            get {
                return ResourceManager.GetString("Monitor_Paused", resourceCulture);
            }
        }
        
        internal static string Monitor_RadioNotAvailable {
            get {
                return ResourceManager.GetString("Monitor_RadioNotAvailable", resourceCulture);
            }
        }
        
        internal static string Monitor_Running {
            get {
                return ResourceManager.GetString("Monitor_Running", resourceCulture);
            }
        }
        
        internal static string Monitor_SelectHint {
            get {
                return ResourceManager.GetString("Monitor_SelectHint", resourceCulture);
            }
        }
        
        internal static string Monitor_TransportNotSupported {
            get {
                return ResourceManager.GetString("Monitor_TransportNotSupported", resourceCulture);
            }
        }

        internal static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        internal static string Pair_AlreadyPaired {
            get {
                return ResourceManager.GetString("Pair_AlreadyPaired", resourceCulture);
            }
        }
        
        internal static string Pair_CannotPair {
            get {
                return ResourceManager.GetString("Pair_CannotPair", resourceCulture);
            }
        }
        
        internal static string Pair_Done {
            get {
                return ResourceManager.GetString("Pair_Done", resourceCulture);
            }
        }
        
        internal static string Pair_Failed {
            get {
                return ResourceManager.GetString("Pair_Failed", resourceCulture);
            }
        }
        
        internal static string Pair_Running {
            get {
                return ResourceManager.GetString("Pair_Running", resourceCulture);
            }
        }

        internal static string Pairing_Cancel {
            get {
                return ResourceManager.GetString("Pairing_Cancel", resourceCulture);
            }
        }
        
        internal static string Pairing_ConfirmPin {
            get {
                return ResourceManager.GetString("Pairing_ConfirmPin", resourceCulture);
            }
        }
        
        internal static string Pairing_RequestPin {
            get {
                return ResourceManager.GetString("Pairing_RequestPin", resourceCulture);
            }
        }
        
        internal static string Pairing_ShowPin {
            get {
                return ResourceManager.GetString("Pairing_ShowPin", resourceCulture);
            }
        }
        
        internal static string Pairing_Title {
            get {
                return ResourceManager.GetString("Pairing_Title", resourceCulture);
            }
        }

        internal static string Problem_CannotStart {
            get {
                return ResourceManager.GetString("Problem_CannotStart", resourceCulture);
            }
        }
        
        internal static string Problem_Disabled {
            get {
                return ResourceManager.GetString("Problem_Disabled", resourceCulture);
            }
        }
        
        internal static string Problem_Disconnected {
            get {
                return ResourceManager.GetString("Problem_Disconnected", resourceCulture);
            }
        }
        
        internal static string Problem_NoDriver {
            get {
                return ResourceManager.GetString("Problem_NoDriver", resourceCulture);
            }
        }
        
        internal static string Problem_NotPresent {
            get {
                return ResourceManager.GetString("Problem_NotPresent", resourceCulture);
            }
        }

        internal static string Problem_NotWorking {
            get {
                return ResourceManager.GetString("Problem_NotWorking", resourceCulture);
            }
        }
        
        internal static string Problem_Other {
            get {
                return ResourceManager.GetString("Problem_Other", resourceCulture);
            }
        }
        
        internal static string Problem_Reinstall {
            get {
                return ResourceManager.GetString("Problem_Reinstall", resourceCulture);
            }
        }
        
        internal static string Problem_Stopped {
            get {
                return ResourceManager.GetString("Problem_Stopped", resourceCulture);
            }
        }

        internal static string Profile_AudioSink {
            get {
                return ResourceManager.GetString("Profile_AudioSink", resourceCulture);
            }
        }
        
        internal static string Profile_AudioSource {
            get {
                return ResourceManager.GetString("Profile_AudioSource", resourceCulture);
            }
        }
        
        internal static string Profile_DeviceId {
            get {
                return ResourceManager.GetString("Profile_DeviceId", resourceCulture);
            }
        }
        
        internal static string Profile_DialUp {
            get {
                return ResourceManager.GetString("Profile_DialUp", resourceCulture);
            }
        }

        internal static string Profile_FileTransfer {
            get {
                return ResourceManager.GetString("Profile_FileTransfer", resourceCulture);
            }
        }
        
        internal static string Profile_HandsFree {
            get {
                return ResourceManager.GetString("Profile_HandsFree", resourceCulture);
            }
        }
        
        internal static string Profile_Headset {
            get {
                return ResourceManager.GetString("Profile_Headset", resourceCulture);
            }
        }
        
        internal static string Profile_Input {
            get {
                return ResourceManager.GetString("Profile_Input", resourceCulture);
            }
        }
        
        internal static string Profile_Messages {
            get {
                return ResourceManager.GetString("Profile_Messages", resourceCulture);
            }
        }

        internal static string Profile_Network {
            get {
                return ResourceManager.GetString("Profile_Network", resourceCulture);
            }
        }
        
        internal static string Profile_ObjectPush {
            get {
                return ResourceManager.GetString("Profile_ObjectPush", resourceCulture);
            }
        }
        
        internal static string Profile_PhoneBook {
            get {
                return ResourceManager.GetString("Profile_PhoneBook", resourceCulture);
            }
        }
        
        internal static string Profile_RemoteControl {
            get {
                return ResourceManager.GetString("Profile_RemoteControl", resourceCulture);
            }
        }
        
        internal static string Profile_Serial {
            get {
                return ResourceManager.GetString("Profile_Serial", resourceCulture);
            }
        }

        internal static string Protocol_AppleAudio {
            get {
                return ResourceManager.GetString("Protocol_AppleAudio", resourceCulture);
            }
        }
        
        internal static string Protocol_AppleFindMy {
            get {
                return ResourceManager.GetString("Protocol_AppleFindMy", resourceCulture);
            }
        }
        
        internal static string Protocol_AppleNearby {
            get {
                return ResourceManager.GetString("Protocol_AppleNearby", resourceCulture);
            }
        }

        internal static string Protocol_Cdp {
            get {
                return ResourceManager.GetString("Protocol_Cdp", resourceCulture);
            }
        }
        
        internal static string Protocol_ExposureNotification {
            get {
                return ResourceManager.GetString("Protocol_ExposureNotification", resourceCulture);
            }
        }
        
        internal static string Protocol_SwiftPair {
            get {
                return ResourceManager.GetString("Protocol_SwiftPair", resourceCulture);
            }
        }

        internal static string Radar_Empty {
            get {
                return ResourceManager.GetString("Radar_Empty", resourceCulture);
            }
        }
        
        internal static string Radar_Hint {
            get {
                return ResourceManager.GetString("Radar_Hint", resourceCulture);
            }
        }
        
        internal static string Radar_ThisComputer {
            get {
                return ResourceManager.GetString("Radar_ThisComputer", resourceCulture);
            }
        }

        internal static string Radio_AccessDenied {
            get {
                return ResourceManager.GetString("Radio_AccessDenied", resourceCulture);
            }
        }

        internal static string Radio_DeniedBySystem {
            get {
                return ResourceManager.GetString("Radio_DeniedBySystem", resourceCulture);
            }
        }

        internal static string Radio_SwitchedOff {
            get {
                return ResourceManager.GetString("Radio_SwitchedOff", resourceCulture);
            }
        }

        internal static string Radio_SwitchedOn {
            get {
                return ResourceManager.GetString("Radio_SwitchedOn", resourceCulture);
            }
        }

        internal static string Range_Far {
            get {
                return ResourceManager.GetString("Range_Far", resourceCulture);
            }
        }
        
        internal static string Range_Medium {
            get {
                return ResourceManager.GetString("Range_Medium", resourceCulture);
            }
        }
        
        internal static string Range_Near {
            get {
                return ResourceManager.GetString("Range_Near", resourceCulture);
            }
        }
        
        internal static string Range_Unknown {
            get {
                return ResourceManager.GetString("Range_Unknown", resourceCulture);
            }
        }

        internal static string Reference_Assumed {
            get {
                return ResourceManager.GetString("Reference_Assumed", resourceCulture);
            }
        }

        internal static string Reference_Eddystone {
            get {
                return ResourceManager.GetString("Reference_Eddystone", resourceCulture);
            }
        }
        
        internal static string Reference_IBeacon {
            get {
                return ResourceManager.GetString("Reference_IBeacon", resourceCulture);
            }
        }

        internal static string Reference_TxPower {
            get {
                return ResourceManager.GetString("Reference_TxPower", resourceCulture);
            }
        }

        internal static string Result_AccessDenied {
            get {
                return ResourceManager.GetString("Result_AccessDenied", resourceCulture);
            }
        }
        
        internal static string Result_AuthenticationFailed {
            get {
                return ResourceManager.GetString("Result_AuthenticationFailed", resourceCulture);
            }
        }
        
        internal static string Result_Canceled {
            get {
                return ResourceManager.GetString("Result_Canceled", resourceCulture);
            }
        }
        
        internal static string Result_HardwareFailure {
            get {
                return ResourceManager.GetString("Result_HardwareFailure", resourceCulture);
            }
        }

        internal static string Result_InProgress {
            get {
                return ResourceManager.GetString("Result_InProgress", resourceCulture);
            }
        }
        
        internal static string Result_NoProfiles {
            get {
                return ResourceManager.GetString("Result_NoProfiles", resourceCulture);
            }
        }
        
        internal static string Result_NotReady {
            get {
                return ResourceManager.GetString("Result_NotReady", resourceCulture);
            }
        }
        
        internal static string Result_Rejected {
            get {
                return ResourceManager.GetString("Result_Rejected", resourceCulture);
            }
        }
        
        internal static string Result_Timeout {
            get {
                return ResourceManager.GetString("Result_Timeout", resourceCulture);
            }
        }
        
        internal static string Result_TooManyConnections {
            get {
                return ResourceManager.GetString("Result_TooManyConnections", resourceCulture);
            }
        }

        internal static string Search_Failed {
            get {
                return ResourceManager.GetString("Search_Failed", resourceCulture);
            }
        }
        
        internal static string Section_Adapter {
            get {
                return ResourceManager.GetString("Section_Adapter", resourceCulture);
            }
        }
        
        internal static string Section_Device {
            get {
                return ResourceManager.GetString("Section_Device", resourceCulture);
            }
        }
        
        internal static string Section_Diagnostics {
            get {
                return ResourceManager.GetString("Section_Diagnostics", resourceCulture);
            }
        }

        internal static string Section_Driver {
            get {
                return ResourceManager.GetString("Section_Driver", resourceCulture);
            }
        }
        
        internal static string Section_Raw {
            get {
                return ResourceManager.GetString("Section_Raw", resourceCulture);
            }
        }
        
        internal static string Section_Signal {
            get {
                return ResourceManager.GetString("Section_Signal", resourceCulture);
            }
        }
        
        internal static string Section_Values {
            get {
                return ResourceManager.GetString("Section_Values", resourceCulture);
            }
        }

        internal static string Service_Audio {
            get {
                return ResourceManager.GetString("Service_Audio", resourceCulture);
            }
        }
        
        internal static string Service_Capturing {
            get {
                return ResourceManager.GetString("Service_Capturing", resourceCulture);
            }
        }

        internal static string Service_Information {
            get {
                return ResourceManager.GetString("Service_Information", resourceCulture);
            }
        }

        internal static string Service_LimitedDiscoverable {
            get {
                return ResourceManager.GetString("Service_LimitedDiscoverable", resourceCulture);
            }
        }
        
        internal static string Service_Networking {
            get {
                return ResourceManager.GetString("Service_Networking", resourceCulture);
            }
        }
        
        internal static string Service_ObjectTransfer {
            get {
                return ResourceManager.GetString("Service_ObjectTransfer", resourceCulture);
            }
        }
        
        internal static string Service_Positioning {
            get {
                return ResourceManager.GetString("Service_Positioning", resourceCulture);
            }
        }
        
        internal static string Service_Rendering {
            get {
                return ResourceManager.GetString("Service_Rendering", resourceCulture);
            }
        }
        
        internal static string Service_Telephony {
            get {
                return ResourceManager.GetString("Service_Telephony", resourceCulture);
            }
        }

        internal static string State_Battery {
            get {
                return ResourceManager.GetString("State_Battery", resourceCulture);
            }
        }
        
        internal static string State_BatteryLastKnown {
            get {
                return ResourceManager.GetString("State_BatteryLastKnown", resourceCulture);
            }
        }

        internal static string State_Connected {
            get {
                return ResourceManager.GetString("State_Connected", resourceCulture);
            }
        }
        
        internal static string State_Disabled {
            get {
                return ResourceManager.GetString("State_Disabled", resourceCulture);
            }
        }
        
        internal static string State_Gone {
            get {
                return ResourceManager.GetString("State_Gone", resourceCulture);
            }
        }
        
        internal static string State_NotConnected {
            get {
                return ResourceManager.GetString("State_NotConnected", resourceCulture);
            }
        }

        internal static string State_Off {
            get {
                return ResourceManager.GetString("State_Off", resourceCulture);
            }
        }
        
        internal static string State_On {
            get {
                return ResourceManager.GetString("State_On", resourceCulture);
            }
        }

        internal static string Summary_Advertisers {
            get {
                return ResourceManager.GetString("Summary_Advertisers", resourceCulture);
            }
        }
        
        internal static string Summary_FromFile {
            get {
                return ResourceManager.GetString("Summary_FromFile", resourceCulture);
            }
        }
        
        internal static string Summary_LowBattery {
            get {
                return ResourceManager.GetString("Summary_LowBattery", resourceCulture);
            }
        }
        
        internal static string Summary_Paired {
            get {
                return ResourceManager.GetString("Summary_Paired", resourceCulture);
            }
        }
        
        internal static string Summary_Problems {
            get {
                return ResourceManager.GetString("Summary_Problems", resourceCulture);
            }
        }
        
        internal static string Summary_Searching {
            get {
                return ResourceManager.GetString("Summary_Searching", resourceCulture);
            }
        }

        internal static string TechnicalDetails_Close {
            get {
                return ResourceManager.GetString("TechnicalDetails_Close", resourceCulture);
            }
        }
        
        internal static string TechnicalDetails_Copy {
            get {
                return ResourceManager.GetString("TechnicalDetails_Copy", resourceCulture);
            }
        }
        
        internal static string TechnicalDetails_Hide {
            get {
                return ResourceManager.GetString("TechnicalDetails_Hide", resourceCulture);
            }
        }

        internal static string TechnicalDetails_Show {
            get {
                return ResourceManager.GetString("TechnicalDetails_Show", resourceCulture);
            }
        }
        
        internal static string Time_Now {
            get {
                return ResourceManager.GetString("Time_Now", resourceCulture);
            }
        }
        
        internal static string Title {
            get {
                return ResourceManager.GetString("Title", resourceCulture);
            }
        }

        internal static string Tool_Devices_Description {
            get {
                return ResourceManager.GetString("Tool_Devices_Description", resourceCulture);
            }
        }
        
        internal static string Tool_Devices_Name {
            get {
                return ResourceManager.GetString("Tool_Devices_Name", resourceCulture);
            }
        }

        internal static string Tool_Monitor_Description {
            get {
                return ResourceManager.GetString("Tool_Monitor_Description", resourceCulture);
            }
        }

        internal static string Tool_Monitor_Name {
            get {
                return ResourceManager.GetString("Tool_Monitor_Name", resourceCulture);
            }
        }
        
        internal static string Trend_Approaching {
            get {
                return ResourceManager.GetString("Trend_Approaching", resourceCulture);
            }
        }
        
        internal static string Trend_Receding {
            get {
                return ResourceManager.GetString("Trend_Receding", resourceCulture);
            }
        }
        
        internal static string Trend_Steady {
            get {
                return ResourceManager.GetString("Trend_Steady", resourceCulture);
            }
        }

        internal static string Unpair_Confirm {
            get {
                return ResourceManager.GetString("Unpair_Confirm", resourceCulture);
            }
        }
        
        internal static string Unpair_Done {
            get {
                return ResourceManager.GetString("Unpair_Done", resourceCulture);
            }
        }
        
        internal static string Unpair_Failed {
            get {
                return ResourceManager.GetString("Unpair_Failed", resourceCulture);
            }
        }

        internal static string View_Devices {
            get {
                return ResourceManager.GetString("View_Devices", resourceCulture);
            }
        }
        
        internal static string View_Filter {
            get {
                return ResourceManager.GetString("View_Filter", resourceCulture);
            }
        }
        
        internal static string View_FilterLabel {
            get {
                return ResourceManager.GetString("View_FilterLabel", resourceCulture);
            }
        }
        
        internal static string View_List {
            get {
                return ResourceManager.GetString("View_List", resourceCulture);
            }
        }
        
        internal static string View_Monitor {
            get {
                return ResourceManager.GetString("View_Monitor", resourceCulture);
            }
        }

        internal static string View_NamedOnly {
            get {
                return ResourceManager.GetString("View_NamedOnly", resourceCulture);
            }
        }

        internal static string View_Pause {
            get {
                return ResourceManager.GetString("View_Pause", resourceCulture);
            }
        }
        
        internal static string View_Radar {
            get {
                return ResourceManager.GetString("View_Radar", resourceCulture);
            }
        }
        
        internal static string View_Refresh {
            get {
                return ResourceManager.GetString("View_Refresh", resourceCulture);
            }
        }
        
        internal static string View_Resume {
            get {
                return ResourceManager.GetString("View_Resume", resourceCulture);
            }
        }
        
        internal static string View_Search {
            get {
                return ResourceManager.GetString("View_Search", resourceCulture);
            }
        }

        internal static string View_SearchStop {
            get {
                return ResourceManager.GetString("View_SearchStop", resourceCulture);
            }
        }

        internal static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
    }
}
