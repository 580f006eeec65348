using System.Text.Json;

namespace RENDAREN.Theming;

/// <summary>Metadata for a packaged theme file.</summary>
public sealed record ThemeFile(string Id, string Name, string File, bool IsDark);
