/*
 * Runs one module as its own process: after filtering the arguments and applying the language, it
 * either passes them to a command-line runner whose result becomes the exit code, or shows the
 * module in a window once the licence and module permission checks pass. The module is disposed on
 * every return path, as are the presentation and the window in window mode.
 */
using RENDAREN.Cli;
using RENDAREN.Contracts;
using RENDAREN.Licensing;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.SDK;

public static partial class RendarenStandalone
{
    /// <summary>Runs <typeparamref name="TModule"/> as its own program: its <paramref name="commands"/> with <c>--cli</c>, else its window.</summary>
    public static void Run<TModule>(CliCommand[] commands) where TModule : IRendarenModule, new()
    {
        var args = RendarenApplication.FilterArguments(Environment.GetCommandLineArgs().Skip(1));
        ThemeResolver.ApplyLanguage();
        using var module = new TModule();
        var name = module.Descriptor.Name;
        if (CliApplication.IsRequested(args))
        {
            // The licence check is a callback that yields the blocked message, or null when the
            // component is allowed.
            Environment.ExitCode = new CliApplication
            {
                Tool = name,
                ModuleId = module.Descriptor.Id,
                LicenseCheck = () => !LicenseRuntime.CheckCurrentComponent().Allowed ? LicenseRuntime.BlockedMessage(name) : null,
                Commands = commands,
            }.Run(args);
            return;
        }

        using var presentation = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            RendarenMessageBox.Show(LicenseRuntime.BlockedMessage(name), name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!RendarenPermissions.DemandModule(null, module.Descriptor.Id, name))
            return;
        using var window = new ModuleWindow();
        window.Host(module);
        RendarenApplication.Run(window);
    }
}
