/*
 * Runs the tile exporter from the shared container on generated sources and checks the written
 * sheets pixel by pixel. It covers one full-size file per tile named after its label, a bleed that
 * repeats the content with white beyond it on partial sheets, each tile drawn from its own part of
 * a cover-cropped source, marks drawn only when enabled, JPEG output, and cancellation before any
 * file is written.
 */
using SplitterStudio.Application.Services;
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Tests;

public class TileExportTests
{
    private static readonly double[] Red = { 200, 30, 30 };
    private static readonly double[] White = { 255, 255, 255 };

    /// <summary>
    /// Exports at JPEG quality 90 into an "out" subfolder with base name "poster", using a fresh
    /// RecordingSink when none is given.
    /// </summary>
    private static ExportResult Export(string source, TileLayout layout, string folder, IProgressSink? sink = null,
        TileFileFormat format = TileFileFormat.Png)
        => TestSupport.Get<ITileExporter>()
            .ExportTiles(source, layout, format, 90, Path.Combine(folder, "out"), "poster", sink ?? new RecordingSink());

    /// <summary>A3 at 50 DPI with 5 mm margins: a 1000 x 600 mm poster leaves a partial last column.</summary>
    private static TileLayout PartialLayout(MarkOptions marks, decimal bleedMm = 5)
        => TestSupport.Plan(1200, 900, i => i with
        {
            UseTargetSizeMode = true, PosterWidthMm = 1000, PosterHeightMm = 600, Marks = marks, BleedMm = bleedMm,
        }).Layout;

    [Fact]
    public void GenerateTilesWritesOneFullSheetPerTileInOrder()
    {
        var folder = TestSupport.NewFolder();
        var source = TestSupport.MakePng(folder, 1200, 900, Red);
        var layout = PartialLayout(new MarkOptions());
        var sink = new RecordingSink();

        var result = Export(source, layout, folder, sink);

        Assert.Equal(layout.Tiles.Select(t => $"poster_{t.Label}.png"), result.Tiles.Select(a => Path.GetFileName(a.FilePath)));
        Assert.Equal(result.Tiles.Sum(a => new FileInfo(a.FilePath).Length), result.TotalBytes);
        foreach (var artifact in result.Tiles)
        {
            using var image = NetVips.Image.NewFromFile(artifact.FilePath);
            Assert.Equal(artifact.Spec.SheetImagePixels, new PixelSize(image.Width, image.Height));
        }
        // The last report counts every tile as done.
        Assert.Equal(layout.Tiles.Count, sink.Reports[^1].Current);
        // The label is written in black 4 mm (8 px) in from the sheet's top-left corner.
        using (var first = NetVips.Image.NewFromFile(result.Tiles[0].FilePath))
        using (var labelArea = first[0].ExtractArea(8, 8, 30, 12))
        {
            // A band-0 minimum under 100 means some dark label pixels fall inside the 30 x 12 px
            // area.
            Assert.True(labelArea.Min() < 100);
        }

        // The last column is partial: its bleed band repeats the content, and past it the sheet is white.
        var partial = result.Tiles.Single(a => a.Spec.Row == 0 && a.Spec.Col == layout.Cols - 1);
        var content = partial.Spec.ContentOnSheet;
        var midY = (int)(content.Y + content.Height / 2);
        Assert.False(partial.Spec.FillsWidth);
        // content.X is the bleed width, so these points lie halfway into the left and right bleed
        // bands, both of which repeat the red content.
        Assert.Equal(Red, TestSupport.PixelAt(partial.FilePath, (int)content.X / 2, midY));
        Assert.Equal(Red, TestSupport.PixelAt(partial.FilePath, (int)(content.Right + content.X / 2), midY));
        // The sheet's last column lies past the bleed and stays white.
        Assert.Equal(White, TestSupport.PixelAt(partial.FilePath, (int)partial.Spec.SheetImagePixels.Width - 1, midY));
    }

