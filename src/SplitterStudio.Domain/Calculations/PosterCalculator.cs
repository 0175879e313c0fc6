/*
 * Turns a source image size, a paper setup and either a target poster size or a row/column grid
 * into a TilingRequest, plus any warnings for the caller. Both entry points take the same path.
 * They get the printable area per sheet, take bleed off each side to get content capacity, convert
 * lengths to pixels at the setup's DPI, derive the overlap, then call BuildRequest. FromTargetSize
 * derives sheet counts from the wanted size. FromGrid takes the counts, derives the artwork size
 * and centre-crops the source when the aspect ratios differ by more than half a percent.
 */
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Papers;
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Domain.Calculations;

/// <summary>
/// The mathematics the user should never have to do themselves.
///
/// Two entry points cover the user's problem statements:
///  - FromTargetSize: "I want the finished artwork to be WxH" -> tiling plan.
///  - FromGrid: "I want a RxC grid" -> the artwork size that grid produces.
/// </summary>
public static class PosterCalculator
{
    public static TilingPlanResult FromTargetSize(
        PixelSize sourceImage, Length posterWidth, Length posterHeight,
        PaperSetup setup, MarkOptions marks)
    {
        // Checked first, so a missing image is reported before any paper or DPI problem.
        if (sourceImage.IsEmpty)
            throw new InvalidLayoutException("No source image is loaded.");
        // Zero and negative lengths are both refused, in millimetres, before any pixel conversion.
        if (posterWidth.Millimeters <= 0 || posterHeight.Millimeters <= 0)
            throw new InvalidLayoutException("Poster dimensions must be positive.");

        var printable = ResolvePrintable(setup);
        // Capacity may come out zero or negative after bleed; BuildRequest rejects that once it is
        // in pixels.
        var capacity = ContentCapacity(printable, setup.Bleed);

        // The wanted poster size in pixels becomes the canvas directly, independent of the source
        // image resolution.
        long wantW = setup.Dpi.PixelsFromLength(posterWidth);
        long wantH = setup.Dpi.PixelsFromLength(posterHeight);

        long capW = setup.Dpi.PixelsFromLength(capacity.Width);
        long capH = setup.Dpi.PixelsFromLength(capacity.Height);

        var warnings = new List<string>();
        // The overlap may be reset to zero here, with a warning appended to the list that is
        // returned.
        var (ovlX, ovlY) = OverlapPixels(capW, capH, setup, warnings);

        // Each further sheet advances the artwork by capacity minus overlap, so that stride is
        // passed alongside the full capacity.
        int cols = TilingEngine.MinSheetsFor(wantW, capW, capW - ovlX);
        int rows = TilingEngine.MinSheetsFor(wantH, capH, capH - ovlY);

        // The whole source image is the region and no crop is computed, even when its aspect
        // differs from the wanted poster.
        var request = BuildRequest(
            new PixelRect(0, 0, sourceImage.Width, sourceImage.Height),
            sourceImage,
            new PixelSize(wantW, wantH),
            rows, cols, capW, capH, ovlX, ovlY, printable, setup, marks);

        return new TilingPlanResult
        {
            Request = request,
            Warnings = warnings,
            CoverCropApplied = false,
            CropLossPercent = 0m
        };
    }

    public static TilingPlanResult FromGrid(
        PixelSize sourceImage, int rows, int cols,
        PaperSetup setup, MarkOptions marks)
    {
        if (sourceImage.IsEmpty)
            throw new InvalidLayoutException("No source image is loaded.");
        // Zero or negative counts are refused before any size is derived from them.
        if (rows < 1 || cols < 1)
            throw new InvalidLayoutException("Rows and columns must each be at least 1.");

        var printable = ResolvePrintable(setup);
        var capacity = ContentCapacity(printable, setup.Bleed);

        long capW = setup.Dpi.PixelsFromLength(capacity.Width);
        long capH = setup.Dpi.PixelsFromLength(capacity.Height);

        var warnings = new List<string>();
        var (ovlX, ovlY) = OverlapPixels(capW, capH, setup, warnings);

        // The artwork the grid produces, and the crop (if any) that reconciles
        // it with the source image.
        long artW = checked((cols - 1) * (capW - ovlX) + capW);
        // The first sheet counts in full and each further one adds only its stride: 3 rows of 2000
        // px with 100 px overlap give 2 × 1900 + 2000 = 5800 px. checked makes an overflow throw
        // instead of wrapping.
        long artH = checked((rows - 1) * (capH - ovlY) + capH);

        var region = new PixelRect(0, 0, sourceImage.Width, sourceImage.Height);
        bool crop = false;
        decimal loss = 0m;

        // An empty artwork has no aspect; it is left uncropped for BuildRequest to reject.
        decimal artAspect = artH > 0 ? (decimal)artW / artH : 0m;
        // Crops only when the relative aspect difference exceeds 0.5%. Art 5800×4000 has aspect
        // 1.45; a 3000×2000 image (1.5) differs by 0.05 / 1.45 ≈ 3.4%, so it is cropped.
        if (artAspect > 0 && Math.Abs(sourceImage.AspectRatio - artAspect) / artAspect > 0.005m)
        {
            region = CentreCoverCrop(region, artAspect);
            crop = true;
            // Loss is the share of source area discarded: the crop above keeps 2900×2000 of
            // 3000×2000, so about 3.3%.
            loss = 100m * (1m - (decimal)(region.Width * region.Height) /
                                 (decimal)(sourceImage.Width * sourceImage.Height));
            warnings.Add(
                $"The selected grid does not match the image aspect ratio. " +
                $"The image edges will be cropped ({loss:0.#}% of the image area) to avoid stretching.");
        }

        // The cropped region, not the whole image, is passed as the source, and the canvas is the
        // grid's own artwork size.
        var request = BuildRequest(
            region, sourceImage,
            new PixelSize(artW, artH),
            rows, cols, capW, capH, ovlX, ovlY, printable, setup, marks);

        return new TilingPlanResult
        {
            Request = request,
            Warnings = warnings,
            CoverCropApplied = crop,
            CropLossPercent = loss
        };
    }

