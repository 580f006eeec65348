/*
 * Registers one inspector tool and builds its view on request. The provider-list delegate and the
 * optional support callback pass to the view unchanged. Initialization and disposal do nothing.
 */
using RENDAREN.Contracts;

namespace RENDAREN.App;

/// <summary>
/// Owns the object reference inspector tool.
/// </summary>
internal sealed partial class InspectorModule : IRendarenModule
{
    /// <summary>
    /// This module never invokes the delegate; it only passes it to each new view.
    /// </summary>
    readonly Func<IReadOnlyList<IRendarenObjectProvider>> providers;
    readonly Action<SupportRequest>? support;
    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    internal InspectorModule(
        Func<IReadOnlyList<IRendarenObjectProvider>> providers,
        Action<SupportRequest>? support = null)
    {
        Descriptor = new ModuleDescriptor("inspector", Strings.Inspector_ModuleName, new Version(1, 0));
        Tools = [new ModuleTool(
            "inspector",
            Strings.Inspector_ToolName,
            "system",
            Strings.Inspector_ToolDescription,
            "⌕")];
        this.providers = providers;
        this.support = support;
    }

    public void Initialize(ModuleContext context)
    {
    }

    public IRendarenView CreateView(string toolId)
    {
        // Only the id listed in Tools is accepted. Any other id, including null, falls to the
        // discard arm and throws instead of returning no view.
        return toolId switch
        {
            "inspector" => new ObjectInspectorView(providers, support: support),
            _ => throw new ArgumentOutOfRangeException(nameof(toolId))
        };
    }

    public void Dispose()
    {
    }
}
