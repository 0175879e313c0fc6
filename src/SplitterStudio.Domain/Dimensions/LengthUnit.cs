namespace SplitterStudio.Domain.Dimensions;

/// <summary>
/// Units in which a length is measured.
/// </summary>
public enum LengthUnit
{
    /// <summary>
    /// Millimeter is the unit behind Length.Millimeters, which the calculator checks.
    /// </summary>
    Millimeter,
    Centimeter,
    Inch
}
