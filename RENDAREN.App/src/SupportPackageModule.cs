/*
 * Registers one support-package tool and keeps no context, since Initialize ignores it. CreateView
 * builds a new support view for that id and throws ArgumentOutOfRangeException for any other id.
 */
using RENDAREN.Contracts;
using RENDAREN.Core;

namespace RENDAREN.App;

/// <summary>Support package tool.</summary>
sealed class SupportPackageModule : IRendarenModule
{
    public ModuleDescriptor Descriptor { get; }

    public SupportPackageModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.support", Strings.Support_Title, new Version(1, 0));
    }

    /// <summary>
    /// This is expression-bodied, so each read builds a new tool list.
    /// </summary>
    public IReadOnlyList<ModuleTool> Tools => [
        new ModuleTool("support-package", Strings.Support_Open, "system", Strings.Support_OfflineHint, "ⓘ"),
    ];

    public void Initialize(ModuleContext context) { }

    public IRendarenView CreateView(string toolId) => toolId switch
    {
        "support-package" => new SupportPackageView(),
        _ => throw new ArgumentOutOfRangeException(nameof(toolId))
    };

    public void Dispose() { }
}
