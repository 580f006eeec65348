/*
 * Contract a plug-in module implements: describes itself and its tools, receives host context, and
 * builds views.
 */
using RENDAREN.Theming;

namespace RENDAREN.Contracts;

public interface IRendarenModule : IDisposable
{
    ModuleDescriptor Descriptor { get; }

    IReadOnlyList<ModuleTool> Tools { get; }

    void Initialize(ModuleContext context);

    IRendarenView CreateView(string toolId);
}
