namespace SplitterStudio.Domain.Dimensions;

/// <summary>
/// Raster resolution in dots per inch. The single place that decides how an inch
/// distance becomes a pixel count.
/// </summary>
public readonly record struct Dpi
{
    public Dpi(decimal value)
    {
        // The range check guarantees Value is never zero, which keeps division by Value in
        // LengthFromPixels valid.
        if (value < 1m || value > 10_000m)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "DPI must be between 1 and 10000.");
        }

        Value = value;
    }

    public Dpi(int value)
        : this((decimal)value)
    {
    }

    public decimal Value { get; }

    public static Dpi D72 => new(72m);
    public static Dpi D96 => new(96m);
    public static Dpi D150 => new(150m);
    public static Dpi D200 => new(200m);
    public static Dpi D300 => new(300m);
    public static Dpi D600 => new(600m);

    /// <summary>Converts a distance in inches to whole pixels (rounded half away from zero).</summary>
    public long PixelsFromInches(decimal inches) => (long)decimal.Round(inches * Value, 0, MidpointRounding.AwayFromZero);

    /// <summary>Converts a <see cref="Length"/> to whole pixels.</summary>
    public long PixelsFromLength(Length length) => PixelsFromInches(length.Inches);

    /// <summary>Converts a pixel count back to a <see cref="Length"/>.</summary>
    public Length LengthFromPixels(long pixels) => Length.FromInches(pixels / Value);

    /// <summary>
    /// Trailing zeros are dropped, so 300 prints as "300 DPI" and 150.5 as "150.5 DPI".
    /// </summary>
    public override string ToString() => $"{Value:0.#} DPI";
}
