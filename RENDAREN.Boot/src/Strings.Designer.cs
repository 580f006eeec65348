namespace RENDAREN.Boot;


[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
internal class Strings {

    private static global::System.Resources.ResourceManager resourceMan;

    private static global::System.Globalization.CultureInfo resourceCulture;

    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Strings() {
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
        get {
            if (object.ReferenceEquals(resourceMan, null)) {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("RENDAREN.Boot.Strings", typeof(Strings).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }
    }

    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
        get {
            return resourceCulture;
        }
        set {
            resourceCulture = value;
        }
    }

    internal static string Action_AddToFirmware {
        get {
            return ResourceManager.GetString("Action_AddToFirmware", resourceCulture);
        }
    }

    internal static string Action_AddToMenu {
        get {
            return ResourceManager.GetString("Action_AddToMenu", resourceCulture);
        }
    }

    internal static string Action_AddToTools {
        get {
            return ResourceManager.GetString("Action_AddToTools", resourceCulture);
        }
    }

    internal static string Action_Copy {
        get {
            return ResourceManager.GetString("Action_Copy", resourceCulture);
        }
    }

    internal static string Action_Delete {
        get {
            return ResourceManager.GetString("Action_Delete", resourceCulture);
        }
    }

    internal static string Action_Down {
        get {
            return ResourceManager.GetString("Action_Down", resourceCulture);
        }
    }

    internal static string Action_FirmwareOnce {
        get {
            return ResourceManager.GetString("Action_FirmwareOnce", resourceCulture);
        }
    }

    internal static string Action_Once {
        get {
            return ResourceManager.GetString("Action_Once", resourceCulture);
        }
    }

    internal static string Action_RemoveFromFirmware {
        get {
            return ResourceManager.GetString("Action_RemoveFromFirmware", resourceCulture);
        }
    }

    internal static string Action_RemoveFromMenu {
        get {
            return ResourceManager.GetString("Action_RemoveFromMenu", resourceCulture);
        }
    }

    internal static string Action_RemoveFromTools {
        get {
            return ResourceManager.GetString("Action_RemoveFromTools", resourceCulture);
        }
    }

    internal static string Action_SetDefault {
        get {
            return ResourceManager.GetString("Action_SetDefault", resourceCulture);
        }
    }

    internal static string Action_Up {
        get {
            return ResourceManager.GetString("Action_Up", resourceCulture);
        }
    }

    internal static string Admin_Elevate {
        get {
            return ResourceManager.GetString("Admin_Elevate", resourceCulture);
        }
    }

    internal static string Admin_Summary {
        get {
            return ResourceManager.GetString("Admin_Summary", resourceCulture);
        }
    }

    internal static string Admin_Text {
        get {
            return ResourceManager.GetString("Admin_Text", resourceCulture);
        }
    }

    internal static string Admin_Title {
        get {
            return ResourceManager.GetString("Admin_Title", resourceCulture);
        }
    }

    internal static string Apply_BackingUp {
        get {
            return ResourceManager.GetString("Apply_BackingUp", resourceCulture);
        }
    }

    internal static string Apply_BackupAt {
        get {
            return ResourceManager.GetString("Apply_BackupAt", resourceCulture);
        }
    }

    internal static string Apply_BackupFailed {
        get {
            return ResourceManager.GetString("Apply_BackupFailed", resourceCulture);
        }
    }

    internal static string Apply_Busy {
        get {
            return ResourceManager.GetString("Apply_Busy", resourceCulture);
        }
    }

    internal static string Apply_Cancel {
        get {
            return ResourceManager.GetString("Apply_Cancel", resourceCulture);
        }
    }

    internal static string Apply_Done {
        get {
            return ResourceManager.GetString("Apply_Done", resourceCulture);
        }
    }

    internal static string Apply_FailedAt {
        get {
            return ResourceManager.GetString("Apply_FailedAt", resourceCulture);
        }
    }

    internal static string Apply_Intro {
        get {
            return ResourceManager.GetString("Apply_Intro", resourceCulture);
        }
    }

    internal static string Apply_RestoreAsk {
        get {
            return ResourceManager.GetString("Apply_RestoreAsk", resourceCulture);
        }
    }

    internal static string Apply_Risky {
        get {
            return ResourceManager.GetString("Apply_Risky", resourceCulture);
        }
    }

    internal static string Apply_Title {
        get {
            return ResourceManager.GetString("Apply_Title", resourceCulture);
        }
    }

    internal static string Apply_Writing {
        get {
            return ResourceManager.GetString("Apply_Writing", resourceCulture);
        }
    }

    internal static string Backup_AllFiles {
        get {
            return ResourceManager.GetString("Backup_AllFiles", resourceCulture);
        }
    }

    internal static string Backup_Filter {
        get {
            return ResourceManager.GetString("Backup_Filter", resourceCulture);
        }
    }

    internal static string Backup_OpenFolder {
        get {
            return ResourceManager.GetString("Backup_OpenFolder", resourceCulture);
        }
    }

    internal static string Backup_Restore {
        get {
            return ResourceManager.GetString("Backup_Restore", resourceCulture);
        }
    }

    internal static string Backup_RestoreConfirm {
        get {
            return ResourceManager.GetString("Backup_RestoreConfirm", resourceCulture);
        }
    }

    internal static string Backup_Restored {
        get {
            return ResourceManager.GetString("Backup_Restored", resourceCulture);
        }
    }

    internal static string Backup_RestoreFailed {
        get {
            return ResourceManager.GetString("Backup_RestoreFailed", resourceCulture);
        }
    }

    internal static string Backup_Save {
        get {
            return ResourceManager.GetString("Backup_Save", resourceCulture);
        }
    }

    internal static string Backup_Saved {
        get {
            return ResourceManager.GetString("Backup_Saved", resourceCulture);
        }
    }

    internal static string Backup_SaveFailed {
        get {
            return ResourceManager.GetString("Backup_SaveFailed", resourceCulture);
        }
    }

    internal static string Backup_Title {
        get {
            return ResourceManager.GetString("Backup_Title", resourceCulture);
        }
    }

    internal static string Badge_Current {
        get {
            return ResourceManager.GetString("Badge_Current", resourceCulture);
        }
    }

    internal static string Badge_Default {
        get {
            return ResourceManager.GetString("Badge_Default", resourceCulture);
        }
    }

    internal static string Badge_Once {
        get {
            return ResourceManager.GetString("Badge_Once", resourceCulture);
        }
    }

    internal static string Change_Copy {
        get {
            return ResourceManager.GetString("Change_Copy", resourceCulture);
        }
    }

    internal static string Change_Create {
        get {
            return ResourceManager.GetString("Change_Create", resourceCulture);
        }
    }

    internal static string Change_Delete {
        get {
            return ResourceManager.GetString("Change_Delete", resourceCulture);
        }
    }

    internal static string Change_Remove {
        get {
            return ResourceManager.GetString("Change_Remove", resourceCulture);
        }
    }

    internal static string Change_Set {
        get {
            return ResourceManager.GetString("Change_Set", resourceCulture);
        }
    }

    internal static string Choice_DisplayAllFailures {
        get {
            return ResourceManager.GetString("Choice_DisplayAllFailures", resourceCulture);
        }
    }

    internal static string Choice_HypervisorAuto {
        get {
            return ResourceManager.GetString("Choice_HypervisorAuto", resourceCulture);
        }
    }

    internal static string Choice_HypervisorOff {
        get {
            return ResourceManager.GetString("Choice_HypervisorOff", resourceCulture);
        }
    }

    internal static string Choice_IgnoreAllFailures {
        get {
            return ResourceManager.GetString("Choice_IgnoreAllFailures", resourceCulture);
        }
    }

    internal static string Choice_IgnoreBootFailures {
        get {
            return ResourceManager.GetString("Choice_IgnoreBootFailures", resourceCulture);
        }
    }

    internal static string Choice_IgnoreShutdownFailures {
        get {
            return ResourceManager.GetString("Choice_IgnoreShutdownFailures", resourceCulture);
        }
    }

    internal static string Choice_MenuLegacy {
        get {
            return ResourceManager.GetString("Choice_MenuLegacy", resourceCulture);
        }
    }

    internal static string Choice_MenuStandard {
        get {
            return ResourceManager.GetString("Choice_MenuStandard", resourceCulture);
        }
    }

    internal static string Choice_NoOnce {
        get {
            return ResourceManager.GetString("Choice_NoOnce", resourceCulture);
        }
    }

    internal static string Choice_NxAlwaysOff {
        get {
            return ResourceManager.GetString("Choice_NxAlwaysOff", resourceCulture);
        }
    }

    internal static string Choice_NxAlwaysOn {
        get {
            return ResourceManager.GetString("Choice_NxAlwaysOn", resourceCulture);
        }
    }

    internal static string Choice_NxOptIn {
        get {
            return ResourceManager.GetString("Choice_NxOptIn", resourceCulture);
        }
    }

    internal static string Choice_NxOptOut {
        get {
            return ResourceManager.GetString("Choice_NxOptOut", resourceCulture);
        }
    }

    internal static string Choice_WindowsDefault {
        get {
            return ResourceManager.GetString("Choice_WindowsDefault", resourceCulture);
        }
    }

    internal static string Cli_NeedsAdmin {
        get {
            return ResourceManager.GetString("Cli_NeedsAdmin", resourceCulture);
        }
    }

    internal static string Cli_Store {
        get {
            return ResourceManager.GetString("Cli_Store", resourceCulture);
        }
    }

    internal static string Commands_Intro {
        get {
            return ResourceManager.GetString("Commands_Intro", resourceCulture);
        }
    }

    internal static string Commands_Title {
        get {
            return ResourceManager.GetString("Commands_Title", resourceCulture);
        }
    }

    internal static string Copy_DefaultName {
        get {
            return ResourceManager.GetString("Copy_DefaultName", resourceCulture);
        }
    }

    internal static string Copy_Label {
        get {
            return ResourceManager.GetString("Copy_Label", resourceCulture);
        }
    }

    internal static string Copy_NotApplied {
        get {
            return ResourceManager.GetString("Copy_NotApplied", resourceCulture);
        }
    }

    internal static string Copy_Placeholder {
        get {
            return ResourceManager.GetString("Copy_Placeholder", resourceCulture);
        }
    }

    internal static string Copy_Title {
        get {
            return ResourceManager.GetString("Copy_Title", resourceCulture);
        }
    }

    internal static string Delete_Confirm {
        get {
            return ResourceManager.GetString("Delete_Confirm", resourceCulture);
        }
    }

    internal static string Delete_Current {
        get {
            return ResourceManager.GetString("Delete_Current", resourceCulture);
        }
    }

    internal static string Delete_System {
        get {
            return ResourceManager.GetString("Delete_System", resourceCulture);
        }
    }

    internal static string Delete_Title {
        get {
            return ResourceManager.GetString("Delete_Title", resourceCulture);
        }
    }

    internal static string Device_Qualified {
        get {
            return ResourceManager.GetString("Device_Qualified", resourceCulture);
        }
    }

    internal static string Device_SystemPartition {
        get {
            return ResourceManager.GetString("Device_SystemPartition", resourceCulture);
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

    internal static string Diagnostics_SaveTitle {
        get {
            return ResourceManager.GetString("Diagnostics_SaveTitle", resourceCulture);
        }
    }

    internal static string Diff_CompareRead {
        get {
            return ResourceManager.GetString("Diff_CompareRead", resourceCulture);
        }
    }

    internal static string Diff_CompareWith {
        get {
            return ResourceManager.GetString("Diff_CompareWith", resourceCulture);
        }
    }

    internal static string Diff_Copy {
        get {
            return ResourceManager.GetString("Diff_Copy", resourceCulture);
        }
    }

    internal static string Diff_DeleteConfirm {
        get {
            return ResourceManager.GetString("Diff_DeleteConfirm", resourceCulture);
        }
    }

    internal static string Diff_Element {
        get {
            return ResourceManager.GetString("Diff_Element", resourceCulture);
        }
    }

    internal static string Diff_Entry {
        get {
            return ResourceManager.GetString("Diff_Entry", resourceCulture);
        }
    }

    internal static string Diff_Filter {
        get {
            return ResourceManager.GetString("Diff_Filter", resourceCulture);
        }
    }

    internal static string Diff_Header {
        get {
            return ResourceManager.GetString("Diff_Header", resourceCulture);
        }
    }

    internal static string Diff_Here {
        get {
            return ResourceManager.GetString("Diff_Here", resourceCulture);
        }
    }

    internal static string Diff_HereLabel {
        get {
            return ResourceManager.GetString("Diff_HereLabel", resourceCulture);
        }
    }

    internal static string Diff_None {
        get {
            return ResourceManager.GetString("Diff_None", resourceCulture);
        }
    }

    internal static string Diff_OnlyHere {
        get {
            return ResourceManager.GetString("Diff_OnlyHere", resourceCulture);
        }
    }

    internal static string Diff_OnlyThere {
        get {
            return ResourceManager.GetString("Diff_OnlyThere", resourceCulture);
        }
    }

    internal static string Diff_ReadFailed {
        get {
            return ResourceManager.GetString("Diff_ReadFailed", resourceCulture);
        }
    }

    internal static string Diff_ReadLabel {
        get {
            return ResourceManager.GetString("Diff_ReadLabel", resourceCulture);
        }
    }

    internal static string Diff_ReportTitle {
        get {
            return ResourceManager.GetString("Diff_ReportTitle", resourceCulture);
        }
    }

    internal static string Diff_Restore {
        get {
            return ResourceManager.GetString("Diff_Restore", resourceCulture);
        }
    }

    internal static string Diff_Restored {
        get {
            return ResourceManager.GetString("Diff_Restored", resourceCulture);
        }
    }

    internal static string Diff_RestoreHint {
        get {
            return ResourceManager.GetString("Diff_RestoreHint", resourceCulture);
        }
    }

    internal static string Diff_There {
        get {
            return ResourceManager.GetString("Diff_There", resourceCulture);
        }
    }

    internal static string Diff_Title {
        get {
            return ResourceManager.GetString("Diff_Title", resourceCulture);
        }
    }

    internal static string Editor_NothingToEdit {
        get {
            return ResourceManager.GetString("Editor_NothingToEdit", resourceCulture);
        }
    }

    internal static string Elements_From {
        get {
            return ResourceManager.GetString("Elements_From", resourceCulture);
        }
    }

    internal static string Elements_Own {
        get {
            return ResourceManager.GetString("Elements_Own", resourceCulture);
        }
    }

    internal static string Finding_BootSequence {
        get {
            return ResourceManager.GetString("Finding_BootSequence", resourceCulture);
        }
    }

    internal static string Finding_BootSequenceMissing {
        get {
            return ResourceManager.GetString("Finding_BootSequenceMissing", resourceCulture);
        }
    }

    internal static string Finding_Current {
        get {
            return ResourceManager.GetString("Finding_Current", resourceCulture);
        }
    }

    internal static string Finding_Debug {
        get {
            return ResourceManager.GetString("Finding_Debug", resourceCulture);
        }
    }

    internal static string Finding_DefaultMissing {
        get {
            return ResourceManager.GetString("Finding_DefaultMissing", resourceCulture);
        }
    }

    internal static string Finding_DefaultNotInMenu {
        get {
            return ResourceManager.GetString("Finding_DefaultNotInMenu", resourceCulture);
        }
    }

    internal static string Finding_FileMissing {
        get {
            return ResourceManager.GetString("Finding_FileMissing", resourceCulture);
        }
    }

    internal static string Finding_FirmwareFirst {
        get {
            return ResourceManager.GetString("Finding_FirmwareFirst", resourceCulture);
        }
    }

    internal static string Finding_FirmwareNoBootMgr {
        get {
            return ResourceManager.GetString("Finding_FirmwareNoBootMgr", resourceCulture);
        }
    }

    internal static string Finding_FirmwareOnce {
        get {
            return ResourceManager.GetString("Finding_FirmwareOnce", resourceCulture);
        }
    }

    internal static string Finding_FwBootMgrMissing {
        get {
            return ResourceManager.GetString("Finding_FwBootMgrMissing", resourceCulture);
        }
    }

    internal static string Finding_HypervisorOff {
        get {
            return ResourceManager.GetString("Finding_HypervisorOff", resourceCulture);
        }
    }

    internal static string Finding_IgnoreAllFailures {
        get {
            return ResourceManager.GetString("Finding_IgnoreAllFailures", resourceCulture);
        }
    }

    internal static string Finding_ImageMissing {
        get {
            return ResourceManager.GetString("Finding_ImageMissing", resourceCulture);
        }
    }

    internal static string Finding_MaxMemory {
        get {
            return ResourceManager.GetString("Finding_MaxMemory", resourceCulture);
        }
    }

    internal static string Finding_NoDefault {
        get {
            return ResourceManager.GetString("Finding_NoDefault", resourceCulture);
        }
    }

    internal static string Finding_NoIntegrityChecks {
        get {
            return ResourceManager.GetString("Finding_NoIntegrityChecks", resourceCulture);
        }
    }

    internal static string Finding_NoRecovery {
        get {
            return ResourceManager.GetString("Finding_NoRecovery", resourceCulture);
        }
    }

    internal static string Finding_NotInMenu {
        get {
            return ResourceManager.GetString("Finding_NotInMenu", resourceCulture);
        }
    }

    internal static string Finding_NumProc {
        get {
            return ResourceManager.GetString("Finding_NumProc", resourceCulture);
        }
    }

    internal static string Finding_OptionsMissing {
        get {
            return ResourceManager.GetString("Finding_OptionsMissing", resourceCulture);
        }
    }

    internal static string Finding_OrderMissing {
        get {
            return ResourceManager.GetString("Finding_OrderMissing", resourceCulture);
        }
    }

    internal static string Finding_PartitionMissing {
        get {
            return ResourceManager.GetString("Finding_PartitionMissing", resourceCulture);
        }
    }

    internal static string Finding_RamdiskNoOptions {
        get {
            return ResourceManager.GetString("Finding_RamdiskNoOptions", resourceCulture);
        }
    }

    internal static string Finding_RecoveryDisabled {
        get {
            return ResourceManager.GetString("Finding_RecoveryDisabled", resourceCulture);
        }
    }

    internal static string Finding_RecoveryMissing {
        get {
            return ResourceManager.GetString("Finding_RecoveryMissing", resourceCulture);
        }
    }

    internal static string Finding_RemoveMemory {
        get {
            return ResourceManager.GetString("Finding_RemoveMemory", resourceCulture);
        }
    }

    internal static string Finding_ResumeMissing {
        get {
            return ResourceManager.GetString("Finding_ResumeMissing", resourceCulture);
        }
    }

    internal static string Finding_SafeBoot {
        get {
            return ResourceManager.GetString("Finding_SafeBoot", resourceCulture);
        }
    }

    internal static string Finding_SdiMissing {
        get {
            return ResourceManager.GetString("Finding_SdiMissing", resourceCulture);
        }
    }

    internal static string Finding_SingleEntry {
        get {
            return ResourceManager.GetString("Finding_SingleEntry", resourceCulture);
        }
    }

    internal static string Finding_Source {
        get {
            return ResourceManager.GetString("Finding_Source", resourceCulture);
        }
    }

    internal static string Finding_TestSigning {
        get {
            return ResourceManager.GetString("Finding_TestSigning", resourceCulture);
        }
    }

    internal static string Finding_TimeoutZero {
        get {
            return ResourceManager.GetString("Finding_TimeoutZero", resourceCulture);
        }
    }

    internal static string Finding_WinPe {
        get {
            return ResourceManager.GetString("Finding_WinPe", resourceCulture);
        }
    }

    internal static string Group_Firmware {
        get {
            return ResourceManager.GetString("Group_Firmware", resourceCulture);
        }
    }

    internal static string Group_Inherited {
        get {
            return ResourceManager.GetString("Group_Inherited", resourceCulture);
        }
    }

    internal static string Group_Managers {
        get {
            return ResourceManager.GetString("Group_Managers", resourceCulture);
        }
    }

    internal static string Group_Menu {
        get {
            return ResourceManager.GetString("Group_Menu", resourceCulture);
        }
    }

    internal static string Group_Other {
        get {
            return ResourceManager.GetString("Group_Other", resourceCulture);
        }
    }

    internal static string Group_OtherApplications {
        get {
            return ResourceManager.GetString("Group_OtherApplications", resourceCulture);
        }
    }

    internal static string Group_OtherLoaders {
        get {
            return ResourceManager.GetString("Group_OtherLoaders", resourceCulture);
        }
    }

    internal static string Group_Tools {
        get {
            return ResourceManager.GetString("Group_Tools", resourceCulture);
        }
    }

    internal static string Hint_AdvancedOptions {
        get {
            return ResourceManager.GetString("Hint_AdvancedOptions", resourceCulture);
        }
    }

    internal static string Hint_BootLog {
        get {
            return ResourceManager.GetString("Hint_BootLog", resourceCulture);
        }
    }

    internal static string Hint_BootSequence {
        get {
            return ResourceManager.GetString("Hint_BootSequence", resourceCulture);
        }
    }

    internal static string Hint_BootStatus {
        get {
            return ResourceManager.GetString("Hint_BootStatus", resourceCulture);
        }
    }

    internal static string Hint_Debug {
        get {
            return ResourceManager.GetString("Hint_Debug", resourceCulture);
        }
    }

    internal static string Hint_DisplayBootMenu {
        get {
            return ResourceManager.GetString("Hint_DisplayBootMenu", resourceCulture);
        }
    }

    internal static string Hint_EfiPath {
        get {
            return ResourceManager.GetString("Hint_EfiPath", resourceCulture);
        }
    }

    internal static string Hint_FirmwareBootSequence {
        get {
            return ResourceManager.GetString("Hint_FirmwareBootSequence", resourceCulture);
        }
    }

    internal static string Hint_Hypervisor {
        get {
            return ResourceManager.GetString("Hint_Hypervisor", resourceCulture);
        }
    }

    internal static string Hint_MaxMemory {
        get {
            return ResourceManager.GetString("Hint_MaxMemory", resourceCulture);
        }
    }

    internal static string Hint_MenuStyle {
        get {
            return ResourceManager.GetString("Hint_MenuStyle", resourceCulture);
        }
    }

    internal static string Hint_NoIntegrityChecks {
        get {
            return ResourceManager.GetString("Hint_NoIntegrityChecks", resourceCulture);
        }
    }

    internal static string Hint_NumProc {
        get {
            return ResourceManager.GetString("Hint_NumProc", resourceCulture);
        }
    }

    internal static string Hint_Nx {
        get {
            return ResourceManager.GetString("Hint_Nx", resourceCulture);
        }
    }

    internal static string Hint_Recovery {
        get {
            return ResourceManager.GetString("Hint_Recovery", resourceCulture);
        }
    }

    internal static string Hint_SafeBoot {
        get {
            return ResourceManager.GetString("Hint_SafeBoot", resourceCulture);
        }
    }

    internal static string Hint_TestSigning {
        get {
            return ResourceManager.GetString("Hint_TestSigning", resourceCulture);
        }
    }

    internal static string Hint_Timeout {
        get {
            return ResourceManager.GetString("Hint_Timeout", resourceCulture);
        }
    }

    internal static string Kind_BootManager {
        get {
            return ResourceManager.GetString("Kind_BootManager", resourceCulture);
        }
    }

    internal static string Kind_BootSector {
        get {
            return ResourceManager.GetString("Kind_BootSector", resourceCulture);
        }
    }

    internal static string Kind_DeviceOptions {
        get {
            return ResourceManager.GetString("Kind_DeviceOptions", resourceCulture);
        }
    }

    internal static string Kind_EfiApplication {
        get {
            return ResourceManager.GetString("Kind_EfiApplication", resourceCulture);
        }
    }

    internal static string Kind_FirmwareApplication {
        get {
            return ResourceManager.GetString("Kind_FirmwareApplication", resourceCulture);
        }
    }

    internal static string Kind_FirmwareBootManager {
        get {
            return ResourceManager.GetString("Kind_FirmwareBootManager", resourceCulture);
        }
    }

    internal static string Kind_Inherited {
        get {
            return ResourceManager.GetString("Kind_Inherited", resourceCulture);
        }
    }

    internal static string Kind_LegacyLoader {
        get {
            return ResourceManager.GetString("Kind_LegacyLoader", resourceCulture);
        }
    }

    internal static string Kind_MemoryDiagnostics {
        get {
            return ResourceManager.GetString("Kind_MemoryDiagnostics", resourceCulture);
        }
    }

    internal static string Kind_OsLoader {
        get {
            return ResourceManager.GetString("Kind_OsLoader", resourceCulture);
        }
    }

    internal static string Kind_Other {
        get {
            return ResourceManager.GetString("Kind_Other", resourceCulture);
        }
    }

    internal static string Kind_Resume {
        get {
            return ResourceManager.GetString("Kind_Resume", resourceCulture);
        }
    }

    internal static string Menu_Copy {
        get {
            return ResourceManager.GetString("Menu_Copy", resourceCulture);
        }
    }

    internal static string Menu_CopyId {
        get {
            return ResourceManager.GetString("Menu_CopyId", resourceCulture);
        }
    }

    internal static string Menu_CopyPath {
        get {
            return ResourceManager.GetString("Menu_CopyPath", resourceCulture);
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

    internal static string NewEntry_Add {
        get {
            return ResourceManager.GetString("NewEntry_Add", resourceCulture);
        }
    }

    internal static string NewEntry_Browse {
        get {
            return ResourceManager.GetString("NewEntry_Browse", resourceCulture);
        }
    }

    internal static string NewEntry_Efi {
        get {
            return ResourceManager.GetString("NewEntry_Efi", resourceCulture);
        }
    }

    internal static string NewEntry_EfiFile {
        get {
            return ResourceManager.GetString("NewEntry_EfiFile", resourceCulture);
        }
    }

    internal static string NewEntry_EfiNote {
        get {
            return ResourceManager.GetString("NewEntry_EfiNote", resourceCulture);
        }
    }

    internal static string NewEntry_Existing {
        get {
            return ResourceManager.GetString("NewEntry_Existing", resourceCulture);
        }
    }

    internal static string NewEntry_InvalidEfi {
        get {
            return ResourceManager.GetString("NewEntry_InvalidEfi", resourceCulture);
        }
    }

    internal static string NewEntry_InvalidVhd {
        get {
            return ResourceManager.GetString("NewEntry_InvalidVhd", resourceCulture);
        }
    }

    internal static string NewEntry_MakeDefault {
        get {
            return ResourceManager.GetString("NewEntry_MakeDefault", resourceCulture);
        }
    }

    internal static string NewEntry_Name {
        get {
            return ResourceManager.GetString("NewEntry_Name", resourceCulture);
        }
    }

    internal static string NewEntry_NameMissing {
        get {
            return ResourceManager.GetString("NewEntry_NameMissing", resourceCulture);
        }
    }

    internal static string NewEntry_NoVolumes {
        get {
            return ResourceManager.GetString("NewEntry_NoVolumes", resourceCulture);
        }
    }

    internal static string NewEntry_Title {
        get {
            return ResourceManager.GetString("NewEntry_Title", resourceCulture);
        }
    }

    internal static string NewEntry_Vhd {
        get {
            return ResourceManager.GetString("NewEntry_Vhd", resourceCulture);
        }
    }

    internal static string NewEntry_VhdFile {
        get {
            return ResourceManager.GetString("NewEntry_VhdFile", resourceCulture);
        }
    }

    internal static string NewEntry_VhdFilter {
        get {
            return ResourceManager.GetString("NewEntry_VhdFilter", resourceCulture);
        }
    }

    internal static string NewEntry_VhdNote {
        get {
            return ResourceManager.GetString("NewEntry_VhdNote", resourceCulture);
        }
    }

    internal static string NewEntry_Volume {
        get {
            return ResourceManager.GetString("NewEntry_Volume", resourceCulture);
        }
    }

    internal static string NewEntry_Windows {
        get {
            return ResourceManager.GetString("NewEntry_Windows", resourceCulture);
        }
    }

    internal static string NewEntry_WindowsNote {
        get {
            return ResourceManager.GetString("NewEntry_WindowsNote", resourceCulture);
        }
    }

    internal static string No {
        get {
            return ResourceManager.GetString("No", resourceCulture);
        }
    }

    internal static string Open_Failed {
        get {
            return ResourceManager.GetString("Open_Failed", resourceCulture);
        }
    }

    internal static string Open_File {
        get {
            return ResourceManager.GetString("Open_File", resourceCulture);
        }
    }

    internal static string Open_Find {
        get {
            return ResourceManager.GetString("Open_Find", resourceCulture);
        }
    }

    internal static string Open_FindIntro {
        get {
            return ResourceManager.GetString("Open_FindIntro", resourceCulture);
        }
    }

    internal static string Open_FindNone {
        get {
            return ResourceManager.GetString("Open_FindNone", resourceCulture);
        }
    }

    internal static string Open_FindTitle {
        get {
            return ResourceManager.GetString("Open_FindTitle", resourceCulture);
        }
    }

    internal static string Open_Open {
        get {
            return ResourceManager.GetString("Open_Open", resourceCulture);
        }
    }

    internal static string Open_System {
        get {
            return ResourceManager.GetString("Open_System", resourceCulture);
        }
    }

    internal static string Open_ThisComputer {
        get {
            return ResourceManager.GetString("Open_ThisComputer", resourceCulture);
        }
    }

    internal static string Path_Bios {
        get {
            return ResourceManager.GetString("Path_Bios", resourceCulture);
        }
    }

    internal static string Path_BiosDetail {
        get {
            return ResourceManager.GetString("Path_BiosDetail", resourceCulture);
        }
    }

    internal static string Path_BiosEdge {
        get {
            return ResourceManager.GetString("Path_BiosEdge", resourceCulture);
        }
    }

    internal static string Path_DefaultMissing {
        get {
            return ResourceManager.GetString("Path_DefaultMissing", resourceCulture);
        }
    }

    internal static string Path_ExplainNext {
        get {
            return ResourceManager.GetString("Path_ExplainNext", resourceCulture);
        }
    }

    internal static string Path_ExplainTitle {
        get {
            return ResourceManager.GetString("Path_ExplainTitle", resourceCulture);
        }
    }

    internal static string Path_FirmwareFirst {
        get {
            return ResourceManager.GetString("Path_FirmwareFirst", resourceCulture);
        }
    }

    internal static string Path_FirmwareMissing {
        get {
            return ResourceManager.GetString("Path_FirmwareMissing", resourceCulture);
        }
    }

    internal static string Path_FirmwareMissingDetail {
        get {
            return ResourceManager.GetString("Path_FirmwareMissingDetail", resourceCulture);
        }
    }

    internal static string Path_FirmwareNth {
        get {
            return ResourceManager.GetString("Path_FirmwareNth", resourceCulture);
        }
    }

    internal static string Path_FirmwareOnce {
        get {
            return ResourceManager.GetString("Path_FirmwareOnce", resourceCulture);
        }
    }

    internal static string Path_FirmwareOnceOther {
        get {
            return ResourceManager.GetString("Path_FirmwareOnceOther", resourceCulture);
        }
    }

    internal static string Path_FirmwareUnresolved {
        get {
            return ResourceManager.GetString("Path_FirmwareUnresolved", resourceCulture);
        }
    }

    internal static string Path_FwBootMgrMissing {
        get {
            return ResourceManager.GetString("Path_FwBootMgrMissing", resourceCulture);
        }
    }

    internal static string Path_FwBootMgrMissingDetail {
        get {
            return ResourceManager.GetString("Path_FwBootMgrMissingDetail", resourceCulture);
        }
    }

    internal static string Path_IfFirmwareStartsIt {
        get {
            return ResourceManager.GetString("Path_IfFirmwareStartsIt", resourceCulture);
        }
    }

    internal static string Path_InImage {
        get {
            return ResourceManager.GetString("Path_InImage", resourceCulture);
        }
    }

    internal static string Path_Kernel {
        get {
            return ResourceManager.GetString("Path_Kernel", resourceCulture);
        }
    }

    internal static string Path_MenuDetail {
        get {
            return ResourceManager.GetString("Path_MenuDetail", resourceCulture);
        }
    }

    internal static string Path_MenuThenDefault {
        get {
            return ResourceManager.GetString("Path_MenuThenDefault", resourceCulture);
        }
    }

    internal static string Path_MissingDetail {
        get {
            return ResourceManager.GetString("Path_MissingDetail", resourceCulture);
        }
    }

    internal static string Path_NoDefault {
        get {
            return ResourceManager.GetString("Path_NoDefault", resourceCulture);
        }
    }

    internal static string Path_NoRamdiskOptions {
        get {
            return ResourceManager.GetString("Path_NoRamdiskOptions", resourceCulture);
        }
    }

    internal static string Path_NoRamdiskOptionsDetail {
        get {
            return ResourceManager.GetString("Path_NoRamdiskOptionsDetail", resourceCulture);
        }
    }

    internal static string Path_NoRecovery {
        get {
            return ResourceManager.GetString("Path_NoRecovery", resourceCulture);
        }
    }

    internal static string Path_NoRecoveryDetail {
        get {
            return ResourceManager.GetString("Path_NoRecoveryDetail", resourceCulture);
        }
    }

    internal static string Path_NoWait {
        get {
            return ResourceManager.GetString("Path_NoWait", resourceCulture);
        }
    }

    internal static string Path_OfflineFirmwareDetail {
        get {
            return ResourceManager.GetString("Path_OfflineFirmwareDetail", resourceCulture);
        }
    }

    internal static string Path_OfflineFirmwareEdge {
        get {
            return ResourceManager.GetString("Path_OfflineFirmwareEdge", resourceCulture);
        }
    }

    internal static string Path_Once {
        get {
            return ResourceManager.GetString("Path_Once", resourceCulture);
        }
    }

    internal static string Path_RamdiskImage {
        get {
            return ResourceManager.GetString("Path_RamdiskImage", resourceCulture);
        }
    }

    internal static string Path_RamdiskOptions {
        get {
            return ResourceManager.GetString("Path_RamdiskOptions", resourceCulture);
        }
    }

    internal static string Path_ReadsBcdFrom {
        get {
            return ResourceManager.GetString("Path_ReadsBcdFrom", resourceCulture);
        }
    }

    internal static string Path_RecoveryEdge {
        get {
            return ResourceManager.GetString("Path_RecoveryEdge", resourceCulture);
        }
    }

    internal static string Path_RecoveryOff {
        get {
            return ResourceManager.GetString("Path_RecoveryOff", resourceCulture);
        }
    }

    internal static string Path_ResumeDetail {
        get {
            return ResourceManager.GetString("Path_ResumeDetail", resourceCulture);
        }
    }

    internal static string Path_ResumeEdge {
        get {
            return ResourceManager.GetString("Path_ResumeEdge", resourceCulture);
        }
    }

    internal static string Path_Sdi {
        get {
            return ResourceManager.GetString("Path_Sdi", resourceCulture);
        }
    }

    internal static string Path_ShowNext {
        get {
            return ResourceManager.GetString("Path_ShowNext", resourceCulture);
        }
    }

    internal static string Path_ShowUsual {
        get {
            return ResourceManager.GetString("Path_ShowUsual", resourceCulture);
        }
    }

    internal static string Path_Single {
        get {
            return ResourceManager.GetString("Path_Single", resourceCulture);
        }
    }

    internal static string Path_StartsFromImage {
        get {
            return ResourceManager.GetString("Path_StartsFromImage", resourceCulture);
        }
    }

    internal static string Path_StartsProgram {
        get {
            return ResourceManager.GetString("Path_StartsProgram", resourceCulture);
        }
    }

    internal static string Path_TriedFirst {
        get {
            return ResourceManager.GetString("Path_TriedFirst", resourceCulture);
        }
    }

    internal static string Path_TriedFirstDetail {
        get {
            return ResourceManager.GetString("Path_TriedFirstDetail", resourceCulture);
        }
    }

    internal static string Path_Uefi {
        get {
            return ResourceManager.GetString("Path_Uefi", resourceCulture);
        }
    }

    internal static string Path_UefiDetail {
        get {
            return ResourceManager.GetString("Path_UefiDetail", resourceCulture);
        }
    }

    internal static string Pending_Apply {
        get {
            return ResourceManager.GetString("Pending_Apply", resourceCulture);
        }
    }

    internal static string Pending_Commands {
        get {
            return ResourceManager.GetString("Pending_Commands", resourceCulture);
        }
    }

    internal static string Pending_Count {
        get {
            return ResourceManager.GetString("Pending_Count", resourceCulture);
        }
    }

    internal static string Pending_Discard {
        get {
            return ResourceManager.GetString("Pending_Discard", resourceCulture);
        }
    }

    internal static string Pending_DiscardConfirm {
        get {
            return ResourceManager.GetString("Pending_DiscardConfirm", resourceCulture);
        }
    }

    internal static string Pending_Title {
        get {
            return ResourceManager.GetString("Pending_Title", resourceCulture);
        }
    }

    internal static string Preview_ChangeDefaults {
        get {
            return ResourceManager.GetString("Preview_ChangeDefaults", resourceCulture);
        }
    }

    internal static string Preview_ChooseOs {
        get {
            return ResourceManager.GetString("Preview_ChooseOs", resourceCulture);
        }
    }

    internal static string Preview_Countdown {
        get {
            return ResourceManager.GetString("Preview_Countdown", resourceCulture);
        }
    }

    internal static string Preview_FirmwareEmpty {
        get {
            return ResourceManager.GetString("Preview_FirmwareEmpty", resourceCulture);
        }
    }

    internal static string Preview_FirmwareKeys {
        get {
            return ResourceManager.GetString("Preview_FirmwareKeys", resourceCulture);
        }
    }

    internal static string Preview_FirmwareTitle {
        get {
            return ResourceManager.GetString("Preview_FirmwareTitle", resourceCulture);
        }
    }

    internal static string Preview_LegacyChoose {
        get {
            return ResourceManager.GetString("Preview_LegacyChoose", resourceCulture);
        }
    }

    internal static string Preview_LegacyF8 {
        get {
            return ResourceManager.GetString("Preview_LegacyF8", resourceCulture);
        }
    }

    internal static string Preview_LegacyFooter {
        get {
            return ResourceManager.GetString("Preview_LegacyFooter", resourceCulture);
        }
    }

    internal static string Preview_LegacyKeys {
        get {
            return ResourceManager.GetString("Preview_LegacyKeys", resourceCulture);
        }
    }

    internal static string Preview_NoWait {
        get {
            return ResourceManager.GetString("Preview_NoWait", resourceCulture);
        }
    }

    internal static string Preview_OnVolume {
        get {
            return ResourceManager.GetString("Preview_OnVolume", resourceCulture);
        }
    }

    internal static string Preview_Tools {
        get {
            return ResourceManager.GetString("Preview_Tools", resourceCulture);
        }
    }

    internal static string Prompt_Ok {
        get {
            return ResourceManager.GetString("Prompt_Ok", resourceCulture);
        }
    }

    internal static string Read_Failed {
        get {
            return ResourceManager.GetString("Read_Failed", resourceCulture);
        }
    }

    internal static string Read_Reading {
        get {
            return ResourceManager.GetString("Read_Reading", resourceCulture);
        }
    }

    internal static string Read_Title {
        get {
            return ResourceManager.GetString("Read_Title", resourceCulture);
        }
    }

    internal static string Repair_AddDefaultToMenu {
        get {
            return ResourceManager.GetString("Repair_AddDefaultToMenu", resourceCulture);
        }
    }

    internal static string Repair_AddDefaultToMenuText {
        get {
            return ResourceManager.GetString("Repair_AddDefaultToMenuText", resourceCulture);
        }
    }

    internal static string Repair_BootFiles {
        get {
            return ResourceManager.GetString("Repair_BootFiles", resourceCulture);
        }
    }

    internal static string Repair_BootFilesOfflineText {
        get {
            return ResourceManager.GetString("Repair_BootFilesOfflineText", resourceCulture);
        }
    }

    internal static string Repair_BootFilesText {
        get {
            return ResourceManager.GetString("Repair_BootFilesText", resourceCulture);
        }
    }

    internal static string Repair_ChangesCaption {
        get {
            return ResourceManager.GetString("Repair_ChangesCaption", resourceCulture);
        }
    }

    internal static string Repair_Choose {
        get {
            return ResourceManager.GetString("Repair_Choose", resourceCulture);
        }
    }

    internal static string Repair_ChooseRecovery {
        get {
            return ResourceManager.GetString("Repair_ChooseRecovery", resourceCulture);
        }
    }

    internal static string Repair_ChooseRecoveryText {
        get {
            return ResourceManager.GetString("Repair_ChooseRecoveryText", resourceCulture);
        }
    }

    internal static string Repair_ClearBootSequence {
        get {
            return ResourceManager.GetString("Repair_ClearBootSequence", resourceCulture);
        }
    }

    internal static string Repair_ClearBootSequenceText {
        get {
            return ResourceManager.GetString("Repair_ClearBootSequenceText", resourceCulture);
        }
    }

    internal static string Repair_CommandMark {
        get {
            return ResourceManager.GetString("Repair_CommandMark", resourceCulture);
        }
    }

    internal static string Repair_CommandsCaption {
        get {
            return ResourceManager.GetString("Repair_CommandsCaption", resourceCulture);
        }
    }

    internal static string Repair_Confirm {
        get {
            return ResourceManager.GetString("Repair_Confirm", resourceCulture);
        }
    }

    internal static string Repair_CopyCommand {
        get {
            return ResourceManager.GetString("Repair_CopyCommand", resourceCulture);
        }
    }

    internal static string Repair_DebugOff {
        get {
            return ResourceManager.GetString("Repair_DebugOff", resourceCulture);
        }
    }

    internal static string Repair_DeleteEntry {
        get {
            return ResourceManager.GetString("Repair_DeleteEntry", resourceCulture);
        }
    }

    internal static string Repair_DeleteEntryText {
        get {
            return ResourceManager.GetString("Repair_DeleteEntryText", resourceCulture);
        }
    }

    internal static string Repair_Explanation {
        get {
            return ResourceManager.GetString("Repair_Explanation", resourceCulture);
        }
    }

    internal static string Repair_FirmwareAddBootMgr {
        get {
            return ResourceManager.GetString("Repair_FirmwareAddBootMgr", resourceCulture);
        }
    }

    internal static string Repair_FirmwareAddBootMgrText {
        get {
            return ResourceManager.GetString("Repair_FirmwareAddBootMgrText", resourceCulture);
        }
    }

    internal static string Repair_FirmwareBootMgrFirst {
        get {
            return ResourceManager.GetString("Repair_FirmwareBootMgrFirst", resourceCulture);
        }
    }

    internal static string Repair_FirmwareBootMgrFirstText {
        get {
            return ResourceManager.GetString("Repair_FirmwareBootMgrFirstText", resourceCulture);
        }
    }

    internal static string Repair_FlagOffText {
        get {
            return ResourceManager.GetString("Repair_FlagOffText", resourceCulture);
        }
    }

    internal static string Repair_IntegrityChecksOn {
        get {
            return ResourceManager.GetString("Repair_IntegrityChecksOn", resourceCulture);
        }
    }

    internal static string Repair_MarkPending {
        get {
            return ResourceManager.GetString("Repair_MarkPending", resourceCulture);
        }
    }

    internal static string Repair_NoChanges {
        get {
            return ResourceManager.GetString("Repair_NoChanges", resourceCulture);
        }
    }

    internal static string Repair_NoCommands {
        get {
            return ResourceManager.GetString("Repair_NoCommands", resourceCulture);
        }
    }

    internal static string Repair_Pending {
        get {
            return ResourceManager.GetString("Repair_Pending", resourceCulture);
        }
    }

    internal static string Repair_PendingCount {
        get {
            return ResourceManager.GetString("Repair_PendingCount", resourceCulture);
        }
    }

    internal static string Repair_RebuildRecovery {
        get {
            return ResourceManager.GetString("Repair_RebuildRecovery", resourceCulture);
        }
    }

    internal static string Repair_RebuildRecoveryText {
        get {
            return ResourceManager.GetString("Repair_RebuildRecoveryText", resourceCulture);
        }
    }

    internal static string Repair_RecoveryOn {
        get {
            return ResourceManager.GetString("Repair_RecoveryOn", resourceCulture);
        }
    }

    internal static string Repair_RecoveryOnText {
        get {
            return ResourceManager.GetString("Repair_RecoveryOnText", resourceCulture);
        }
    }

    internal static string Repair_RelinkRecovery {
        get {
            return ResourceManager.GetString("Repair_RelinkRecovery", resourceCulture);
        }
    }

    internal static string Repair_RelinkRecoveryText {
        get {
            return ResourceManager.GetString("Repair_RelinkRecoveryText", resourceCulture);
        }
    }

    internal static string Repair_RemoveDeadReferences {
        get {
            return ResourceManager.GetString("Repair_RemoveDeadReferences", resourceCulture);
        }
    }

    internal static string Repair_RemoveDeadReferencesText {
        get {
            return ResourceManager.GetString("Repair_RemoveDeadReferencesText", resourceCulture);
        }
    }

    internal static string Repair_RemoveLimit {
        get {
            return ResourceManager.GetString("Repair_RemoveLimit", resourceCulture);
        }
    }

    internal static string Repair_RemoveLimitText {
        get {
            return ResourceManager.GetString("Repair_RemoveLimitText", resourceCulture);
        }
    }

    internal static string Repair_RemoveReference {
        get {
            return ResourceManager.GetString("Repair_RemoveReference", resourceCulture);
        }
    }

    internal static string Repair_RemoveResumeText {
        get {
            return ResourceManager.GetString("Repair_RemoveResumeText", resourceCulture);
        }
    }

    internal static string Repair_ReportFailures {
        get {
            return ResourceManager.GetString("Repair_ReportFailures", resourceCulture);
        }
    }

    internal static string Repair_ReportFailuresText {
        get {
            return ResourceManager.GetString("Repair_ReportFailuresText", resourceCulture);
        }
    }

    internal static string Repair_SafeBootOff {
        get {
            return ResourceManager.GetString("Repair_SafeBootOff", resourceCulture);
        }
    }

    internal static string Repair_SafeBootOffText {
        get {
            return ResourceManager.GetString("Repair_SafeBootOffText", resourceCulture);
        }
    }

    internal static string Repair_SetDefault {
        get {
            return ResourceManager.GetString("Repair_SetDefault", resourceCulture);
        }
    }

    internal static string Repair_SetDefaultText {
        get {
            return ResourceManager.GetString("Repair_SetDefaultText", resourceCulture);
        }
    }

    internal static string Repair_SystemFiles {
        get {
            return ResourceManager.GetString("Repair_SystemFiles", resourceCulture);
        }
    }

    internal static string Repair_SystemFilesText {
        get {
            return ResourceManager.GetString("Repair_SystemFilesText", resourceCulture);
        }
    }

    internal static string Repair_TestSigningOff {
        get {
            return ResourceManager.GetString("Repair_TestSigningOff", resourceCulture);
        }
    }

    internal static string Repair_Title {
        get {
            return ResourceManager.GetString("Repair_Title", resourceCulture);
        }
    }

    internal static string Repair_UsedBy {
        get {
            return ResourceManager.GetString("Repair_UsedBy", resourceCulture);
        }
    }

    internal static string Restart_Advanced {
        get {
            return ResourceManager.GetString("Restart_Advanced", resourceCulture);
        }
    }

    internal static string Restart_AdvancedConfirm {
        get {
            return ResourceManager.GetString("Restart_AdvancedConfirm", resourceCulture);
        }
    }

    internal static string Restart_Failed {
        get {
            return ResourceManager.GetString("Restart_Failed", resourceCulture);
        }
    }

    internal static string Restart_Firmware {
        get {
            return ResourceManager.GetString("Restart_Firmware", resourceCulture);
        }
    }

    internal static string Restart_FirmwareConfirm {
        get {
            return ResourceManager.GetString("Restart_FirmwareConfirm", resourceCulture);
        }
    }

    internal static string Restart_PendingLost {
        get {
            return ResourceManager.GetString("Restart_PendingLost", resourceCulture);
        }
    }

    internal static string Restart_Title {
        get {
            return ResourceManager.GetString("Restart_Title", resourceCulture);
        }
    }

    internal static string Restore_Incomplete {
        get {
            return ResourceManager.GetString("Restore_Incomplete", resourceCulture);
        }
    }

    internal static string SafeBoot_DsRepair {
        get {
            return ResourceManager.GetString("SafeBoot_DsRepair", resourceCulture);
        }
    }

    internal static string SafeBoot_Minimal {
        get {
            return ResourceManager.GetString("SafeBoot_Minimal", resourceCulture);
        }
    }

    internal static string SafeBoot_Network {
        get {
            return ResourceManager.GetString("SafeBoot_Network", resourceCulture);
        }
    }

    internal static string SafeBoot_Off {
        get {
            return ResourceManager.GetString("SafeBoot_Off", resourceCulture);
        }
    }

    internal static string SafeBoot_Shell {
        get {
            return ResourceManager.GetString("SafeBoot_Shell", resourceCulture);
        }
    }

    internal static string Setting_AdvancedOptions {
        get {
            return ResourceManager.GetString("Setting_AdvancedOptions", resourceCulture);
        }
    }

    internal static string Setting_BootLog {
        get {
            return ResourceManager.GetString("Setting_BootLog", resourceCulture);
        }
    }

    internal static string Setting_BootSequence {
        get {
            return ResourceManager.GetString("Setting_BootSequence", resourceCulture);
        }
    }

    internal static string Setting_BootStatus {
        get {
            return ResourceManager.GetString("Setting_BootStatus", resourceCulture);
        }
    }

    internal static string Setting_Debug {
        get {
            return ResourceManager.GetString("Setting_Debug", resourceCulture);
        }
    }

    internal static string Setting_Default {
        get {
            return ResourceManager.GetString("Setting_Default", resourceCulture);
        }
    }

    internal static string Setting_Description {
        get {
            return ResourceManager.GetString("Setting_Description", resourceCulture);
        }
    }

    internal static string Setting_DisplayBootMenu {
        get {
            return ResourceManager.GetString("Setting_DisplayBootMenu", resourceCulture);
        }
    }

    internal static string Setting_DisplayOrder {
        get {
            return ResourceManager.GetString("Setting_DisplayOrder", resourceCulture);
        }
    }

    internal static string Setting_EfiPath {
        get {
            return ResourceManager.GetString("Setting_EfiPath", resourceCulture);
        }
    }

    internal static string Setting_FirmwareBootSequence {
        get {
            return ResourceManager.GetString("Setting_FirmwareBootSequence", resourceCulture);
        }
    }

    internal static string Setting_FirmwareOrder {
        get {
            return ResourceManager.GetString("Setting_FirmwareOrder", resourceCulture);
        }
    }

    internal static string Setting_Hypervisor {
        get {
            return ResourceManager.GetString("Setting_Hypervisor", resourceCulture);
        }
    }

    internal static string Setting_MaxMemory {
        get {
            return ResourceManager.GetString("Setting_MaxMemory", resourceCulture);
        }
    }

    internal static string Setting_MenuStyle {
        get {
            return ResourceManager.GetString("Setting_MenuStyle", resourceCulture);
        }
    }

    internal static string Setting_MenuStyleDefault {
        get {
            return ResourceManager.GetString("Setting_MenuStyleDefault", resourceCulture);
        }
    }

    internal static string Setting_NoIntegrityChecks {
        get {
            return ResourceManager.GetString("Setting_NoIntegrityChecks", resourceCulture);
        }
    }

    internal static string Setting_NumProc {
        get {
            return ResourceManager.GetString("Setting_NumProc", resourceCulture);
        }
    }

    internal static string Setting_Nx {
        get {
            return ResourceManager.GetString("Setting_Nx", resourceCulture);
        }
    }

    internal static string Setting_QuietBoot {
        get {
            return ResourceManager.GetString("Setting_QuietBoot", resourceCulture);
        }
    }

    internal static string Setting_Recovery {
        get {
            return ResourceManager.GetString("Setting_Recovery", resourceCulture);
        }
    }

    internal static string Setting_SafeBoot {
        get {
            return ResourceManager.GetString("Setting_SafeBoot", resourceCulture);
        }
    }

    internal static string Setting_SafeBootShell {
        get {
            return ResourceManager.GetString("Setting_SafeBootShell", resourceCulture);
        }
    }

    internal static string Setting_Sos {
        get {
            return ResourceManager.GetString("Setting_Sos", resourceCulture);
        }
    }

    internal static string Setting_TestSigning {
        get {
            return ResourceManager.GetString("Setting_TestSigning", resourceCulture);
        }
    }

    internal static string Setting_Timeout {
        get {
            return ResourceManager.GetString("Setting_Timeout", resourceCulture);
        }
    }

    internal static string Setting_ToolsOrder {
        get {
            return ResourceManager.GetString("Setting_ToolsOrder", resourceCulture);
        }
    }

    internal static string Store_CallFailed {
        get {
            return ResourceManager.GetString("Store_CallFailed", resourceCulture);
        }
    }

    internal static string Store_CannotCopy {
        get {
            return ResourceManager.GetString("Store_CannotCopy", resourceCulture);
        }
    }

    internal static string Store_CannotWrite {
        get {
            return ResourceManager.GetString("Store_CannotWrite", resourceCulture);
        }
    }

    internal static string Summary_Default {
        get {
            return ResourceManager.GetString("Summary_Default", resourceCulture);
        }
    }

    internal static string Summary_Entries {
        get {
            return ResourceManager.GetString("Summary_Entries", resourceCulture);
        }
    }

    internal static string Summary_FromFile {
        get {
            return ResourceManager.GetString("Summary_FromFile", resourceCulture);
        }
    }

    internal static string Summary_Notices {
        get {
            return ResourceManager.GetString("Summary_Notices", resourceCulture);
        }
    }

    internal static string Summary_Problems {
        get {
            return ResourceManager.GetString("Summary_Problems", resourceCulture);
        }
    }

    internal static string Summary_StoreFile {
        get {
            return ResourceManager.GetString("Summary_StoreFile", resourceCulture);
        }
    }

    internal static string Summary_Timeout {
        get {
            return ResourceManager.GetString("Summary_Timeout", resourceCulture);
        }
    }

    internal static string Tab_Elements {
        get {
            return ResourceManager.GetString("Tab_Elements", resourceCulture);
        }
    }

    internal static string Tab_Settings {
        get {
            return ResourceManager.GetString("Tab_Settings", resourceCulture);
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

    internal static string Tool_Description {
        get {
            return ResourceManager.GetString("Tool_Description", resourceCulture);
        }
    }

    internal static string Tool_Name {
        get {
            return ResourceManager.GetString("Tool_Name", resourceCulture);
        }
    }

    internal static string Unit_MegabytesNoLimit {
        get {
            return ResourceManager.GetString("Unit_MegabytesNoLimit", resourceCulture);
        }
    }

    internal static string Unit_NoLimit {
        get {
            return ResourceManager.GetString("Unit_NoLimit", resourceCulture);
        }
    }

    internal static string Unit_Seconds {
        get {
            return ResourceManager.GetString("Unit_Seconds", resourceCulture);
        }
    }

    internal static string Value_Empty {
        get {
            return ResourceManager.GetString("Value_Empty", resourceCulture);
        }
    }

    internal static string Value_Missing {
        get {
            return ResourceManager.GetString("Value_Missing", resourceCulture);
        }
    }

    internal static string Value_NotSet {
        get {
            return ResourceManager.GetString("Value_NotSet", resourceCulture);
        }
    }

    internal static string Value_Seconds {
        get {
            return ResourceManager.GetString("Value_Seconds", resourceCulture);
        }
    }

    internal static string Value_Unknown {
        get {
            return ResourceManager.GetString("Value_Unknown", resourceCulture);
        }
    }

    internal static string View_Backup {
        get {
            return ResourceManager.GetString("View_Backup", resourceCulture);
        }
    }

    internal static string View_Entries {
        get {
            return ResourceManager.GetString("View_Entries", resourceCulture);
        }
    }

    internal static string View_ErrorDetails {
        get {
            return ResourceManager.GetString("View_ErrorDetails", resourceCulture);
        }
    }

    internal static string View_Firmware {
        get {
            return ResourceManager.GetString("View_Firmware", resourceCulture);
        }
    }

    internal static string View_Menu {
        get {
            return ResourceManager.GetString("View_Menu", resourceCulture);
        }
    }

    internal static string View_NewEntry {
        get {
            return ResourceManager.GetString("View_NewEntry", resourceCulture);
        }
    }

    internal static string View_Open {
        get {
            return ResourceManager.GetString("View_Open", resourceCulture);
        }
    }

    internal static string View_Path {
        get {
            return ResourceManager.GetString("View_Path", resourceCulture);
        }
    }

    internal static string View_Refresh {
        get {
            return ResourceManager.GetString("View_Refresh", resourceCulture);
        }
    }

    internal static string View_Repairs {
        get {
            return ResourceManager.GetString("View_Repairs", resourceCulture);
        }
    }

    internal static string View_RepairsCount {
        get {
            return ResourceManager.GetString("View_RepairsCount", resourceCulture);
        }
    }

    internal static string View_Restart {
        get {
            return ResourceManager.GetString("View_Restart", resourceCulture);
        }
    }

    internal static string Yes {
        get {
            return ResourceManager.GetString("Yes", resourceCulture);
        }
    }
}
