/*
 * Holds a non-negative physical length as a millimeter decimal rounded to six places. Inches and
 * centimeters are converted on entry and exit, using 25.4 mm per inch. Every operator builds its
 * result through the constructor, so the same rounding and non-negative check apply to computed
 * values.
 */
namespace SplitterStudio.Domain.Dimensions;

/// <summary>
/// Canonical physical length. Normalized to millimeters internally; conversion
/// to other units happens only at the UI boundary.
/// </summary>
public readonly record struct Length : IComparable<Length>, IEquatable<Length>
{
    public const decimal MmPerInch = 25.4m;

    private readonly decimal mm;

    public Length(decimal millimeters)
    {
        if (millimeters < 0m)
            throw new ArgumentOutOfRangeException(nameof(millimeters), "Length cannot be negative.");
        // Rounding to six places makes equality compare the stored values. For example, one third
        // of an inch is 8.4666666… mm, which is stored as 8.466667.
        mm = decimal.Round(millimeters, 6, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The default struct holds 0 mm without calling the constructor.
    /// </summary>
    public static Length Zero => default;

    public static Length FromMillimeters(decimal mm) => new(mm);
    public static Length FromCentimeters(decimal cm) => new(cm * 10m);
    public static Length FromInches(decimal inches) => new(inches * MmPerInch);

    public static Length From(decimal value, LengthUnit unit) => unit switch
    {
        LengthUnit.Millimeter => FromMillimeters(value),
        LengthUnit.Centimeter => FromCentimeters(value),
        LengthUnit.Inch => FromInches(value),
        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
    };

    public decimal Millimeters => mm;
    public decimal Centimeters => mm / 10m;
    public decimal Inches => mm / MmPerInch;

    public decimal ToUnit(LengthUnit unit) => unit switch
    {
        LengthUnit.Millimeter => Millimeters,
        LengthUnit.Centimeter => Centimeters,
        LengthUnit.Inch => Inches,
        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
    };

    public static Length operator +(Length a, Length b) => new(a.mm + b.mm);
    /// <summary>
    /// Subtracting a larger length from a smaller one throws ArgumentOutOfRangeException instead of
    /// clamping to zero.
    /// </summary>
    public static Length operator -(Length a, Length b) => new(a.mm - b.mm);
    public static Length operator *(Length a, decimal factor) => new(a.mm * factor);

    public int CompareTo(Length other) => mm.CompareTo(other.mm);

    /// <summary>
    /// Shows at most two decimals, so 8.466667 prints as "8.47 mm".
    /// </summary>
    public override string ToString() => $"{mm:0.##} mm";
}
