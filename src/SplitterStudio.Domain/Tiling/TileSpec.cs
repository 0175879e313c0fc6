using SplitterStudio.Domain.Dimensions;

namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// One printable sheet in the grid.
/// </summary>
/// <remarks>
/// <para>
/// There are several "sizes" floating around in this type because the UI and the
/// renderer want them for different reasons. <see cref="ContentOnCanvas"/> is the poster
/// region this sheet covers; <see cref="ContentOnSheet"/> is where that region lands on
/// the printable image, offset by the request's content inset.
/// </para>
/// </remarks>
public sealed record TileSpec
{
    /// <summary>
    /// Zero-based grid position; Index is the position in reading order within the layout.
    /// </summary>
    public required int Row { get; init; }
    public required int Col { get; init; }
    public required int Index { get; init; }

    /// <summary>e.g. "A1".</summary>
    public required string Label { get; init; }

    /// <summary>Region of the overall poster canvas this sheet covers, in raster pixels.</summary>
    public required PixelRect ContentOnCanvas { get; init; }

    /// <summary>Where that region lands on the printable image, in raster pixels.</summary>
    public required PixelRect ContentOnSheet { get; init; }

    /// <summary>The full printable image, including any overlap band.</summary>
    public required PixelSize SheetImagePixels { get; init; }

    /// <summary>
    /// Says whether each side is a trim edge at the poster border or an overlap band shared with a
    /// neighbour.
    /// </summary>
    public required TileEdges Edges { get; init; }

    /// <summary>True when the poster content on this sheet spans the full sheet content width.</summary>
    public required bool FillsWidth { get; init; }

    /// <summary>True when the poster content on this sheet spans the full sheet content height.</summary>
    public required bool FillsHeight { get; init; }

    /// <summary>True when this sheet covers less than a full paper-worth of poster.</summary>
    public bool IsPartial => !FillsWidth || !FillsHeight;

    /// <summary>Printed width of the poster content on this sheet.</summary>
    public Length PrintedWidthMm(Dpi dpi) => dpi.LengthFromPixels(ContentOnSheet.Width);

    /// <summary>Printed height of the poster content on this sheet.</summary>
    public Length PrintedHeightMm(Dpi dpi) => dpi.LengthFromPixels(ContentOnSheet.Height);
}
