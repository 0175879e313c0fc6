namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Splits one poster into a (<see cref="TilingRequest.Rows"/> × <see cref="TilingRequest.Cols"/>) grid of printable sheets.
/// </summary>
/// <remarks>
/// <para>
/// Tiling is done in raster pixels, not millimetres. Every sheet is the same size and
/// they advance by one shared step, which is what makes the overlap band line up
/// exactly between neighbouring sheets.
/// </para>
/// <para>
/// Edge sheets are never padded out to a full sheet: when the poster runs out, the
/// remaining sheets are <em>partial</em> — they keep their full image size and only
/// cover the remaining poster width/height. See
/// <see cref="TileSpec.FillsWidth"/> and <see cref="TileSpec.FillsHeight"/>.
/// </para>
/// </remarks>
public static class TilingEngine
{
    public static TileLayout Compute(TilingRequest request)
    {
        Validate(request);

        long strideX = request.SheetContentPixels.Width - request.OverlapPxX;
        long strideY = request.SheetContentPixels.Height - request.OverlapPxY;

        var tiles = new List<TileSpec>(request.Rows * request.Cols);
        int index = 0;

        for (int row = 0; row < request.Rows; row++)
        {
            for (int col = 0; col < request.Cols; col++)
            {
                // Origins are multiples of one shared stride (sheet content minus overlap), so
                // each sheet starts exactly one overlap band before the previous sheet's content
                // ends. With 1000 px content and 100 px overlap, columns start at 0, 900, 1800.
                long x = checked(col * strideX);
                long y = checked(row * strideY);

                // The last column or row is clipped to what remains of the canvas instead of being
                // padded. A 2500 px canvas gives the third column 2500 − 1800 = 700 px, so that
                // sheet is partial.
                long contentWidth = Math.Min(request.SheetContentPixels.Width, request.CanvasPixels.Width - x);
                long contentHeight = Math.Min(request.SheetContentPixels.Height, request.CanvasPixels.Height - y);

                // Validate rejects grids that are larger than needed, so this skip does not
                // normally happen. The check still keeps zero-width or negative regions out of the
                // layout, and Index only advances for tiles that are actually added.
                if (contentWidth <= 0 || contentHeight <= 0)
                {
                    continue;
                }

                var contentOnSheet = new PixelRect(
                    request.ContentInsetX,
                    request.ContentInsetY,
                    contentWidth,
                    contentHeight);

                tiles.Add(new TileSpec
                {
                    Row = row,
                    Col = col,
                    Index = index++,
                    Label = TileLabeler.Label(request.Marks.LabelStyle, row, col, request.Rows, request.Cols),
                    ContentOnCanvas = new PixelRect(x, y, contentWidth, contentHeight),
                    ContentOnSheet = contentOnSheet,
                    SheetImagePixels = request.SheetImagePixels,
                    Edges = new TileEdges(
                        Left: col == 0 ? TileEdgeKind.Trim : TileEdgeKind.Seam,
                        Top: row == 0 ? TileEdgeKind.Trim : TileEdgeKind.Seam,
                        Right: x + contentWidth < request.CanvasPixels.Width ? TileEdgeKind.Seam : TileEdgeKind.Trim,
                        Bottom: y + contentHeight < request.CanvasPixels.Height ? TileEdgeKind.Seam : TileEdgeKind.Trim),
                    FillsWidth = contentWidth == request.SheetContentPixels.Width,
                    FillsHeight = contentHeight == request.SheetContentPixels.Height,
                });
            }
        }

        // Tiles are stored row-major, so Index matches reading order.
        return new TileLayout { Request = request, Tiles = tiles };
    }

    private static void Validate(TilingRequest r)
    {
        if (r.SourceRegion.IsEmpty)
        {
            throw new InvalidLayoutException("The source image region is empty.");
        }

        if (r.CanvasPixels.IsEmpty)
        {
            throw new InvalidLayoutException("The poster size resolves to zero pixels at the selected DPI.");
        }

        if (r.Rows < 1 || r.Cols < 1)
        {
            throw new InvalidLayoutException("Rows and columns must each be at least 1.");
        }

        long sheetW = r.SheetContentPixels.Width;
        long sheetH = r.SheetContentPixels.Height;

        if (sheetW < 1 || sheetH < 1)
        {
            throw new InvalidLayoutException("The printable area is too small. Reduce printer margins, bleed or overlap.");
        }

        if (r.OverlapPxX < 0 || r.OverlapPxY < 0)
        {
            throw new InvalidLayoutException("Overlap cannot be negative.");
        }

        // Overlap must be smaller than the content on each axis. This keeps the stride at 1 or
        // more, and MinSheetsFor divides by the stride.
        if (r.OverlapPxX >= sheetW || r.OverlapPxY >= sheetH)
        {
            throw new InvalidLayoutException(
                "The overlap is as large as (or larger than) the printable area. Reduce the overlap so neighbouring sheets can still advance the poster.");
        }

        long strideX = sheetW - r.OverlapPxX;
        long strideY = sheetH - r.OverlapPxY;

        // The grid must equal the minimum exactly in both directions. Too few sheets leave part of
        // the poster uncovered, and too many would produce sheets with no content.
        int minCols = MinSheetsFor(r.CanvasPixels.Width, sheetW, strideX);
        int minRows = MinSheetsFor(r.CanvasPixels.Height, sheetH, strideY);

        if (r.Cols < minCols || r.Rows < minRows)
        {
            throw new InvalidLayoutException(
                $"A {r.Cols} × {r.Rows} grid cannot cover this poster on the selected paper. " +
                $"At least {minCols} × {minRows} sheets are required.");
        }

        if (r.Cols > minCols || r.Rows > minRows)
        {
            throw new InvalidLayoutException(
                $"A {r.Cols} × {r.Rows} grid is larger than required " +
                $"({minCols} × {minRows} sheets cover this poster).");
        }
    }

    /// <summary>
    /// Fewest sheets of <paramref name="capacityPx"/> (advancing by <paramref name="stepPx"/>)
    /// needed to cover a poster of <paramref name="totalPx"/>.
    /// Exposed for callers that want to pre-size a grid before calling <see cref="Compute"/>.
    /// </summary>
    public static int MinSheetsFor(long totalPx, long capacityPx, long stepPx)
    {
        // Any poster that fits on one sheet needs one sheet, including one whose size is exactly
        // the capacity.
        if (totalPx <= capacityPx)
        {
            return 1;
        }

        // The first sheet covers the full capacity, and each extra sheet adds one step. For total
        // 2500, capacity 1000 and step 900: ceil(1500 / 900) + 1 = 3. Using decimal keeps the
        // ceiling exact for long inputs.
        return (int)Math.Ceiling((decimal)(totalPx - capacityPx) / stepPx) + 1;
    }
}
