/*
 * Maps an effective DPI onto six ordered quality grades and gives each grade a display label.
 */
namespace SplitterStudio.Domain.Calculations;

/// <summary>
/// Translates an effective DPI into something a printmaker can act on.
/// </summary>
public static class QualityAssessor
{
    public static PrintQuality Rate(decimal effectiveDpi)
    {
        // Thresholds are tested from the highest down, so each grade covers a half-open band; 200
        // fails 300 and 220 but meets 150, giving Good.
        if (effectiveDpi >= 300) return PrintQuality.Excellent;
        if (effectiveDpi >= 220) return PrintQuality.VeryGood;
        if (effectiveDpi >= 150) return PrintQuality.Good;
        if (effectiveDpi >= 110) return PrintQuality.Fair;
        if (effectiveDpi >= 80) return PrintQuality.Low;
        return PrintQuality.Insufficient;
    }

    /// <summary>
    /// A value outside the six named grades falls back to its enum name.
    /// </summary>
    public static string Describe(PrintQuality quality) => quality switch
    {
        PrintQuality.Excellent => "Excellent",
        PrintQuality.VeryGood => "Very good",
        PrintQuality.Good => "Good",
        PrintQuality.Fair => "Fair",
        PrintQuality.Low => "Low",
        PrintQuality.Insufficient => "Insufficient",
        _ => quality.ToString()
    };
}

public enum PrintQuality
{
    Excellent,
    VeryGood,
    Good,
    Fair,
    Low,
    Insufficient
}
