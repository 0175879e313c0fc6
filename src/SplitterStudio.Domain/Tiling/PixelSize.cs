namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Integer pixel dimensions of an image (source or canvas).
/// </summary>
public readonly record struct PixelSize(long Width, long Height)
{
    public static readonly PixelSize Empty = new(0, 0);

    /// <summary>
    /// checked makes an overflowing product throw instead of wrapping; a non-positive side gives
    /// area 0.
    /// </summary>
    public long Area => Width > 0 && Height > 0 ? checked(Width * Height) : 0;
    public double MegaPixels => Area / 1_000_000.0;
    /// <summary>
    /// A zero or negative height returns 0 instead of dividing by zero.
    /// </summary>
    public decimal AspectRatio => Height > 0 ? (decimal)Width / Height : 0m;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public override string ToString() => $"{Width} × {Height} px";
}
