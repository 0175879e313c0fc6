/*
 * Holds an image's file path, pixel dimensions, file size, format, colour details and optional
 * embedded DPI as an immutable record, and exposes the dimensions as a PixelSize with its
 * megapixel count.
 */
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Domain.Models;

public sealed record ImageMetadata
{
    public required string FilePath { get; init; }

    public required long WidthPx { get; init; }

    public required long HeightPx { get; init; }

    public required long FileSizeBytes { get; init; }

    public required string FormatName { get; init; }

    public required string ColorSpace { get; init; }

    public required int BitsPerSample { get; init; }

    public required bool HasAlpha { get; init; }

    public required bool HasIccProfile { get; init; }

    public string? IccProfileDescription { get; init; }

    public decimal? EmbeddedDpiX { get; init; }

    public decimal? EmbeddedDpiY { get; init; }

    /// <summary>
    /// Built fresh from WidthPx and HeightPx on each read, so it always matches them.
    /// </summary>
    public PixelSize Pixels => new(WidthPx, HeightPx);

    public double MegaPixels => Pixels.MegaPixels;
}
