using System.Diagnostics;
using NetVips;
using SplitterStudio.Application.Services;
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Tiling;
using SplitterStudio.Infrastructure.Imaging;
using Enums = NetVips.Enums;

namespace SplitterStudio.Infrastructure.Export;

/// <summary>
/// Writes one image file per sheet: the sheet's whole printable image, with the tile's poster
/// content cut from the source, its bleed band and the enabled marks.
/// </summary>
public sealed class TileExporterImpl : ITileExporter
{
    private static readonly double[] White = { 255, 255, 255 };
    private static readonly double[] Black = { 0, 0, 0 };

    private readonly VipsImageEngine _engine;
    private readonly IAppLog _log;

    public TileExporterImpl(VipsImageEngine engine, IAppLog log)
    {
        _engine = engine;
        _log = log;
    }

    public ExportResult ExportTiles(
        string sourceImagePath,
        TileLayout layout,
        TileFileFormat format,
        int jpegQuality,
        string outputDirectory,
        string baseFileName,
        IProgressSink progress)
    {
        var stopwatch = Stopwatch.StartNew();
        var extension = format switch
        {
            TileFileFormat.Png => ".png",
            TileFileFormat.Jpeg => ".jpg",
            TileFileFormat.Tiff => ".tif",
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
        Directory.CreateDirectory(outputDirectory);

        var artifacts = new List<TileArtifact>(layout.Tiles.Count);
        foreach (var tile in layout.Tiles)
        {
            if (progress.IsCancelled)
            {
                throw new OperationCanceledException("Tile export cancelled by user.");
            }

            progress.Report(new ProgressReport("Exporting tiles", artifacts.Count, layout.Tiles.Count, tile.Label));

            // A label style that writes no label names the file by its 1-based sheet number.
            var name = string.IsNullOrEmpty(tile.Label) ? (tile.Index + 1).ToString() : tile.Label;
            var file = Path.Combine(outputDirectory, $"{baseFileName}_{name}{extension}");

            // The content is cut and resampled losslessly into a file of its own per tile, so
            // libvips' load cache never hands back an earlier tile.
            var contentFile = Path.Combine(Path.GetTempPath(), $"splitter-{Guid.NewGuid():N}.png");
            try
            {
                _engine.ExtractRegionToFile(
                    sourceImagePath,
                    SourceRegionOf(tile.ContentOnCanvas, layout.Request),
                    new PixelSize(tile.ContentOnSheet.Width, tile.ContentOnSheet.Height),
                    contentFile,
                    TileFileFormat.Png,
                    jpegQuality);
                WriteSheet(contentFile, tile, layout.Request, file, format, jpegQuality);
            }
            finally
            {
                File.Delete(contentFile);
            }

            artifacts.Add(new TileArtifact(tile, file, new FileInfo(file).Length));
        }

        progress.Report(new ProgressReport("Exporting tiles", artifacts.Count, artifacts.Count, "Complete"));
        _log.Info($"Exported {artifacts.Count} tiles to {outputDirectory}");
        return new ExportResult(outputDirectory, artifacts, artifacts.Sum(a => a.FileSizeBytes), stopwatch.Elapsed);
    }

    /// <summary>
    /// Maps a canvas rectangle back into the request's source region, axis by axis. Both edges are
    /// mapped, so neighbouring tiles meet on the same source pixel.
    /// </summary>
    private static PixelRect SourceRegionOf(PixelRect onCanvas, TilingRequest request)
    {
        var region = request.SourceRegion;
        var canvas = request.CanvasPixels;
        long x0 = region.X + onCanvas.X * region.Width / canvas.Width;
        long x1 = region.X + onCanvas.Right * region.Width / canvas.Width;
        long y0 = region.Y + onCanvas.Y * region.Height / canvas.Height;
        long y1 = region.Y + onCanvas.Bottom * region.Height / canvas.Height;
        return new PixelRect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    private static void WriteSheet(
        string contentFile, TileSpec tile, TilingRequest request, string file, TileFileFormat format, int jpegQuality)
    {
        using var loaded = Image.NewFromFile(contentFile, access: Enums.Access.Random);
        // Marks are drawn in black ink on white paper, so the content becomes 8-bit sRGB with any
        // transparency flattened onto white.
        using var rgb = loaded.Colourspace(Enums.Interpretation.Srgb);
        using var content = rgb.HasAlpha() ? rgb.Flatten(background: White) : rgb.Copy();

        // The bleed band repeats the content's edge pixels; what lies past it on a partial sheet
        // stays white.
        using var bled = content.Embed(
            (int)tile.ContentOnSheet.X, (int)tile.ContentOnSheet.Y,
            (int)(content.Width + 2 * tile.ContentOnSheet.X), (int)(content.Height + 2 * tile.ContentOnSheet.Y),
            extend: Enums.Extend.Copy);
        using var sheet = bled.Embed(
            0, 0, (int)tile.SheetImagePixels.Width, (int)tile.SheetImagePixels.Height,
            extend: Enums.Extend.Background, background: White);
        using var marked = sheet.Mutate(m => DrawMarks(m, tile, request));
        // The resolution (pixels per millimetre) lets other programs size the sheet physically.
        var perMm = (double)(request.Dpi.Value / Length.MmPerInch);
        using var output = marked.Copy(xres: perMm, yres: perMm);
        VipsImageEngine.Save(output, file, format, jpegQuality);
    }

    private static void DrawMarks(MutableImage sheet, TileSpec tile, TilingRequest request)
    {
        var marks = request.Marks;
        var dpi = request.Dpi;
        int length = (int)dpi.PixelsFromLength(marks.CropMarkLength);
        int gap = (int)dpi.PixelsFromLength(marks.CropMarkGap);
        int stroke = Math.Max(1, (int)dpi.PixelsFromLength(Length.FromMillimeters(0.25m)));
        // Every mark sits outside the content, its middle this far from the content edge.
        int reach = gap + length / 2;

        var c = tile.ContentOnSheet;
        int left = (int)c.X, top = (int)c.Y, right = (int)c.Right, bottom = (int)c.Bottom;

        if (marks.CropMarks)
        {
            // Each corner gets two strokes that continue its edges outwards.
            foreach (var (x, sx) in new[] { (left, -1), (right, 1) })
            {
                foreach (var (y, sy) in new[] { (top, -1), (bottom, 1) })
                {
                    Bar(sheet, x + sx * reach, y, length, stroke);
                    Bar(sheet, x, y + sy * reach, stroke, length);
                }
            }
        }

        int midX = (left + right) / 2, midY = (top + bottom) / 2;
        var edgeMiddles = new[]
        {
            (midX, top - reach, true),
            (midX, bottom + reach, true),
            (left - reach, midY, false),
            (right + reach, midY, false),
        };
        foreach (var (x, y, vertical) in edgeMiddles)
        {
            if (marks.CenterMarks)
            {
                // A stroke square to the edge, pointing at its middle.
                Bar(sheet, x, y, vertical ? stroke : length, vertical ? length : stroke);
            }

            if (marks.RegistrationMarks)
            {
                for (int ring = 0; ring < stroke; ring++)
                {
                    sheet.DrawCircle(Black, x, y, length / 2 - ring);
                }

                Bar(sheet, x, y, length, stroke);
                Bar(sheet, x, y, stroke, length);
            }
        }

        if (!string.IsNullOrEmpty(tile.Label))
        {
            int margin = (int)dpi.PixelsFromLength(marks.LabelMargin);
            using var text = Image.Text(tile.Label, font: "sans bold 14", dpi: (int)dpi.Value);
            sheet.DrawMask(Black, text, margin, margin);
        }
    }

    /// <summary>A filled rectangle centred on (x, y); drawing clips it to the sheet.</summary>
    private static void Bar(MutableImage sheet, int x, int y, int width, int height)
        => sheet.DrawRect(Black, x - width / 2, y - height / 2, width, height, fill: true);
}
