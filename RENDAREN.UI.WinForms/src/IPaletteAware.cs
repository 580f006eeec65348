using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>A control that restyles itself from a theme palette.</summary>
public interface IPaletteAware
{
    void ApplyPalette(ThemePalette palette);
}

/// <summary>A control that lays out and scales its own children, so DPI layout moves it only.</summary>
public interface ISelfLayout
{
}
