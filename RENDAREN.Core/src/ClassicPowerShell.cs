/*
 * Defines the tool kinds and tool purposes, where several kind names are aliases that reuse the
 * value of an earlier member.
 */
namespace RENDAREN.Core
{
    public enum ToolKind
    {
        Mmc,
        Shell,
        Applet,
        Network,
        Executable,
        SystemInformation,
        Admin,
        Crash,
        WindowsUpdate,
        WinGet,
        Settings,
        Module,
        ManagedApplication,
        Folder, RendarenControl, Wizard, InterfaceDialect, DeviceWorkspace, ModuleSnapIn, Diagnostic,
        // The App's names for the catalog kinds: MmcModule owns Console/Device, WindowsModule Builtin/External.
        Console = Mmc, ManagementConsole = Mmc, MmcSnapIn = Mmc, ConsoleSnapIn = Mmc,
        Device = ManagedApplication, Application = ManagedApplication,
        External = Shell, Command = Shell, Builtin = Applet, ControlPanel = Applet, SettingsUri = Settings
    }

    public enum ToolPurpose
    {
        /// <summary>
        /// Settings is 0, the value of an unset ToolPurpose.
        /// </summary>
        Settings,
        Manage,
        Check,
        Information
    }
}
