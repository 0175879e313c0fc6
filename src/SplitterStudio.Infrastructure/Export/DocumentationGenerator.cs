/*
 * Produces printable assembly documentation for a tile layout: two PNG overview images drawn with
 * System.Drawing, and a three-page A4 PDF drawn with PdfSharp. The contact sheet and assembly map
 * both go through RenderOverview and differ only in title and in whether seam edges are marked.
 * The PDF pages are added in a fixed order: specification overview, tile map, then assembly steps.
 * Every public method reports progress as 0 of 1 before its work and 1 of 1 after it, then returns
 * the path it was given. The static constructor installs WindowsSystemFontResolver once, before
 * the class is first used.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SplitterStudio.Application.Services;
using SplitterStudio.Domain.Tiling;
using SplitterStudio.Infrastructure.Pdf;

namespace SplitterStudio.Infrastructure.Export;

/// <summary>Contact sheet, numbered tile map / assembly diagram and a multi-page print instruction PDF.</summary>
public sealed class DocumentationGenerator : IDocumentationGenerator
{
    /// <summary>
    /// A static constructor runs once, before the first instance or static member is used, so the
    /// resolver is in place before any XFont below is built.
    /// </summary>
    static DocumentationGenerator()
        => WindowsSystemFontResolver.Install();

    // ---- Overview / maps -------------------------------------------------

    public string CreateContactSheet(TileLayout layout, string destFile, IProgressSink progress)
    {
        progress.Report(new ProgressReport("Contact sheet", 0, 1));
        // The bitmap is disposed by the using as soon as it is saved, so only the PNG file
        // outlives the call.
        using var bmp = RenderOverview(layout, title: "CONTACT SHEET");
        bmp.Save(destFile, ImageFormat.Png);
        progress.Report(new ProgressReport("Contact sheet", 1, 1));
        return destFile;
    }

    public string CreateAssemblyMap(TileLayout layout, string destFile, IProgressSink progress)
    {
        progress.Report(new ProgressReport("Assembly map", 0, 1));
        using var bmp = RenderOverview(layout, emphasizeSeams: true, title: "ASSEMBLY MAP");
        bmp.Save(destFile, ImageFormat.Png);
        progress.Report(new ProgressReport("Assembly map", 1, 1));
        return destFile;
    }

    /// <summary>
    /// Each sheet is drawn as a 220-unit cell plus an 80-unit label strip, with 8-unit gaps and
    /// 40-unit outer margins. The caller owns and must dispose the returned bitmap.
    /// </summary>
    private static Bitmap RenderOverview(TileLayout layout, bool emphasizeSeams = false,
                                         string title = "CONTACT SHEET")
    {
        const int cell = 220, gap = 8;
        var cols = layout.Cols;
        var rows = layout.Rows;

        // Worked example for 3 columns: 80 + 3×220 + 2×8 = 756 pixels wide.
        var width = 80 + cols * cell + (cols - 1) * gap;
        // Worked example for 2 rows: 80 + 2×300 + 8 + 70 = 758 pixels high. The final 70 is the
        // band where the title and summary are drawn.
        var height = 80 + rows * (cell + 80) + (rows - 1) * gap + 70;

        var bmp = new Bitmap(width, height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(24, 24, 28));
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Header
        using var titleFont = new Font("Segoe UI", 18f, FontStyle.Bold);
        using var infoFont = new Font("Consolas", 15f, FontStyle.Bold);
        using var smallFont = new Font("Segoe UI", 10f);
        // The title and summary sit in the bottom band, 56 and 26 pixels above the image edge.
        g.DrawString(title, titleFont, Brushes.White, 40, height - 56);
        g.DrawString(
            $"{cols} × {rows} = {layout.SheetCount} sheets - assemble row by row, top to bottom",
            smallFont, Brushes.LightGray, 40, height - 26);

        // Placement comes from each tile's Col and Row, not from enumeration order, so the order
        // of layout.Tiles does not affect the picture.
        foreach (var tile in layout.Tiles)
        {
            // For example, Col 2 gives ox = 40 + 2×228 = 496, and Row 1 gives oy = 40 + 308 = 348.
            var ox = 40 + tile.Col * (cell + gap);
            var oy = 40 + tile.Row * (cell + 80 + gap);

            // Sheet rectangle with tile number and label.
            g.FillRectangle(Brushes.WhiteSmoke, ox, oy, cell, cell + 80);
            g.DrawRectangle(Pens.DimGray, ox, oy, cell, cell + 80);

            if (emphasizeSeams)
            {
                // Highlight seam edges.
                if (tile.Edges.Left == TileEdgeKind.Seam)
                    g.DrawLine(Pens.OrangeRed, ox + 14, oy, ox + 14, oy + cell + 80);
                if (tile.Edges.Top == TileEdgeKind.Seam)
                    g.DrawLine(Pens.OrangeRed, ox, oy + 14, ox + cell, oy + 14);
            }

            // The label is placed with fixed offsets from the cell centre rather than measured, so
            // longer labels sit off-centre.
            g.DrawString(tile.Label, infoFont, Brushes.Black, ox + cell / 2 - 22, oy + cell / 2 - 20);
            // Index is zero-based, so adding 1 prints sheet numbers starting at #1.
            g.DrawString($"#{tile.Index + 1}", smallFont, Brushes.Gray, ox + 6, oy + cell + 80 - 24);
        }

        return bmp;
    }

    // ---- Print instruction PDF -------------------------------------------

    public string CreatePrintInstructionsPdf(
        TileLayout layout, string posterName, string destFile, IProgressSink progress)
    {
        progress.Report(new ProgressReport("Print instructions PDF", 0, 1));

        var doc = new PdfDocument();
        doc.Info.Title = $"{posterName} - Print Instructions";
        doc.Info.Author = "Splitter Studio";

        // The page order here fixes the order of pages in the saved PDF.
        AddOverviewPage(doc, layout, posterName);
        AddTileMapPage(doc, layout);
        AddAssemblyPage(doc, layout);

        doc.Save(destFile);
        progress.Report(new ProgressReport("Print instructions PDF", 1, 1));
        return destFile;
    }

    /// <summary>
    /// The page lays out the specification rows first, then the print-scale box, then up to six
    /// warnings. y always holds the current baseline in points, measured down from the top.
    /// </summary>
    private static void AddOverviewPage(PdfDocument doc, TileLayout layout, string posterName)
    {
        // Formats a Length in both units. For example, 420 mm becomes "420 mm (16.54")", because
        // 420 / 25.4 = 16.535.
        string Mm(Domain.Dimensions.Length l) => $"{l.Millimeters:0.#} mm ({l.Inches:0.##}\")";

        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Segoe UI", 16, XFontStyleEx.Bold);
        var headFont = new XFont("Segoe UI", 11, XFontStyleEx.Bold);
        var bodyFont = new XFont("Segoe UI", 10.5);
        var smallFont = new XFont("Segoe UI", 9);

        double y = 56, x = 50;
        gfx.DrawString($"{posterName} - Print Instructions", titleFont, XBrushes.Black, x, y);
        y += 34;

        // Each entry is a (label, value) pair. The bleed note appears only when the requested
        // bleed is greater than 0 mm.
        var kv = new[]
        {
            ("Final poster size", $"{Mm(layout.PosterWidth)} × {Mm(layout.PosterHeight)}"),
            ("Paper", $"{layout.Paper.Name} {layout.Request.ResolvedOrientation}" +
                      (layout.Request.Borderless ? " (borderless)" : string.Empty)),
            ("Printer margins", $"{layout.Request.Margins.Top.Millimeters:0.#} / {layout.Request.Margins.Bottom.Millimeters:0.#} / {layout.Request.Margins.Left.Millimeters:0.#} / {layout.Request.Margins.Right.Millimeters:0.#} mm (T/B/L/R)"),
            ("Printable area", $"{Mm(layout.Request.PrintableWidth)} × {Mm(layout.Request.PrintableHeight)}"),
            ("Grid", $"{layout.Cols} columns × {layout.Rows} rows = {layout.SheetCount} sheets"),
            ("Target DPI", $"{layout.Dpi.Value:0}"),
            ("Effective DPI (source data)", $"{layout.EffectiveDpi:0} DPI"),
            ("Overlap per seam", $"{layout.OverlapActualHorizontal.Millimeters:0.##} mm horizontal, {layout.OverlapActualVertical.Millimeters:0.##} mm vertical"),
            ("Bleed", $"{layout.Request.RequestedBleed.Millimeters:0.#} mm" +
                      (layout.Request.RequestedBleed.Millimeters > 0 ? " - trim edge pixels are extended into the bleed zone" : string.Empty)),
            ("Source image", $"{layout.Request.SourceImagePixels.Width} × {layout.Request.SourceImagePixels.Height} px"),
        };

        // Labels go at x and values at x + 190. Each row advances 22 points.
        foreach (var (label, value) in kv)
        {
            gfx.DrawString(label, headFont, XBrushes.Black, x, y);
            gfx.DrawString(value, bodyFont, XBrushes.Black, x + 190, y);
            y += 22;
        }

        y += 14;

        // Scale warning box.
        const int boxHeight = 74;
        // On A4, which is about 595 points wide, this leaves a box about 495 points wide between
        // the 50-point margins.
        var boxWidth = page.Width.Point - 2 * x;
        gfx.DrawRectangle(XPens.Black, x, y, boxWidth, boxHeight);
        gfx.DrawString("IMPORTANT - PRINT SCALE", headFont, XBrushes.Black, x + 12, y + 20);
        gfx.DrawString("Print every tile at 100% scale (Actual Size). Disable 'Fit to page' and any driver", smallFont,
                    XBrushes.Black, x + 12, y + 38);
        gfx.DrawString("shrink/expand options. Fit-to-page changes the physical dimensions of the poster.", smallFont,
                    XBrushes.Black, x + 12, y + 51);
        gfx.DrawString("Verify with the printed test square before assembling.", smallFont, XBrushes.Black, x + 12, y + 64);

        // Warnings
        var warnings = layout.Warnings.ToList();
        // The Warnings heading and text start below the box only when there are warnings. Only the
        // first six are printed, each wrapped at 95 characters with 13 points per line.
        if (warnings.Count > 0)
        {
            y += boxHeight + 26;
            gfx.DrawString("Warnings", headFont, XBrushes.Black, x, y);
            y += 20;
            foreach (var w in warnings.Take(6))
            {
                // simple word wrap
                foreach (var line in Wrap(w, 95))
                {
                    gfx.DrawString(line, smallFont, XBrushes.DarkRed, x, y);
                    y += 13;
                }
                y += 4;
            }
        }
    }

    /// <summary>
    /// Draws the grid at a smaller scale than the PNG: 110-point cells with a 30-point label strip
    /// and 6-point gaps.
    /// </summary>
    private static void AddTileMapPage(PdfDocument doc, TileLayout layout)
    {
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Segoe UI", 14, XFontStyleEx.Bold);
        var mapFont = new XFont("Consolas", 13, XFontStyleEx.Bold);
        var smallFont = new XFont("Segoe UI", 9);

        double x = 50, y = 60;
        gfx.DrawString("Tile Map", titleFont, XBrushes.Black, x, y);
        gfx.DrawString("Numbers show the recommended print order.", smallFont, XBrushes.Gray, x, y + 18);
        y += 44;

        const double cell = 110, gap = 6;
        foreach (var tile in layout.Tiles)
        {
            // For example, Col 3 gives tx = 50 + 3×116 = 398.
            var tx = x + tile.Col * (cell + gap);
            var ty = y + tile.Row * (cell + 30 + gap);

            gfx.DrawRectangle(XPens.DimGray, tx, ty, cell, cell + 30);
            gfx.DrawRectangle(XPens.Black, tx, ty, cell, cell + 30);

            gfx.DrawString(tile.Label, mapFont, XBrushes.Black, tx + cell / 2 - 18, ty + (cell + 30) / 2);
            gfx.DrawString($"#{tile.Index + 1}", smallFont, XBrushes.Gray, tx + 6, ty + cell + 30 - 8);
        }
    }

    /// <summary>
    /// Prints six fixed steps, where the third step depends on the overlap, followed by a seam
    /// reference with one paragraph per axis.
    /// </summary>
    private static void AddAssemblyPage(PdfDocument doc, TileLayout layout)
    {
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.A4;
        using var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Segoe UI", 14, XFontStyleEx.Bold);
        var headFont = new XFont("Segoe UI", 11, XFontStyleEx.Bold);
        var bodyFont = new XFont("Segoe UI", 10.5);

        double x = 50, y = 60;
        gfx.DrawString("Assembly & Trimming", titleFont, XBrushes.Black, x, y);
        y += 30;

        // The third step becomes the trim-one-edge instruction when either axis has a positive
        // overlap; otherwise it becomes the butt-join instruction.
        var steps = new[]
        {
            "Print all tiles at 100% scale on the selected paper.",
            "Let prints dry completely before trimming (inkjet ink smears easily).",
            (layout.OverlapActualHorizontal.Millimeters > 0 || layout.OverlapActualVertical.Millimeters > 0)
                ? "Trim ONE overlapping edge of each tile along its printed seam line - never both sides."
                : "Tiles butt together exactly; align edges carefully when assembling.",
            "Trim using the printed crop marks: cut from mark to mark on each trimmed side.",
            "Assemble row by row starting from the top-left tile (A1), checking alignment every sheet.",
            "Fix sheets to your backing surface working from the centre outwards to avoid bubbles.",
        };

        foreach (var step in steps)
        {
            foreach (var line in Wrap(step, 92))
            {
                gfx.DrawString(line, bodyFont, XBrushes.Black, x, y);
                y += 17;
            }
            y += 10;
        }

        // Seam reference
        y += 16;
        gfx.DrawString("Seam reference", headFont, XBrushes.Black, x, y);
        y += 20;
        // The two axes are tested independently, so one seam direction can describe an overlap
        // while the other says the edges meet exactly.
        var hOverlap = layout.OverlapActualHorizontal.Millimeters > 0;
        var vOverlap = layout.OverlapActualVertical.Millimeters > 0;
        var line1 = hOverlap
            ? $"Horizontal seams carry a {layout.OverlapActualHorizontal.Millimeters:0.##} mm overlap strip. Trim it away on the RIGHT edge of the LEFT tile only."
            : "There is no horizontal overlap: tile edges meet exactly.";
        var line2 = vOverlap
            ? $"Vertical seams carry a {layout.OverlapActualVertical.Millimeters:0.##} mm overlap strip. Trim it away on the BOTTOM edge of the UPPER tile only."
            : "There is no vertical overlap: tile edges meet exactly.";
        foreach (var l in Wrap(line1, 92))
        {
            gfx.DrawString(l, bodyFont, XBrushes.Black, x, y);
            y += 17;
        }
        y += 8;
        foreach (var l in Wrap(line2, 92))
        {
            gfx.DrawString(l, bodyFont, XBrushes.Black, x, y);
            y += 17;
        }
    }

    /// <summary>
    /// Greedy wrapping on single spaces. A word is added to the current line while the line,
    /// including the joining space, stays within maxChars. For example, "aaa bbb ccc" with maxChars
    /// 7 gives "aaa bbb" and "ccc".
    /// </summary>
    private static IReadOnlyList<string> Wrap(string text, int maxChars)
    {
        var words = text.Split(' ');
        var lines = new List<string>();
        var current = string.Empty;
        foreach (var w in words)
        {
            // The first word on a line is always taken, so a word longer than maxChars stays on
            // its own line without being broken.
            if (current.Length == 0) { current = w; continue; }
            if (current.Length + 1 + w.Length <= maxChars) current += ' ' + w;
            else { lines.Add(current); current = w; }
        }
        // For an empty input, current stays empty and no line is added, so an empty list is
        // returned.
        if (current.Length > 0) lines.Add(current);
        return lines;
    }
}
