/*
 * Reads image metadata, writes a downscaled PNG proxy, and cuts a pixel region into a resampled
 * tile file, all through NetVips and libvips. Every public operation first calls
 * EnsureInitialized, which uses a lock and a static flag shared by all instances so libvips is
 * started only once. Metadata probing and region extraction open the file for random access, while
 * proxy creation opens it sequentially. Save is the single switch that picks the encoder for a
 * TileFileFormat.
 */
using NetVips;
using SplitterStudio.Application.Services;
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Models;
using SplitterStudio.Domain.Tiling;
using Enums = NetVips.Enums;

namespace SplitterStudio.Infrastructure.Imaging;

/// <summary>
/// libvips (via NetVips) backed image engine — enables huge TIFF tiling with bounded memory.
/// </summary>
public sealed class VipsImageEngine : IImageEngine
{
    /// <summary>
    /// This flag is read and set only inside the lock on InitLock.
    /// </summary>
    private static bool _initialized;
    private static readonly object InitLock = new();

    /// <summary>
    /// Creating and disposing a 1×1 black image is enough to start libvips. Later calls return as
    /// soon as the flag is set.
    /// </summary>
    public static void EnsureInitialized()
    {
        lock (InitLock)
        {
            if (_initialized) return;
            using var _ = Image.Black(1, 1); // force libvips init
            _initialized = true;
        }
    }

    public ImageMetadata ProbeMetadata(string filePath)
    {
        EnsureInitialized();
        using var image = Image.NewFromFile(filePath, access: Enums.Access.Random);

        var fields = image.GetFields();
        decimal? dpiX = null, dpiY = null;
        // The resolution fields are optional. A missing field leaves that DPI as null rather than
        // zero, and a present one is multiplied by Length.MmPerInch and rounded to two decimals.
        if (fields.Contains("xres"))
        {
            // libvips stores density as pixels/mm for most loaders → convert to DPI.
            var xres = Convert.ToDouble(image.Get("xres"));
            dpiX = (decimal)Math.Round(xres * (double)Length.MmPerInch, 2);
        }
        if (fields.Contains("yres"))
        {
            var yres = Convert.ToDouble(image.Get("yres"));
            dpiY = (decimal)Math.Round(yres * (double)Length.MmPerInch, 2);
        }

        // Without a vips-loader field, loader stays null and DescribeFormat reports "Unknown".
        string? loader = fields.Contains("vips-loader") ? image.Get("vips-loader") as string : null;

        // HasAlpha is true if either libvips detects an alpha band or the image carries an "alpha"
        // field.
        return new ImageMetadata
        {
            FilePath = filePath,
            WidthPx = image.Width,
            HeightPx = image.Height,
            FileSizeBytes = new FileInfo(filePath).Length,
            FormatName = DescribeFormat(loader),
            ColorSpace = image.Interpretation.ToString().ToLowerInvariant(),
            BitsPerSample = BitsPerSample(image.Format),
            HasAlpha = image.HasAlpha() || fields.Contains("alpha"),
            HasIccProfile = fields.Contains("icc-profile-data"),
            EmbeddedDpiX = dpiX,
            EmbeddedDpiY = dpiY,
        };
    }

    public string CreateProxy(string filePath, int maxEdgePx, string destDirectory)
    {
        EnsureInitialized();
        Directory.CreateDirectory(destDirectory);
        // The proxy is named after the source file's name without its extension, with ".proxy.png"
        // appended, inside destDirectory.
        var dest = Path.Combine(destDirectory, Path.GetFileNameWithoutExtension(filePath) + ".proxy.png");

        using var image = Image.NewFromFile(filePath, access: Enums.Access.Sequential);
        // Thumbnail preserves aspect ratio.
        using var proxy = image.ThumbnailImage(maxEdgePx);
        proxy.WriteToFile(dest);
        return dest;
    }

    public void ExtractRegionToFile(
        string filePath,
        PixelRect region,
        PixelSize outputPixels,
        string destFile,
        TileFileFormat format,
        int jpegQuality)
    {
        EnsureInitialized();

        using var source = Image.NewFromFile(filePath, access: Enums.Access.Random);

        // Clamp the extraction region to the actual source bounds (defensive against rounding drift).
        var left = Math.Clamp(region.X, 0, source.Width - 1);
        var top = Math.Clamp(region.Y, 0, source.Height - 1);
        // The clamps keep the region inside the image and at least 1 pixel in size. For example,
        // with a source 1000 pixels wide, a region starting at X 990 with width 20 is cut to width
        // 10.
        var width = Math.Clamp(region.Width, 1, source.Width - left);
        var height = Math.Clamp(region.Height, 1, source.Height - top);

        using var cropped = source.ExtractArea((int)left, (int)top, (int)width, (int)height);

        // working starts as the crop and is replaced only by a resize. The finally block therefore
        // disposes only that resized copy, because the crop is already disposed by its using.
        var working = cropped;
        try
        {
            // Resample when the requested output size differs from the extracted area.
            if (outputPixels.Width != cropped.Width || outputPixels.Height != cropped.Height)
            {
                // The two axes are scaled independently. For example, a 1000×500 crop requested as
                // 2000×1000 uses 2.0 for both, but unequal ratios would change the aspect.
                var hScale = (double)outputPixels.Width / cropped.Width;
                var vScale = (double)outputPixels.Height / cropped.Height;
                working = cropped.Resize(hScale, vscale: vScale);
            }

            Save(working, destFile, format, jpegQuality);
        }
        finally
        {
            if (!ReferenceEquals(working, cropped)) working.Dispose();
        }
    }

    /// <summary>
    /// Encodes an image in a tile file format; the tile exporter saves its sheets through here too.
    /// </summary>
    internal static void Save(Image image, string destFile, TileFileFormat format, int jpegQuality)
    {
        // The PNG case relies on libvips choosing the saver from destFile's extension. JPEG uses
        // the given quality, and TIFF uses LZW compression.
        switch (format)
        {
            case TileFileFormat.Png:
                image.WriteToFile(destFile);
                break;

            case TileFileFormat.Jpeg:
                image.Jpegsave(destFile, q: jpegQuality);
                break;

            case TileFileFormat.Tiff:
                image.Tiffsave(
                    destFile,
                    compression: Enums.ForeignTiffCompression.Lzw);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    /// <summary>
    /// Maps each band format to bits per sample. Formats not listed, such as Complex, report 8.
    /// </summary>
    private static int BitsPerSample(Enums.BandFormat format) => format switch
    {
        Enums.BandFormat.Uchar or Enums.BandFormat.Char => 8,
        Enums.BandFormat.Ushort or Enums.BandFormat.Short => 16,
        Enums.BandFormat.Uint or Enums.BandFormat.Int or Enums.BandFormat.Float => 32,
        Enums.BandFormat.Double or Enums.BandFormat.Dpcomplex => 64,
        _ => 8,
    };

    /// <summary>
    /// Matches the lowercased loader name by prefix; for example, "tiffload" becomes "TIFF". Any
    /// unmatched loader is returned unchanged, in its original case.
    /// </summary>
    private static string DescribeFormat(string? loader) => loader?.ToLowerInvariant() switch
    {
        null => "Unknown",
        var l when l.StartsWith("png") => "PNG",
        var l when l.StartsWith("jpeg") => "JPEG",
        var l when l.StartsWith("tiff") => "TIFF",
        var l when l.StartsWith("webp") => "WebP",
        var l when l.StartsWith("magick") => "BMP/other",
        _ => loader,
    };
}
