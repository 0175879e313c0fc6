using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Papers;

namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Everything the engine needs, expressed entirely in raster pixels.
/// </summary>
/// <remarks>
/// The engine itself never touches millimetres.
/// </remarks>
public sealed record TilingRequest
{
    /// <summary>Region of the source image to use (unscaled), in source-image pixels.</summary>
    public required PixelRect SourceRegion { get; init; }

    public required PixelSize SourceImagePixels { get; init; }

    /// <summary>Full poster size in pixels at <see cref="Dpi"/>.</summary>
    public required PixelSize CanvasPixels { get; init; }

    public required Dpi Dpi { get; init; }

    /// <summary>
    /// Must be at least 1 and must equal the minimum number of sheets that covers CanvasPixels; any
    /// other value makes the engine reject the request.
    /// </summary>
    public required int Rows { get; init; }
    public required int Cols { get; init; }

    /// <summary>Poster content each sheet covers; sheets advance by this minus the overlap.</summary>
    public required PixelSize SheetContentPixels { get; init; }

    /// <summary>Full printable image per sheet, including the overlap band.</summary>
    public required PixelSize SheetImagePixels { get; init; }

    /// <summary>
    /// Offset of the poster's content origin within the printable image, the same on every sheet.
    /// </summary>
    public required long ContentInsetX { get; init; }
    public required long ContentInsetY { get; init; }

    /// <summary>
    /// Overlap in whole pixels. It must be 0 or more and smaller than SheetContentPixels on the
    /// same axis.
    /// </summary>
    public required long OverlapPxX { get; init; }
    public required long OverlapPxY { get; init; }

    public required MarkOptions Marks { get; init; }

    public required PaperSize Paper { get; init; }
    public required Orientation ResolvedOrientation { get; init; }
    public required PrinterMargins Margins { get; init; }
    public required bool Borderless { get; init; }

    /// <summary>The overlap the caller asked for, before it was converted to whole pixels.</summary>
    public required Length RequestedOverlap { get; init; }

    public required Length RequestedBleed { get; init; }

    /// <summary>Printable cut size (width). Informational.</summary>
    public required Length PrintableWidth { get; init; }

    /// <summary>Printable cut size (height). Informational.</summary>
    public required Length PrintableHeight { get; init; }
}
