/*
 * Lets a module with a parameterless constructor run standalone by calling the commands overload
 * with no CLI commands.
 */
using RENDAREN.Cli;
using RENDAREN.Contracts;
using RENDAREN.ExternalTools;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.SDK;

public static partial class RendarenStandalone
{
    public static void Run<TModule>() where TModule : IRendarenModule, new()
        => Run<TModule>(Array.Empty<CliCommand>());
}
