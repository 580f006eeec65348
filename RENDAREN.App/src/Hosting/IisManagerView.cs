using RENDAREN.Theming;

namespace RENDAREN.App.Hosting;

/// <summary>IIS Manager, embedded by the same helper program (RENDAREN.ServerManager.Host) as Server Manager.</summary>
internal sealed class IisManagerView(ThemePalette palette) : ServerManagerView(palette, "iis");
