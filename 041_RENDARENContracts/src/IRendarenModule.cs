using RENDAREN.Theming;

namespace RENDAREN.Contracts;

public interface IRendarenModule : IDisposable
{
    ModuleDescriptor Descriptor { get; }

    IReadOnlyList<ModuleTool> Tools { get; }

    IReadOnlyList<ModuleCategory> Categories => Array.Empty<ModuleCategory>();

    void Initialize(ModuleContext context);

    IRendarenView CreateView(string toolId);

    void ApplyTheme(ThemePalette palette) { }
}
