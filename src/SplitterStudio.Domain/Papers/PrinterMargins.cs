using SplitterStudio.Domain.Dimensions;

namespace SplitterStudio.Domain.Papers;

/// <summary>
/// The printer's non-printable edge on any side of the sheet. <see cref="Zero"/> models a
/// borderless printer, where pages tile the full sheet with no margin loss.
/// </summary>
public sealed record PrinterMargins(Length Top, Length Bottom, Length Left, Length Right)
{
    public static readonly PrinterMargins Zero = new(
        Length.Zero, Length.Zero, Length.Zero, Length.Zero);

    /// <summary>
    /// The same length is used on all four sides.
    /// </summary>
    public static PrinterMargins Uniform(Length all) => new(all, all, all, all);

    /// <summary>The printable area remaining after margins are subtracted.</summary>
    public (Length Width, Length Height) ApplyTo(Length paperWidth, Length paperHeight)
    {
        // Nothing clamps the result, so margins wider than the paper give a zero or negative
        // printable length. Example: A4 width 210 mm less 6.35 mm each side leaves 197.3 mm.
        var width = paperWidth - Left - Right;
        var height = paperHeight - Top - Bottom;

        return (width, height);
    }
}
