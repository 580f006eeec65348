/*
 * Localized name and description of the startup tool.
 */
namespace RENDAREN.Windows.Startup;

public static class StartupTexts
{
    public static string ToolName => Strings.Startup_ToolName;
    public static string ToolDescription => Strings.Startup_ToolDescription;
}
