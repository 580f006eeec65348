/*
 * Defines a theme by id, name and palette, with tile background images stored as byte arrays keyed
 * by string and tile overlay opacities defaulting to 0.75.
 */
using RENDAREN.Theming;

namespace RENDAREN.Contracts;

public sealed record RendarenThemeDefinition(
    string Id,
    string Name,
    ThemePalette Palette)
{
    public IReadOnlyDictionary<string, byte[]> TileBackgrounds { get; init; }
    public byte[]? DefaultTileBackground { get; init; }
    public float TileOverlayOpacity { get; init; } = 0.75f;
    public IReadOnlyDictionary<string, float> TileOverlayOpacities { get; init; }
}
