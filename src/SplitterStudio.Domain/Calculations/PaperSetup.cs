using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Papers;

namespace SplitterStudio.Domain.Calculations;

/// <summary>
/// The print-setup inputs for one tiling plan: what paper the poster is printed
/// on, how it's oriented in the feed path, the printer driver's margins, whether
/// borderless is in use, the overlap between adjacent sheets, any trim bleed,
/// and the print DPI.
///
/// All physical dimensions are <see cref="Length"/>-normalized value types; use
/// the static helpers to convert from inches/centimeters at the UI boundary.
/// </summary>
public sealed record PaperSetup
{
    /// <summary>
    /// Combined with Orientation to give the sheet width and height used for printable area and
    /// waste.
    /// </summary>
    public required PaperSize Paper { get; init; }
    public required Orientation Orientation { get; init; }
    /// <summary>
    /// Ignored when Borderless is true.
    /// </summary>
    public required PrinterMargins Margins { get; init; }

    /// <summary>
    /// Uses the paper's full physical dimensions as the printable area instead
    /// of applying the printer margins.
    /// </summary>
    public required bool Borderless { get; init; }

    /// <summary>
    /// Shared between neighbouring sheets in both directions; the optimizer keeps it below one
    /// tile.
    /// </summary>
    public required Length Overlap { get; init; }

    /// <summary>
    /// Extra trim bleed requested around each tile. When greater than zero,
    /// content capacity is computed from the printable page reduced by this
    /// amount on every side.
    /// </summary>
    public required Length Bleed { get; init; }

    /// <summary>
    /// Converts physical lengths to pixels and back for both the tile size and the poster size.
    /// </summary>
    public required Dpi Dpi { get; init; }
}
