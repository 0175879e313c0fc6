/*
 * Tests that exported tiles and three generated documents (contact sheet, assembly map,
 * print-instructions PDF) are packed into one ZIP, and that a cancelled sink makes the packager
 * throw. Each test works in a fresh folder made by TestSupport.NewFolder.
 */
using System.IO.Compression;
using PdfSharp.Pdf.IO;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Tests;

public class ZipExportTests
{
    [Fact]
    public void ExportZipPacksTheTilesWithTheirThreeDocuments()
    {
        var folder = TestSupport.NewFolder();
        var source = TestSupport.MakePng(folder, 1200, 900, new double[] { 40, 160, 90 });
        // The layout is planned for a 1200 x 900 source in target-size mode at 1000 x 600 mm, and
        // is shared by the tile export and all three documents.
        var layout = TestSupport.Plan(1200, 900, i => i with { UseTargetSizeMode = true, PosterWidthMm = 1000, PosterHeightMm = 600 }).Layout;
        var tileFolder = Path.Combine(folder, "Poster_tiles");
        var tiles = TestSupport.Get<ITileExporter>().ExportTiles(source, layout, TileFileFormat.Png, 90, tileFolder, "Poster", new RecordingSink());
        var docs = TestSupport.Get<IDocumentationGenerator>();
        var sink = new RecordingSink();

        // As the shell joins them: documents beside the tiles, the ZIP beside their folder.
        var contactSheet = docs.CreateContactSheet(layout, Path.Combine(tileFolder, "contact-sheet.png"), sink);
        var map = docs.CreateAssemblyMap(layout, Path.Combine(tileFolder, "assembly-map.png"), sink);
        var pdf = docs.CreatePrintInstructionsPdf(layout, "Poster", Path.Combine(tileFolder, "print-instructions.pdf"), sink);
        // Each tile is archived under its own file name, so entries sit flat at the ZIP root.
        var files = tiles.Tiles.Select(t => (t.FilePath, Path.GetFileName(t.FilePath))).ToList();
        files.Add((contactSheet, "contact-sheet.png"));
        files.Add((map, "assembly-map.png"));
        files.Add((pdf, "print-instructions.pdf"));
        var zip = TestSupport.Get<IZipPackager>().CreateZip(files, Path.Combine(folder, "Poster_tiles.zip"), sink);

        // Three 220 px columns and three 300 px rows, 8 px apart, in a 40 px border with a 70 px footer.
        foreach (var png in new[] { contactSheet, map })
        {
            using var image = NetVips.Image.NewFromFile(png);
            // Width is 40 + 3 x 220 + 2 x 8 + 40 = 756; height is 40 + 3 x 300 + 2 x 8 + 40 + 70 =
            // 1066.
            Assert.Equal((756, 1066), (image.Width, image.Height));
        }
        using (var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
        {
            Assert.Equal((3, "Poster - Print Instructions"), (document.PageCount, document.Info.Title));
        }
        using var archive = ZipFile.OpenRead(zip);
        // The sequences are compared in order, so entries must follow the order of the list passed
        // to CreateZip.
        Assert.Equal(files.Select(f => f.Item2), archive.Entries.Select(e => e.FullName));
        // The entry's uncompressed length must equal the PDF's size on disk.
        Assert.Equal(new FileInfo(pdf).Length, archive.GetEntry("print-instructions.pdf")!.Length);
    }

    [Fact]
    public void CancellingThePackagerStopsBeforeTheNextFile()
    {
        var folder = TestSupport.NewFolder();
        var file = TestSupport.MakePng(folder, 10, 10, new double[] { 0, 0, 0 });
        // The sink is cancelled before CreateZip is called, so cancellation is in effect before
        // the first file.
        var sink = new RecordingSink { IsCancelled = true };

        Assert.Throws<OperationCanceledException>(
            () => TestSupport.Get<IZipPackager>().CreateZip(new[] { (file, "a.png") }, Path.Combine(folder, "out.zip"), sink));
        // No progress reports may be recorded before the exception.
        Assert.Empty(sink.Reports);
    }
}
