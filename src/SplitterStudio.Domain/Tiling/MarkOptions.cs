using SplitterStudio.Domain.Dimensions;

namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Controls the printer's marks, which tell the person assembling the print how the
/// pages fit together. Lengths only apply when the matching feature is enabled.
/// </summary>
public sealed record MarkOptions
{
    /// <summary>
    /// Crop marks are on by default; the other marks are off unless enabled.
    /// </summary>
    public bool CropMarks { get; init; } = true;

    public bool RegistrationMarks { get; init; }

    public bool CenterMarks { get; init; }

    public bool TrimLines { get; init; }

    /// <summary>Numbering attached to printed pages.</summary>
    public LabelStyle LabelStyle { get; init; }

    /// <summary>
    /// The 4 mm length and the 1.5 mm gap only take effect when CropMarks is true.
    /// </summary>
    public Length CropMarkLength { get; init; } = Length.FromMillimeters(4m);

    /// <summary>Space between the page edge and the start of a crop mark.</summary>
    public Length CropMarkGap { get; init; } = Length.FromMillimeters(1.5m);

    /// <summary>
    /// Only used when LabelStyle prints a label.
    /// </summary>
    public Length LabelMargin { get; init; } = Length.FromMillimeters(4m);

    /// <summary>No marks at all, for a borderless printer where they would print off-sheet.</summary>
    public static MarkOptions None { get; } = new()
    {
        CropMarks = false,
        RegistrationMarks = false,
        CenterMarks = false,
        TrimLines = false,
        LabelStyle = LabelStyle.None,
    };
}

/// <summary>Thrown when a page layout is not valid.</summary>
public class InvalidLayoutException : Exception
{
    public InvalidLayoutException(string message) : base(message) { }
}
