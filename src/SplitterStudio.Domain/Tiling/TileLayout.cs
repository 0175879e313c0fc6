using System;
using System.Collections.Generic;
using System.Linq;
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Papers;

namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Result of the tiling calculation: the grid dimensions, overlap actually
/// used (after any auto-fill), the per-tile crop rectangles in source
/// pixels, and warnings.
///
/// Immutable.
/// </summary>
public sealed record TileLayout
{
    public required TilingRequest Request { get; init; }
    public required IReadOnlyList<TileSpec> Tiles { get; init; }

    public int Rows => Request.Rows;
    public int Cols => Request.Cols;
    public int SheetCount => Tiles.Count;

    // ---- effective printed-DPI calculations ----
    public Dpi Dpi => Request.Dpi;
    public PixelSize CanvasPixels => Request.CanvasPixels;

    /// <summary>
    /// The scale factor applied to source pixels to reach the canvas
    /// (> 1.0 means upscaled, < 1.0 means downsampled).
    /// </summary>
    public decimal ScaleFactor =>
        Request.SourceRegion.IsEmpty
            ? 1m
            : (decimal)CanvasPixels.Width / Request.SourceRegion.Width;

    /// <summary>
    /// Effective resolution of the printed poster horizontally, in DPI,
    /// accounting for source/target mismatch.
    /// </summary>
    public decimal EffectiveDpiX =>
        PosterWidth.Inches == 0 ? 0 : Request.SourceRegion.Width / PosterWidth.Inches;

    public decimal EffectiveDpiY =>
        PosterHeight.Inches == 0 ? 0 : Request.SourceRegion.Height / PosterHeight.Inches;

    /// <summary>
    /// Single headline number the user sees (worst of the two axes).
    /// </summary>
    public decimal EffectiveDpi => Math.Min(EffectiveDpiX, EffectiveDpiY);

    public Length PosterWidth  => Dpi.LengthFromPixels(CanvasPixels.Width);
    public Length PosterHeight => Dpi.LengthFromPixels(CanvasPixels.Height);

    /// <summary>
    /// Actual overlap measured on canvas after auto-fill.
    /// </summary>
    public Length OverlapActualHorizontal => Dpi.LengthFromPixels(Request.OverlapPxX);
    public Length OverlapActualVertical   => Dpi.LengthFromPixels(Request.OverlapPxY);

    /// <summary>
    /// How far Sheet N advances horizontally per Sheet step in canvas pixels.
    /// (Sheet content width minus overlap.)
    /// </summary>
    public long ColumnStepPx => Request.SheetContentPixels.Width - Request.OverlapPxX;
    public long RowStepPx    => Request.SheetContentPixels.Height - Request.OverlapPxY;

    public PaperSize Paper => Request.Paper;
    public MarkOptions Marks => Request.Marks;

    /// <summary>
    /// Returns the tile at a given (row, col) if it exists.
    /// </summary>
    public TileSpec? TileAt(int row, int col) =>
        Tiles.FirstOrDefault(t => t.Row == row && t.Col == col);

    /// <summary>Warning messages for this layout.</summary>
    public IReadOnlyList<string> Warnings => BuildWarnings(this);

    private static IReadOnlyList<string> BuildWarnings(TileLayout layout)
    {
        var warnings = new List<string>();

        // Actual printed DPI vs. target.
        if (layout.ScaleFactor > 1.0005m)
        {
            warnings.Add(
                $"The source resolution is below the requested target DPI. " +
                $"The poster will be upscaled by a factor of {layout.ScaleFactor:0.###}. " +
                $"Effective resolution is {layout.EffectiveDpi:0} DPI.");
        }
        // This check only runs when not upscaled, so at most one of the two resolution warnings is
        // added.
        if (layout.EffectiveDpi < 110 && layout.ScaleFactor <= 1m)
        {
            warnings.Add(
                $"Effective resolution at this poster size is only {layout.EffectiveDpi:0} DPI. " +
                $"The printed result may look soft at close viewing distance.");
        }

        return warnings;
    }

    /// <summary>
    /// Human-readable grid description like "10 × 15" (columns × rows).
    /// </summary>
    public string DescribeGrid() => $"{Cols} × {Rows}";
}
