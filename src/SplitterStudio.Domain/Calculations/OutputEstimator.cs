namespace SplitterStudio.Domain.Calculations;

/// <summary>
/// Rough output-size estimators for tile exports. These are deliberately
/// conservative planning aids; exact artwork compression still depends on the
/// source content and chosen format parameters.
/// </summary>
public static class OutputEstimator
{
    public static long EstimateBytes(TileExportFormat format, long widthPx, long heightPx, int jpegQuality = 90)
    {
        // Raw pixel count; checked throws on overflow instead of wrapping.
        var rawBytes = checked(widthPx * heightPx);
        return format switch
        {
            TileExportFormat.Png => (long)(rawBytes * 3L / 2.6),
            TileExportFormat.Jpeg => jpegQuality <= 75 ? rawBytes * 3L / 22L : jpegQuality <= 90 ? rawBytes * 3L / 14L : rawBytes * 3L / 9L,
            TileExportFormat.Tiff => (long)(rawBytes * 3L / 1.4),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };
    }

    public static string DescribeBytes(long bytes)
    {
        const double kb = 1024d;
        const double mb = kb * 1024d;
        const double gb = mb * 1024d;

        // Uses binary units, so 1,536 bytes shows as 1.5 KB.
        return (double)bytes switch
        {
            >= gb => $"{bytes / gb:0.0} GB",
            >= mb => $"{bytes / mb:0.#} MB",
            >= kb => $"{bytes / kb:0.#} KB",
            _ => $"{bytes} B",
        };
    }
}
