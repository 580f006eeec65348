/*
 * Exposes the tool's localized name and description from the string resources.
 */
namespace RENDAREN.Boot;

public static class BootTexts
{
    public static string ToolName => Strings.Tool_Name;

    public static string ToolDescription => Strings.Tool_Description;
}
