using SplitterStudio.Domain.Calculations;
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Papers;
using SplitterStudio.Application.Services;
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Application.Workflows;

/// <summary>Everything a UI (WPF, GTK…) collects before planning, expressed in platform-neutral terms.</summary>
public sealed record TilingSessionInput
{
    /// <summary>Pixel size of the poster image.</summary>
    public PixelSize SourcePixels { get; init; } = PixelSize.Empty;

    /// <summary>True: compute grid from target size; false: use explicit rows and columns.</summary>
    public bool UseTargetSizeMode { get; init; }

    /// <summary>
    /// Used only when UseTargetSizeMode is false.
    /// </summary>
    public int Rows { get; init; } = 2;
    public int Cols { get; init; } = 3;
    public decimal PosterWidthMm { get; init; } = 600;
    public decimal PosterHeightMm { get; init; } = 900;

    /// <summary>Standard paper name, used when UseCustomPaper is false.</summary>
    public string PaperName { get; init; } = "A3";

    /// <summary>
    /// Used only when UseCustomPaper is true.
    /// </summary>
    public decimal CustomPaperWidthMm { get; init; } = 300;
    public decimal CustomPaperHeightMm { get; init; } = 400;
    public bool UseCustomPaper { get; init; }

    public Orientation Orientation { get; init; } = Orientation.Auto;
    public decimal MarginTopMm { get; init; } = 5;
    public decimal MarginBottomMm { get; init; } = 5;
    public decimal MarginLeftMm { get; init; } = 5;
    public decimal MarginRightMm { get; init; } = 5;
    public bool Borderless { get; init; }
    public decimal OverlapMm { get; init; } = 5;
    public decimal BleedMm { get; init; } = 5;
    public decimal DpiValue { get; init; } = 300;
    public MarkOptions Marks { get; init; } = new();

    /// <summary>
    /// An unknown standard paper name falls back to A3 instead of failing, so a bad name silently
    /// plans on A3.
    /// </summary>
    public static PaperSize ResolvePaper(TilingSessionInput input)
        => input.UseCustomPaper
            ? PaperSize.Custom("Custom", input.CustomPaperWidthMm, input.CustomPaperHeightMm)
            : PaperCatalog.FindByName(input.PaperName) ?? PaperCatalog.A3;

    public PaperSetup ToPaperSetup() => new()
    {
        Paper    = ResolvePaper(this),
        Orientation = PaperCatalog.ResolveAuto(Orientation, SourcePixels.Width, SourcePixels.Height),
        Margins  = new PrinterMargins(Length.FromMillimeters(MarginTopMm), Length.FromMillimeters(MarginBottomMm),
                                      Length.FromMillimeters(MarginLeftMm), Length.FromMillimeters(MarginRightMm)),
        Borderless = Borderless,
        Overlap    = Length.FromMillimeters(OverlapMm),
        Bleed      = Length.FromMillimeters(BleedMm),
        Dpi        = new Dpi(DpiValue),
    };
}

/// <summary>The result of planning: layout plus the output estimates (quality, estimated size).</summary>
public sealed record TilingPlanOutcome
{
    public required TileLayout Layout { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    /// <summary>True when a "cover" target size was satisfied by cropping the poster before tiling.</summary>
    public required bool CoverCropApplied { get; init; }
    public PrintQuality Quality { get; init; }
    public string QualityText { get; init; } = string.Empty;
    /// <summary>
    /// Total estimate for all sheets, in bytes.
    /// </summary>
    public long EstimatedBytes { get; init; }
}

/// <summary>
/// Tiling use case: input → plan with quality and size estimates.
/// </summary>
public static class TilingSession
{
    /// <summary>Derives the paper setup, computes the plan and estimates output size.</summary>
    public static TilingPlanOutcome Compute(TilingSessionInput input, TileFileFormat format)
    {
        var paperSetup = input.ToPaperSetup();

        // Target-size mode ignores Rows and Cols; grid mode ignores the poster width and height.
        TilingPlanResult plan = input.UseTargetSizeMode
            ? PosterCalculator.FromTargetSize(input.SourcePixels,
                Length.FromMillimeters(input.PosterWidthMm), Length.FromMillimeters(input.PosterHeightMm),
                paperSetup, input.Marks)
            : PosterCalculator.FromGrid(input.SourcePixels, input.Rows, input.Cols, paperSetup, input.Marks);

        TileLayout layout = plan.Build();

        // The 90 is passed as quality; sheet size comes from the request's SheetImagePixels, so
        // every sheet is assumed to have the same pixel size. Any format other than Jpeg or Tiff
        // is estimated as Png.
        long perSheetBytes = OutputEstimator.EstimateBytes(format switch
            {
                TileFileFormat.Jpeg => TileExportFormat.Jpeg,
                TileFileFormat.Tiff => TileExportFormat.Tiff,
                _ => TileExportFormat.Png,
            }, layout.Request.SheetImagePixels.Width, layout.Request.SheetImagePixels.Height, 90);
        // Quality is rated from the layout's effective DPI, not the requested DpiValue.
        PrintQuality quality = QualityAssessor.Rate(layout.EffectiveDpi);

        return new TilingPlanOutcome
        {
            Layout = layout,
            Warnings = plan.Warnings.Concat(layout.Warnings).ToList(),
            CoverCropApplied = plan.CoverCropApplied,
            Quality = quality,
            QualityText = QualityAssessor.Describe(quality),
            EstimatedBytes = checked(perSheetBytes * layout.SheetCount),
        };
    }
}
