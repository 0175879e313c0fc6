using System;

namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Std-only labeling utility: generates "A1", "A2", ..., "Z9" style labels,
/// sequential labels, or "R1C1" style labels. The picker and the cutting
/// plan both use the same label string so the cutter can match them up.
/// </summary>
public static class TileLabeler
{
    /// <summary>
    /// Sequential numbering is row-major from 1: row 1, col 2 in a 3-column grid gives 6.
    /// </summary>
    public static string Label(LabelStyle style, int row, int col, int rows, int cols) => style switch
    {
        LabelStyle.None => string.Empty,
        LabelStyle.Excel => $"{RowName(row)}{col + 1}",                        // A1..Z9, AA1, AB1...
        LabelStyle.Sequential => (row * cols + col + 1).ToString(),
        LabelStyle.ZeroPadded => (row * cols + col + 1).ToString(new string('0', Math.Max(2, TotalDigits(rows * cols)))),
        LabelStyle.RowColumn => $"R{row + 1}C{col + 1}",
        _ => throw new ArgumentOutOfRangeException(nameof(style))
    };

    /// <summary>
    /// Spreadsheet-style row name: 0=A, 25=Z, 26=AA, 27=AB, ..., 51=AZ, 52=BA...
    /// </summary>
    public static string RowName(int rowIndex)
    {
        // Bijective base-26 has no zero digit, so one is subtracted before each letter.
        int n = rowIndex + 1; // 1-indexed for the alphabet trick
        var letters = string.Empty;
        while (n > 0)
        {
            n--; // shift to 0-indexed
            letters = (char)('A' + n % 26) + letters;
            // Example: index 27 gives n=28, then 27 gives 'B' and 1, then 0 gives 'A', so "AB".
            n /= 26;
        }
        return letters;
    }

    private static int TotalDigits(int total)
    {
        int digits = 0;
        // Zero or negative input returns 0 digits.
        while (total > 0) { digits++; total /= 10; }
        return digits;
    }
}
