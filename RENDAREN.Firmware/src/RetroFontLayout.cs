/*
 * Chooses the font variant and integer scale at which a 100-column by 34-row text desk, plus its
 * header and footer bands, fits inside a viewport. GroupFonts first gathers choices into families
 * and picks a preview face for each. Select then calls At for every variant at scales 1 to 16,
 * which measures the cell and derives the full window size through NaturalSize and the header and
 * footer helpers. From the sizes that fit, it keeps the previous selection while the preferred one
 * lacks margin.
 */
using RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware;

/// <summary>
/// Pure RetroFont viewport policy. The shell asks this for the most readable
/// font/scale that keeps the full 100x34 desk on both axes.
/// </summary>
internal static class RetroFontLayout
{
    /// <summary>
    /// Desk size in character cells; NaturalSize multiplies the cell by these.
    /// </summary>
    internal const int Columns = 100;
    internal const int Rows = 34;
    /// <summary>
    /// Minimum header and footer heights in pixels; the band helpers only grow past these for tall
    /// cells.
    /// </summary>
    internal const int Top = 92;
    internal const int Bottom = 38;

    /// <summary>
    /// Choices with an empty DesignFamily form a family under their own Name. The preview is the
    /// variant with the best FormatRank, then the one closest to an 8x16 raster, with Id ordering
    /// as the final tie-break.
    /// </summary>
    internal static IReadOnlyList<Group> GroupFonts(IReadOnlyList<RendarenFontChoice> choices) =>
        choices.GroupBy(f => string.IsNullOrEmpty(f.DesignFamily) ? f.Name : f.DesignFamily)
               .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
               .Select(g => new Group(g.Key, [.. g], g
                   .OrderBy(FormatRank)
                   .ThenBy(f => Math.Abs(f.RasterHeight - 16))
                   .ThenBy(f => Math.Abs(f.RasterWidth - 8))
                   .ThenBy(f => f.Id, StringComparer.Ordinal)
                   .First()))
               .ToArray();

    /// <summary>
    /// Per-scale raster tables win when they cover the scale; otherwise the base raster is
    /// multiplied and rounded away from zero, never below 1. Scale must be at least 1. For example,
    /// an 8x16 face at scale 2 with no tables gives a 16x17 cell, since one spare row is added
    /// under each glyph.
    /// </summary>
    internal static Selection At(RendarenFontChoice font, int scale)
    {
        int width = font.RasterWidths is { } w && w.Length >= scale
            ? w[scale - 1]
            : Math.Max(1, (int)Math.Round(font.RasterWidth * scale, MidpointRounding.AwayFromZero));
        int height = font.RasterHeights is { } h && h.Length >= scale
            ? h[scale - 1]
            : Math.Max(1, (int)Math.Round(font.RasterHeight * scale, MidpointRounding.AwayFromZero));
        var cell = new Size(width, height + 1);
        return new(font, scale, cell, NaturalSize(width, height + 1));
    }

    /// <summary>
    /// These band helpers take the cell height including the spare row, so each subtracts 1 to get
    /// the glyph height.
    /// </summary>
    internal static int HeaderGap(int cellHeight) =>
        Math.Max(27, (cellHeight - 1) + 6);

    internal static int HeaderHeight(int cellHeight) =>
        Math.Max(Top, 20 + HeaderGap(cellHeight) + (cellHeight - 1) + 16);

    internal static int FooterHeight(int cellHeight) =>
        Math.Max(Bottom, (cellHeight - 1) + 18);

    internal static int TitleLeft(int cellWidth) =>
        Math.Max(315, 166 + 8 * cellWidth + 24);

    /// <summary>
    /// Worked example for a 16x17 cell: width is max(1640, 800) = 1640, and height is 92 header +
    /// 38 footer + 578 rows + 8 = 716.
    /// </summary>
    internal static Size NaturalSize(int width, int height) => new(
        Math.Max(width * Columns + 40, 800),
        HeaderHeight(height) + FooterHeight(height) + height * Rows + 8);

    internal sealed record Group(string Name, IReadOnlyList<RendarenFontChoice> Variants,
        RendarenFontChoice Preview);

    internal sealed record Selection(RendarenFontChoice Font, int Scale, Size Cell, Size Natural)
    {
        /// <summary>
        /// Requires both axes to fit; there is no partial or scrolled fit.
        /// </summary>
        internal bool Fits(Size viewport) =>
            Natural.Width <= viewport.Width && Natural.Height <= viewport.Height;
    }

    /// <summary>
    /// Every variant is tried at scales 1 to 16, so a larger screen can pick a different face as
    /// well as a bigger scale.
    /// </summary>
    internal static Selection Select(Group group, Size viewport, Selection? current = null)
    {
        List<Selection> fits = [];
        foreach (var font in group.Variants)
            for (int scale = 1; scale <= 16; scale++)
            {
                var choice = At(font, scale);
                if (choice.Fits(viewport)) fits.Add(choice);
            }

        if (fits.Count > 0)
        {
            // Faces outside the "Ac" groups win whenever any of them fits;
            // only then does the largest cell decide.
            int formatTier = fits.Min(f => f.Font.Group.StartsWith("Ac", StringComparison.Ordinal) ? 1 : 0);
            var preferred = fits.Where(f => (f.Font.Group.StartsWith("Ac", StringComparison.Ordinal) ? 1 : 0) == formatTier)
             .OrderByDescending(f => (long)f.Cell.Width * (f.Cell.Height - 1))
             .ThenByDescending(f => f.Cell.Height)
             .ThenBy(f => FormatRank(f.Font))
             .ThenBy(f => f.Font.Id, StringComparer.Ordinal)
             .First();

            // Viewport hysteresis: stay on the current choice while it still
            // fits and the preferred one would not leave an 8px frame.
            if (current is not null && current.Fits(viewport) && preferred != current &&
                (preferred.Natural.Width + 8 > viewport.Width ||
                 preferred.Natural.Height + 8 > viewport.Height))
                return current;
            return preferred;
        }

        // Reached only when nothing fits even at scale 1: picks the scale-1 variant that would
        // need the least shrinking to fit, using the smaller of the width and height ratios.
        return group.Variants.Select(f => At(f, 1))
            .OrderByDescending(f => Math.Min((double)viewport.Width / f.Natural.Width,
                                            (double)viewport.Height / f.Natural.Height))
            .ThenBy(f => FormatRank(f.Font))
            .ThenBy(f => f.Font.Id, StringComparer.Ordinal)
            .First();
    }

    /// <summary>
    /// Group names not in this list rank after all listed ones.
    /// </summary>
    private static int FormatRank(RendarenFontChoice font) => font.Group switch
    {
        "PxPlus" => 0,
        "Px437" => 1,
        "MxPlus" => 2,
        "Mx437" => 3,
        "AcPlus" => 4,
        "Ac437" => 5,
        _ => 6,
    };
}
