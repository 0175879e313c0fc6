/*
 * Checks poster planning through TestSupport.Plan and the domain helpers it relies on: target-size
 * and grid modes, cover cropping, rejection of impossible layouts, grid suggestions, engine
 * validation, tile positions and edges, dropped overlap, paper lookup, unit limits, labels, print
 * order, quality ratings and size estimates. Most expected numbers follow from the shared setup's
 * 787 x 545 px of content per sheet, which advances by a stride of 777 x 535 px once the 10 px
 * overlap is taken off.
 */
using SplitterStudio.Application.Workflows;
using SplitterStudio.Domain.Calculations;
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Papers;
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Tests;

/// <summary>
/// Planning at 50 DPI on A3 with 5 mm margins, overlap and bleed: each sheet holds 787 x 545 px of
/// poster on landscape paper, 10 px of it overlap.
/// </summary>
public class PlanningTests
{
    [Fact]
    public void TargetSizeModeScalesTheWholeImageToTheWantedPoster()
    {
        // 1000 x 600 mm at 50 DPI is 1969 x 1181 px. Three columns reach 787 + 2 × 777 = 2341 ≥
        // 1969 while two reach only 1564, and three rows reach 545 + 2 × 535 = 1615 ≥ 1181 while
        // two reach 1080.
        var outcome = TestSupport.Plan(1200, 900, i => i with { UseTargetSizeMode = true, PosterWidthMm = 1000, PosterHeightMm = 600 });
        var layout = outcome.Layout;

        Assert.Equal((3, 3, 9), (layout.Cols, layout.Rows, layout.SheetCount));
        Assert.Equal(new PixelSize(1969, 1181), layout.CanvasPixels);
        // Target-size mode scales the whole source, so the region stays the full 1200 x 900 and
        // nothing is cover-cropped.
        Assert.Equal(new PixelRect(0, 0, 1200, 900), layout.Request.SourceRegion);
        Assert.False(outcome.CoverCropApplied);
        Assert.Equal(Orientation.Landscape, layout.Request.ResolvedOrientation);
        // 1200 px over 39.4 inches is about 30 DPI: upscaled, and rated accordingly.
        Assert.Contains(outcome.Warnings, w => w.Contains("upscaled"));
        Assert.Equal(PrintQuality.Insufficient, outcome.Quality);
        var sheet = layout.Request.SheetImagePixels;
        // The estimate is nine times one sheet's PNG estimate at quality 90, counting the full
        // sheet image even for partial sheets.
        Assert.Equal(9 * OutputEstimator.EstimateBytes(TileExportFormat.Png, sheet.Width, sheet.Height, 90), outcome.EstimatedBytes);
    }

    [Fact]
    public void GridModeCoverCropsTheSourceToTheGridsShape()
    {
        var outcome = TestSupport.Plan(3000, 1000, i => i with { Rows = 1, Cols = 2 });
        var layout = outcome.Layout;

        // Two sheets give 787 + 777 = 1564 x 545 px, wider than 3:1 is not, so the sides go.
        Assert.Equal(new PixelSize(1564, 545), layout.CanvasPixels);
        Assert.True(outcome.CoverCropApplied);
        // Keeping all 1000 px of height, the width must be 1000 × 1564 / 545 ≈ 2870, so (3000 −
        // 2870) / 2 = 65 px go from each side.
        Assert.Equal(new PixelRect(65, 0, 2870, 1000), layout.Request.SourceRegion);
        // 130 of 3000 columns removed is 4.3% of the area.
        Assert.Contains(outcome.Warnings, w => w.Contains("(4.3% of the image area)"));
        // The second sheet starts one stride, 777 px, in and is a full 787 px wide, ending exactly
        // at the 1564 px canvas width.
        Assert.Equal(new PixelRect(777, 0, 787, 545), layout.Tiles[1].ContentOnCanvas);
    }

