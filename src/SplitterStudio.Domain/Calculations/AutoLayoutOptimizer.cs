/*
 * Suggests row-by-column grids for splitting a source image across printer sheets. Suggest first
 * takes the printable page from the paper size and margins, shrinks it by the bleed, and converts
 * the tile size and overlap to pixels at the setup's DPI. It then walks column counts from 1 to
 * 16, derives each poster height from the source aspect ratio, and gets the row count from
 * TilingEngine.MinSheetsFor. A second pass does the same with the row count fixed. Repeated grids
 * and grids over the limits are dropped, and the rest are ranked by sheet count and then by paper
 * waste.
 */
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Domain.Calculations;

/// <summary>
/// Suggests usable poster splits from the source aspect ratio and printer
/// constraints. Grids are limited to 16 sheets per side and to the requested
/// maximum sheet count.
/// </summary>
public static class AutoLayoutOptimizer
{
    public sealed record LayoutOption(
        int Rows,
        int Cols,
        Length PosterWidth,
        Length PosterHeight,
        int Sheets,
        decimal WastePercent,
        string Note);

    public static IReadOnlyList<LayoutOption> Suggest(PixelSize sourceImage, PaperSetup setup, int maxSheets = 64, int maxOptions = 4)
    {
        if (sourceImage.IsEmpty)
            throw new InvalidLayoutException("No source image is loaded.");

        var printable = ResolvePrintable(setup);
        var content = ContentCapacity(printable, setup.Bleed);
        var tilePx = setup.Dpi.PixelsFromLength(content.W);
        var tileHpx = setup.Dpi.PixelsFromLength(content.H);
        // The overlap is capped at one pixel below the tile size, so the step between tiles (tile
        // minus overlap) is always at least one pixel.
        var overlapPx = Math.Min(setup.Dpi.PixelsFromLength(setup.Overlap), tilePx - 1);
        var overlapHpx = Math.Min(setup.Dpi.PixelsFromLength(setup.Overlap), tileHpx - 1);
        var source = sourceImage.AspectRatio;
        var options = new List<LayoutOption>();
        var seen = new HashSet<(int, int)>();

        foreach (var cols in Enumerable.Range(1, 16))
        {
            // Each extra column adds one step. For example, 3 columns with 2000 px tiles and 100
            // px overlap give 2 × 1900 + 2000 = 5800 px.
            var posterW = checked((cols - 1) * (tilePx - overlapPx) + tilePx);
            // Dividing the width by source treats the aspect ratio as width over height. A very
            // wide source can round the height to 0, and that column count is then skipped.
            var posterH = (long)Math.Round(posterW / source, MidpointRounding.AwayFromZero);
            if (posterH < 1) continue;
            var rows = TilingEngine.MinSheetsFor(posterH, tileHpx, tileHpx - overlapHpx);
            // The `||` short-circuits, so seen.Add runs only for grids within the limits. When
            // both passes reach the same grid, the entry from the column pass is kept.
            if (rows > 16 || (long)rows * cols > maxSheets || !seen.Add((rows, cols))) continue;
            var posterWLen = setup.Dpi.LengthFromPixels(posterW);
            var posterHLen = setup.Dpi.LengthFromPixels(posterH);
            var waste = WastePercent(rows, cols, posterWLen, posterHLen, printable, setup);
            options.Add(new LayoutOption(rows, cols, posterWLen, posterHLen, rows * cols, waste, string.Empty));
        }

        foreach (var rows in Enumerable.Range(1, 16))
        {
            var posterH = checked((rows - 1) * (tileHpx - overlapHpx) + tileHpx);
            var posterW = (long)Math.Round(posterH * source, MidpointRounding.AwayFromZero);
            if (posterW < 1) continue;
            var cols = TilingEngine.MinSheetsFor(posterW, tilePx, tilePx - overlapPx);
            if (cols > 16 || (long)rows * cols > maxSheets || !seen.Add((rows, cols))) continue;
            var posterWLen = setup.Dpi.LengthFromPixels(posterW);
            var posterHLen = setup.Dpi.LengthFromPixels(posterH);
            var waste = WastePercent(rows, cols, posterWLen, posterHLen, printable, setup);
            options.Add(new LayoutOption(rows, cols, posterWLen, posterHLen, rows * cols, waste, string.Empty));
        }

        // Ranking is by sheet count and then by waste. Only the first option is labelled
        // Recommended.
        return options
            .OrderBy(o => o.Sheets)
            .ThenBy(o => o.WastePercent)
            .Take(maxOptions)
            .Select((o, i) => o with { Note = i == 0 ? "Recommended" : "Alternative" })
            .ToList();
    }

    /// <summary>
    /// Waste is the paper area of all sheets minus the poster area, as a percent rounded to one
    /// decimal. For example, four 210×297 mm sheets give 249480 mm², and a 400×560 poster gives
    /// 224000 mm², so the waste is 10.2. A zero paper area returns 0 instead of dividing by zero.
    /// </summary>
    private static decimal WastePercent(int rows, int cols, Length posterW, Length posterH, (Length W, Length H) printable, PaperSetup setup)
    {
        var (paperW, paperH) = setup.Paper.GetSize(setup.Orientation);
        var paperArea = paperW.Millimeters * paperH.Millimeters;
        var posterArea = posterW.Millimeters * posterH.Millimeters;
        var totalPaperArea = paperArea * rows * cols;
        if (totalPaperArea <= 0m) return 0m;
        return decimal.Round(100m * (totalPaperArea - posterArea) / totalPaperArea, 1, MidpointRounding.AwayFromZero);
    }

    private static (Length W, Length H) ResolvePrintable(PaperSetup setup)
    {
        var (paperW, paperH) = setup.Paper.GetSize(setup.Orientation);
        return setup.Borderless ? (paperW, paperH) : setup.Margins.ApplyTo(paperW, paperH);
    }

    /// <summary>
    /// The bleed is subtracted twice on each axis. A 200 mm width with a 3 mm bleed gives 194 mm. A
    /// bleed wider than half the page makes the Length subtraction throw.
    /// </summary>
    private static (Length W, Length H) ContentCapacity((Length W, Length H) printable, Length bleed)
        => bleed.Millimeters <= 0m
            ? printable
            : (printable.W - bleed * 2m, printable.H - bleed * 2m);
}
