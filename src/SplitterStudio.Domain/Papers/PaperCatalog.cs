using SplitterStudio.Domain.Dimensions;

namespace SplitterStudio.Domain.Papers;

/// <summary>
/// The standard paper sizes expressed in portrait millimetres. Width is the short
/// edge, height the long edge. These are the ISO 216 and widely-used Imperial
/// figures; millimetres are the canonical unit because both A-series and the
/// Imperial sizes convert to exact decimal millimetres.
/// </summary>
public static class PaperCatalog
{
    /// <summary>
    /// A-series figures are the ISO 216 values in whole millimetres, each size half the area of the
    /// one before.
    /// </summary>
    public static readonly PaperSize A0 = new("A0", 841m, 1189m);

    public static readonly PaperSize A1 = new("A1", 594m, 841m);

    public static readonly PaperSize A2 = new("A2", 420m, 594m);

    public static readonly PaperSize A3 = new("A3", 297m, 420m);

    public static readonly PaperSize A4 = new("A4", 210m, 297m);

    public static readonly PaperSize A5 = new("A5", 148m, 210m);

    /// <summary>US Letter, 8.5 x 11 inches.</summary>
    public static readonly PaperSize Letter = new("Letter", 215.9m, 279.4m);

    /// <summary>US Legal, 8.5 x 14 inches.</summary>
    public static readonly PaperSize Legal = new("Legal", 215.9m, 355.6m);

    /// <summary>Tabloid, 11 x 17 inches.</summary>
    public static readonly PaperSize Tabloid = new("Tabloid", 279.4m, 431.8m);

    /// <summary>Ledger, 11 x 17 inches: Tabloid's sheet, named for its landscape use.</summary>
    public static readonly PaperSize Ledger = new("Ledger", 279.4m, 431.8m);

    /// <summary>
    /// Order is A-series largest to smallest, then the Imperial sizes; FindByName returns the first
    /// name match in this order.
    /// </summary>
    public static readonly IReadOnlyList<PaperSize> Standard =
    [
        A0, A1, A2, A3, A4, A5, Letter, Legal, Tabloid, Ledger,
    ];

    /// <summary>
    /// Matching ignores case, so "a4" finds A4; unknown names and custom sizes give null.
    /// </summary>
    public static PaperSize? FindByName(string name) =>
        Standard.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Explicit Portrait or Landscape is kept as asked; only Auto follows the source shape. A
    /// square or taller image gives Portrait, so 3000x3000 px resolves to Portrait and 4000x3000 px
    /// to Landscape.
    /// </summary>
    public static Orientation ResolveAuto(Orientation requested, long sourceWidthPx, long sourceHeightPx)
    {
        return requested switch
        {
            Orientation.Portrait => Orientation.Portrait,
            Orientation.Landscape => Orientation.Landscape,
            _ => sourceHeightPx >= sourceWidthPx ? Orientation.Portrait : Orientation.Landscape,
        };
    }
}

/// <summary>A paper size, stored as its portrait dimensions in millimetres.</summary>
public sealed record PaperSize
{
    public PaperSize(string name, decimal widthMm, decimal heightMm)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Paper size name is required.", nameof(name));
        }

        // Both edges must be above zero; the error names widthMm even when only the height fails.
        if (widthMm <= 0 || heightMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMm), "Paper dimensions must be positive.");
        }

        Name = name;
        PortraitWidthMm = widthMm;
        PortraitHeightMm = heightMm;
    }

    /// <summary>
    /// Custom sizes bypass the name and positive-dimension checks of the public constructor, so a
    /// custom size may carry a blank name or a zero or negative edge.
    /// </summary>
    private PaperSize(string name, decimal widthMm, decimal heightMm, bool isCustom)
    {
        Name = name;
        PortraitWidthMm = widthMm;
        PortraitHeightMm = heightMm;
        IsCustom = isCustom;
    }

    public string Name { get; }

    public decimal PortraitWidthMm { get; }

    public decimal PortraitHeightMm { get; }

    public bool IsCustom { get; }

    /// <summary>The size for a given orientation, as (width, height) lengths.</summary>
    public (Length Width, Length Height) GetSize(Orientation orientation)
    {
        var resolved = ResolveOrientation(orientation);
        // Landscape swaps the stored portrait edges, so A4 landscape is 297 x 210 mm.
        return resolved == Orientation.Landscape
            ? (Length.FromMillimeters(PortraitHeightMm), Length.FromMillimeters(PortraitWidthMm))
            : (Length.FromMillimeters(PortraitWidthMm), Length.FromMillimeters(PortraitHeightMm));
    }

    /// <summary>
    /// Resolves Auto to Portrait. Orientation matching by source image is done by
    /// <see cref="PaperCatalog.ResolveAuto"/>, which needs the image dimensions.
    /// </summary>
    public Orientation ResolveOrientation(Orientation requested) => requested switch
    {
        Orientation.Portrait => Orientation.Portrait,
        Orientation.Landscape => Orientation.Landscape,
        _ => Orientation.Portrait,
    };

    public static PaperSize Custom(string name, decimal widthMm, decimal heightMm) =>
        new(name, widthMm, heightMm, true);
}
