using System.Drawing;
using RENDAREN.Core;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>App-wide access to the consumer-extensible CORE UI icon set.</summary>
internal static class ThemeIcons
{
    /// <summary>Installed icon assignment version, for dependent caches.</summary>
    public static int Version => RendarenIcons.Version;

    /// <summary>Adopts the theme set, including animated frame sequences, at every UI size.</summary>
    public static void Set(ThemePalette? palette)
    {
        // A shipped variant pack (palette "iconVariants") provides the exact, approved drawing
        // per fixed size; each entry keeps its pack-declared tint and glow, and the palette-level
        // TintIcons/IconGlow are the fallback for frames without one. Packs without the field keep
        // adopting the palette's source PNGs untouched.
        if (palette?.IconVariants is { } variants)
            RendarenIcons.Set(variants, palette.TintIcons, palette.IconGlow);
        else RendarenIcons.Set(palette?.Icons is { } icons
            ? icons.ToDictionary(p => p.Key, p => (IReadOnlyList<byte[]>)new[] { p.Value }) : null,
            palette?.TintIcons ?? false, palette?.IconGlow);
    }

    /// <summary>Whether the active set has an override for a stable RENDAREN icon key.</summary>
    public static bool Has(string key) => RendarenIcons.Has(key);

    /// <summary>Icon from the active theme set, with a one-time SVG conversion.</summary>
    public static Bitmap? Get(string key, int size) => RendarenIcons.Get(key, size);

    /// <summary>Converts hard-coded views to a declared themeable key.</summary>
    public static string Glyph(LineIcon icon) => LineIcons.Key(icon);

    /// <summary>Stable themeable ids for top-level navigation.</summary>
    public static string Category(string category) => "category." + ToolCategories.Key(category).ToLowerInvariant();

    /// <summary>Stable themeable ids for tools.</summary>
    public static string Tool(string toolId) => "tool." + toolId.ToLowerInvariant();
}