    [Fact]
    public void EachSheetCarriesItsOwnPartOfTheCoverCroppedSource()
    {
        var folder = TestSupport.NewFolder();
        var source = TestSupport.MakeRamp(folder, 3000, 1000);
        // Two landscape A3 sheets side by side are narrower than the 3:1 source, so its sides are cropped away.
        var layout = TestSupport.Plan(3000, 1000, i => i with { Rows = 1, Cols = 2, Marks = MarkOptions.None }).Layout;

        var result = Export(source, layout, folder);

        var region = layout.Request.SourceRegion;
        Assert.True(region.X > 0);
        foreach (var artifact in result.Tiles)
        {
            var tile = artifact.Spec;
            // Maps the tile's left canvas edge back into the source the way the exporter does, but
            // in floating point.
            var sourceX = region.X + (double)tile.ContentOnCanvas.X * region.Width / layout.CanvasPixels.Width;
            var pixel = TestSupport.PixelAt(artifact.FilePath, (int)tile.ContentOnSheet.X, (int)tile.ContentOnSheet.Y + 20);
            // The ramp value at source x is x × 255 / 2999; ±3 allows for integer rounding and
            // resampling.
            Assert.InRange(pixel[0], sourceX * 255 / 2999 - 3, sourceX * 255 / 2999 + 3);
        }
    }

    [Fact]
    public void EnabledMarksAreDrawnAndDisabledOnesAreNot()
    {
        var folder = TestSupport.NewFolder();
        var source = TestSupport.MakePng(folder, 1200, 900, Red);
        // Both layouts have no bleed, and both exports take the first row's last sheet, which is
        // partial, so marks right of its content land on white paper.
        var on = PartialLayout(new MarkOptions { CropMarks = true, CenterMarks = true, LabelStyle = LabelStyle.None }, 0);
        var off = PartialLayout(MarkOptions.None, 0);

        var marked = Export(source, on, TestSupport.NewFolder()).Tiles[on.Cols - 1];
        var plain = Export(source, off, TestSupport.NewFolder()).Tiles[off.Cols - 1];

        // The crop mark continues the top edge to the right of the content; the centre mark
        // stands to the right of the middle of the right edge.
        var content = marked.Spec.ContentOnSheet;
        var reach = 3 + 8 / 2;   // 1.5 mm gap and half of 4 mm at 50 DPI
        var cropMark = ((int)content.Right + reach, (int)content.Y);
        var centreMark = ((int)content.Right + reach, (int)(content.Y + content.Height / 2));
        foreach (var (x, y) in new[] { cropMark, centreMark })
        {
            // Marks are pure black, and the same pixel in the unmarked export stays white.
            Assert.Equal(new double[] { 0, 0, 0 }, TestSupport.PixelAt(marked.FilePath, x, y));
            Assert.Equal(White, TestSupport.PixelAt(plain.FilePath, x, y));
        }
        // With no label the file takes the sheet number.
        Assert.Equal($"poster_{on.Cols}.png", Path.GetFileName(marked.FilePath));
    }

    [Fact]
    public void JpegTilesAreWrittenAsJpeg()
    {
        var folder = TestSupport.NewFolder();
        var source = TestSupport.MakePng(folder, 1200, 900, Red);

        var result = Export(source, PartialLayout(new MarkOptions()), folder, format: TileFileFormat.Jpeg);

        Assert.All(result.Tiles, a => Assert.Equal(".jpg", Path.GetExtension(a.FilePath)));
        using var image = NetVips.Image.NewFromFile(result.Tiles[0].FilePath);
        // The vips-loader field names the loader libvips used to read the file, which starts with
        // "jpeg" for JPEG files.
        Assert.StartsWith("jpeg", (string)image.Get("vips-loader"));
    }

    [Fact]
    public void CancelStopsBeforeTheNextTile()
    {
        var folder = TestSupport.NewFolder();
        var source = TestSupport.MakePng(folder, 1200, 900, Red);

        Assert.Throws<OperationCanceledException>(
            () => Export(source, PartialLayout(new MarkOptions()), folder, new RecordingSink { IsCancelled = true }));
        // The output folder is created before the loop, so it exists but must hold no files.
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "out")));
    }
}
