namespace RENDAREN.UI.WinForms;

/// <summary>An installed font offered to UI font replacement, with optional raster grid metrics.</summary>
public sealed record RendarenFontChoice(string Id, string Name, string Family, string Group, string[] Files,
	int PixelHeight = 0, string DesignFamily = "", float RasterWidth = 0, float RasterHeight = 0,
	int[]? RasterWidths = null, int[]? RasterHeights = null);