    /// <summary>
    /// The largest rectangle with the given aspect ratio that fits inside
    /// <paramref name="region"/>, centred. Always cover-fit: a poster must
    /// never contain letterbox bars.
    /// </summary>
    public static PixelRect CentreCoverCrop(PixelRect region, decimal targetAspect)
    {
        long w, h;
        // A region wider than the target keeps its height and trims width; otherwise it keeps its
        // width and trims height, so 2000×3000 at aspect 1.0 becomes 2000×2000.
        if ((decimal)region.Width / region.Height > targetAspect)
        {
            h = region.Height;
            w = (long)Math.Round(h * targetAspect, MidpointRounding.AwayFromZero);
        }
        else
        {
            w = region.Width;
            h = (long)Math.Round(w / targetAspect, MidpointRounding.AwayFromZero);
        }
        // The clamps keep the crop inside the region whatever the rounding produced.
        w = Math.Min(w, region.Width);
        h = Math.Min(h, region.Height);

        // Integer halving centres the crop and leaves an odd leftover pixel on the right or
        // bottom. With width 3000 and crop 2900, x is region.X + 50.
        long x = region.X + (region.Width - w) / 2;
        long y = region.Y + (region.Height - h) / 2;
        return new PixelRect(x, y, w, h);
    }

    // ── helpers ────────────────────────────────────────────────────────

    private static (Length Width, Length Height) ResolvePrintable(PaperSetup setup)
    {
        var (pw, ph) = setup.Paper.GetSize(setup.Orientation);
        // Borderless sheets use the full paper size; otherwise the setup's margins reduce it.
        return setup.Borderless ? (pw, ph) : setup.Margins.ApplyTo(pw, ph);
    }

    private static (Length Width, Length Height) ContentCapacity(
        (Length Width, Length Height) printable, Length bleed)
    {
        // Zero or negative bleed leaves the area unchanged rather than enlarging it.
        if (bleed.Millimeters <= 0) return printable;
        // Bleed comes off both edges of each axis, hence the doubling.
        return (printable.Width - bleed * 2, printable.Height - bleed * 2);
    }

    private static (long X, long Y) OverlapPixels(
        long capW, long capH, PaperSetup setup, List<string> warnings)
    {
        // Both axes use one overlap length, so the two values start equal; they stay separate for
        // the per-axis checks against capacity.
        long ovlX = setup.Dpi.PixelsFromLength(setup.Overlap);
        long ovlY = setup.Dpi.PixelsFromLength(setup.Overlap);

        // An overlap that swallows an entire sheet on either axis is a configuration error,
        // not something to silently honour.
        if (ovlX >= capW || ovlY >= capH)
        {
            // A warning is added only for a positive requested overlap. Otherwise the failed check
            // means capacity is at most the overlap, and the values fall through to the clamp.
            if (setup.Overlap.Millimeters > 0)
            {
                warnings.Add("The overlap was ignored because it fills the whole printable area of the paper.");
                return (0, 0);
            }
        }
        // Past the check both overlaps already fit, so the clamp acts only on an empty capacity,
        // which BuildRequest rejects.
        return (Math.Min(ovlX, capW - 1), Math.Min(ovlY, capH - 1));
    }

    private static TilingRequest BuildRequest(
        PixelRect sourceRegion, PixelSize sourceImage, PixelSize canvas,
        int rows, int cols, long capW, long capH, long ovlX, long ovlY,
        (Length Width, Length Height) printable, PaperSetup setup, MarkOptions marks)
    {
        // Both entry points reach this check, so paper too small for the margins, bleed and DPI
        // gives one shared error.
        if (capW < 1 || capH < 1)
            throw new InvalidLayoutException(
                "The printable area is too small for the selected margins, bleed and DPI. " +
                "Reduce the printer margins or bleed.");

        // The bleed in pixels becomes the content inset inside each sheet image; non-positive
        // bleed gives no inset, matching ContentCapacity.
        long bleedX = setup.Bleed.Millimeters > 0 ? setup.Dpi.PixelsFromLength(setup.Bleed) : 0;
        long bleedY = setup.Bleed.Millimeters > 0 ? setup.Dpi.PixelsFromLength(setup.Bleed) : 0;

        return new TilingRequest
        {
            SourceRegion = sourceRegion,
            SourceImagePixels = sourceImage,
            CanvasPixels = canvas,
            Dpi = setup.Dpi,
            Rows = rows,
            Cols = cols,
            SheetContentPixels = new PixelSize(capW, capH),
            SheetImagePixels = new PixelSize(
                setup.Dpi.PixelsFromLength(printable.Width),
                setup.Dpi.PixelsFromLength(printable.Height)),
            ContentInsetX = bleedX,
            ContentInsetY = bleedY,
            OverlapPxX = ovlX,
            OverlapPxY = ovlY,
            Marks = marks,
            Paper = setup.Paper,
            ResolvedOrientation = PaperCatalog.ResolveAuto(
                setup.Orientation, sourceImage.Width, sourceImage.Height),
            Margins = setup.Margins,
            Borderless = setup.Borderless,
            RequestedOverlap = setup.Overlap,
            RequestedBleed = setup.Bleed,
            PrintableWidth = printable.Width,
            PrintableHeight = printable.Height
        };
    }
}