    [Theory]
    [InlineData(2)]
    [InlineData(1)] // one row of no height gives an artwork with no aspect to crop to
    public void ALayoutWithNoPrintableAreaIsRejected(int rows)
    {
        // 143.5 mm margins leave 10 mm of paper height, all of it taken by the bleed.
        var ex = Assert.Throws<InvalidLayoutException>(() => TestSupport.Plan(1200, 900, i => i with
        {
            MarginTopMm = 143.5m, MarginBottomMm = 143.5m, MarginLeftMm = 143.5m, MarginRightMm = 143.5m,
            Rows = rows, OverlapMm = 0,
        }));
        // Both row counts must fail with the same message.
        Assert.Contains("printable area is too small", ex.Message);
    }

    [Fact]
    public void EverySuggestionIsAGridThatPlans()
    {
        // Rows and columns are left unset; the suggestions supply them.
        var input = new TilingSessionInput { SourcePixels = new(3000, 1000), DpiValue = 50 };

        var options = AutoLayoutOptimizer.Suggest(input.SourcePixels, input.ToPaperSetup());

        // The optimiser must offer between two and four grids, the first marked Recommended and
        // the rest Alternative.
        Assert.InRange(options.Count, 2, 4);
        Assert.Equal(new[] { "Recommended" }, options.Take(1).Select(o => o.Note));
        Assert.All(options.Skip(1), o => Assert.Equal("Alternative", o.Note));
        // Suggestions must already be sorted by sheet count, then by waste.
        Assert.Equal(options.OrderBy(o => o.Sheets).ThenBy(o => o.WastePercent), options);
        foreach (var option in options)
        {
            // Each suggested grid is fed back through the session and must keep its rows, columns
            // and sheet count.
            var layout = TilingSession.Compute(input with { Rows = option.Rows, Cols = option.Cols }, default).Layout;
            Assert.Equal((option.Rows, option.Cols, option.Sheets), (layout.Rows, layout.Cols, layout.SheetCount));
        }
    }

    [Fact]
    public void TheEngineAcceptsOnlyTheGridThatExactlyCoversThePoster()
    {
        var request = TestSupport.Plan(1200, 900, i => i with { UseTargetSizeMode = true, PosterWidthMm = 1000, PosterHeightMm = 600 })
            .Layout.Request;

        // Three columns already cover 1969 px, so four are too many; two rows reach only 1080 of
        // the 1181 px needed.
        Assert.Contains("larger than required", Assert.Throws<InvalidLayoutException>(
            () => TilingEngine.Compute(request with { Cols = 4 })).Message);
        Assert.Contains("cannot cover", Assert.Throws<InvalidLayoutException>(
            () => TilingEngine.Compute(request with { Rows = 2 })).Message);
        // An overlap equal to the 787 px content width would leave a stride of zero; a negative
        // overlap is refused as well.
        Assert.Throws<InvalidLayoutException>(() => TilingEngine.Compute(request with { OverlapPxX = 787 }));
        Assert.Throws<InvalidLayoutException>(() => TilingEngine.Compute(request with { OverlapPxY = -1 }));
        Assert.Throws<InvalidLayoutException>(() => TilingEngine.Compute(request with { SourceRegion = PixelRect.Empty }));
    }

