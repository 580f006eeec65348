namespace RENDAREN.Core
{
    public enum ToolKind
    {
        Mmc,
        Shell,
        Applet,
        Network,
        External,
        SystemInformation,
        Admin,
        Crash,
        WindowsUpdate,
        WinGet,
        Settings,
        Module,
        ManagedApplication
    }

    public enum ToolPurpose
    {
        Settings,
        Manage,
        Check,
        Information
    }
}
