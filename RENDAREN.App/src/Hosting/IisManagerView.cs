using RENDAREN.Theming;

namespace RENDAREN.App.Hosting;

/// <summary>IIS Manager, embedded by the same helper program (037) as Server Manager.</summary>
internal sealed class IisManagerView(ThemePalette palette) : ServerManagerView(palette, "iis");