    [Fact]
    public void SheetsAdvanceByOneStrideAndKnowTheirEdges()
    {
        var layout = TestSupport.Plan(1200, 900, i => i with { UseTargetSizeMode = true, PosterWidthMm = 1000, PosterHeightMm = 600 }).Layout;

        Assert.Equal(Enumerable.Range(0, 9), layout.Tiles.Select(t => t.Index));
        // The first row's sheets start 0, 777 and 1554 px in, one stride apart.
        Assert.Equal(new long[] { 0, 777, 1554 }, layout.Tiles.Take(3).Select(t => t.ContentOnCanvas.X));
        var last = layout.Tiles[^1];
        // The last sheet keeps the full image size but covers only what is left of the canvas.
        Assert.Equal(new PixelRect(1554, 1070, 415, 111), last.ContentOnCanvas);
        // On the sheet the content starts past the 10 px bleed band, 5 mm at 50 DPI.
        Assert.Equal(new PixelRect(10, 10, 415, 111), last.ContentOnSheet);
        Assert.Equal(layout.Request.SheetImagePixels, last.SheetImagePixels);
        Assert.True(last.IsPartial);
        // The first and last sheets have trim and seam edges in opposite positions: outer edges
        // trim, edges shared with a neighbour seams.
        Assert.Equal(new TileEdges(TileEdgeKind.Seam, TileEdgeKind.Seam, TileEdgeKind.Trim, TileEdgeKind.Trim), last.Edges);
        Assert.Equal(new TileEdges(TileEdgeKind.Trim, TileEdgeKind.Trim, TileEdgeKind.Seam, TileEdgeKind.Seam), layout.Tiles[0].Edges);
        // Labels give rows letters and columns numbers, and tiles run across a row before moving
        // to the next.
        Assert.Equal(new[] { "A1", "A2", "A3", "B1" }, layout.Tiles.Take(4).Select(t => t.Label));
    }

    [Theory]
    [InlineData(500)]
    [InlineData(300)] // fills the 277 mm height of the landscape sheet's content, not its 400 mm width
    public void AnOverlapThatFillsTheSheetIsDroppedWithAWarning(int overlapMm)
    {
        var outcome = TestSupport.Plan(1200, 900, i => i with
        {
            UseTargetSizeMode = true, PosterWidthMm = 1000, PosterHeightMm = 600, OverlapMm = overlapMm,
        });

        // With the overlap dropped, the stride equals the content, and three sheets still cover
        // each way: 3 × 787 = 2361 ≥ 1969 and 3 × 545 = 1635 ≥ 1181.
        Assert.Equal((0L, 0L), (outcome.Layout.Request.OverlapPxX, outcome.Layout.Request.OverlapPxY));
        Assert.Equal((3, 3), (outcome.Layout.Cols, outcome.Layout.Rows));
        Assert.Contains(outcome.Warnings, w => w.Contains("overlap was ignored"));
    }

    [Fact]
    public void PaperResolvesFromItsNameOrTheCustomSize()
    {
        // Paper names match regardless of case, and the name "Custom" without UseCustomPaper
        // resolves to A3.
        Assert.Equal(PaperCatalog.A4, TilingSessionInput.ResolvePaper(new() { PaperName = "a4" }));
        Assert.Equal(PaperCatalog.A3, TilingSessionInput.ResolvePaper(new() { PaperName = "Custom" }));
        Assert.Equal((Length.FromInches(11), Length.FromInches(17)),
            TilingSessionInput.ResolvePaper(new() { PaperName = "Ledger" }).GetSize(Orientation.Portrait));
        var custom = TilingSessionInput.ResolvePaper(new() { UseCustomPaper = true, CustomPaperWidthMm = 100, CustomPaperHeightMm = 150 });
        Assert.Equal((100m, 150m, true), (custom.PortraitWidthMm, custom.PortraitHeightMm, custom.IsCustom));
        Assert.Equal((Length.FromMillimeters(420), Length.FromMillimeters(297)), PaperCatalog.A3.GetSize(Orientation.Landscape));
        // Auto picks portrait for a square source and landscape only for a wider one; an explicit
        // orientation is kept as given.
        Assert.Equal(Orientation.Portrait, PaperCatalog.ResolveAuto(Orientation.Auto, 3000, 3000));
        Assert.Equal(Orientation.Landscape, PaperCatalog.ResolveAuto(Orientation.Auto, 4000, 3000));
        Assert.Equal(Orientation.Portrait, PaperCatalog.ResolveAuto(Orientation.Portrait, 4000, 3000));
    }

    [Fact]
    public void LengthsAndResolutionsRefuseImpossibleValues()
    {
        // Subtracting a longer length from a shorter one must throw rather than give a negative
        // length.
        Assert.Throws<ArgumentOutOfRangeException>(() => Length.FromMillimeters(5) - Length.FromMillimeters(6));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Dpi(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new Dpi(10_001));
        Assert.Equal(25.4m, Length.FromInches(1).Millimeters);
        Assert.Equal(3000L, Dpi.D300.PixelsFromLength(Length.FromInches(10)));
        // 1.5 px at 1 DPI becomes 2, not 1.
        Assert.Equal(2L, new Dpi(1).PixelsFromInches(1.5m));
    }

    [Fact]
    public void SheetCountsLabelsAndPrintOrderFollowTheirRules()
    {
        // The four counts fit n sheets covering 1000 + 900 × (n − 1): two cover 1900 and three
        // cover 2800, so 2800 needs three and 2801 needs four.
        Assert.Equal(1, TilingEngine.MinSheetsFor(1000, 1000, 900));
        Assert.Equal(3, TilingEngine.MinSheetsFor(2500, 1000, 900));
        Assert.Equal(3, TilingEngine.MinSheetsFor(2800, 1000, 900));
        Assert.Equal(4, TilingEngine.MinSheetsFor(2801, 1000, 900));

        // Zero-based row 27 is the 28th row, "AB" in spreadsheet letters, and zero-based column 2
        // is "3".
        Assert.Equal("AB3", TileLabeler.Label(LabelStyle.Excel, 27, 2, 30, 3));
        // Row 1, column 2 in a three-column grid is sheet 1 × 3 + 2 + 1 = 6; with 30 columns it is
        // 33, padded to three digits for 300 sheets.
        Assert.Equal("6", TileLabeler.Label(LabelStyle.Sequential, 1, 2, 2, 3));
        Assert.Equal("033", TileLabeler.Label(LabelStyle.ZeroPadded, 1, 2, 10, 30));
        Assert.Equal("R2C3", TileLabeler.Label(LabelStyle.RowColumn, 1, 2, 2, 3));
        Assert.Equal(string.Empty, TileLabeler.Label(LabelStyle.None, 1, 2, 2, 3));

        var layout = TestSupport.Plan(3000, 2000, i => i with { Rows = 2, Cols = 2 }).Layout;
        var order = new PrintOrder(ScanAxis.ColumnMajor, HorizontalDirection.RightToLeft).Order(layout);
        // Column-major from the right visits column 1 top to bottom, then column 0.
        Assert.Equal(new[] { (0, 1), (1, 1), (0, 0), (1, 0) }, order.Select(t => (t.Row, t.Col)));
    }

    [Fact]
    public void QualityAndSizesAreDescribedByTheirThresholds()
    {
        // 300 DPI is the lowest Excellent value, just below it is Very good, and 79.9 falls to
        // Insufficient.
        Assert.Equal(PrintQuality.Excellent, QualityAssessor.Rate(300));
        Assert.Equal(PrintQuality.VeryGood, QualityAssessor.Rate(299.9m));
        Assert.Equal(PrintQuality.Fair, QualityAssessor.Rate(110));
        Assert.Equal(PrintQuality.Insufficient, QualityAssessor.Rate(79.9m));
        Assert.Equal("Very good", QualityAssessor.Describe(PrintQuality.VeryGood));
        // 1536 bytes is 1.5 × 1024, shown in KB; 512 stays in bytes.
        Assert.Equal("1.5 KB", OutputEstimator.DescribeBytes(1536));
        Assert.Equal("512 B", OutputEstimator.DescribeBytes(512));
        Assert.Equal(3333L, OutputEstimator.EstimateBytes(TileExportFormat.Jpeg, 100, 100, 95));
        // A square crop of 3000 x 2000 keeps the full height and centres 2000 px of width, taking
        // 500 px from each side.
        Assert.Equal(new PixelRect(500, 0, 2000, 2000), PosterCalculator.CentreCoverCrop(new PixelRect(0, 0, 3000, 2000), 1m));
    }
}
