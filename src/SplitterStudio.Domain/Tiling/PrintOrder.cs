using System;
using System.Collections.Generic;

namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Describes the order in which tiles are printed (and thus the order
/// they typically appear in a cutting plan's sequence list).
///
/// Default: row-major, left-to-right, top-to-bottom (standard reading
/// order). The picker's row/col ordering can be flipped to make the
/// sequence list mirror how the cutter advances or where tape-up
/// sequence is most natural for their cut mat.
/// </summary>
public sealed record PrintOrder(
    ScanAxis Axis = ScanAxis.RowMajor,
    HorizontalDirection Horizontal = HorizontalDirection.LeftToRight,
    VerticalDirection Vertical = VerticalDirection.TopToBottom)
{
    public static readonly PrintOrder Default = new(
        ScanAxis.RowMajor, HorizontalDirection.LeftToRight, VerticalDirection.TopToBottom);

    /// <summary>
    /// Returns tiles sorted in print order.
    /// </summary>
    public IReadOnlyList<TileSpec> Order(TileLayout layout)
    {
        var tiles = layout.Tiles;
        // A duplicate (Row, Col) keeps the last tile, so the result then holds fewer tiles than
        // the input.
        var byKey = new Dictionary<(int Row, int Col), TileSpec>(tiles.Count);
        // The grid bounds come from the tiles themselves; an empty layout leaves both at 0 and
        // returns an empty list.
        int maxRow = 0, maxCol = 0;
        foreach (var t in tiles)
        {
            byKey[(t.Row, t.Col)] = t;
            if (t.Row > maxRow) maxRow = t.Row;
            if (t.Col > maxCol) maxCol = t.Col;
        }

        // Every index from 0 to the max is walked and missing cells are skipped, so gaps in the
        // grid are tolerated.
        var rows = Enumerate(maxRow, Vertical == VerticalDirection.BottomToTop);
        var cols = Enumerate(maxCol, Horizontal == HorizontalDirection.RightToLeft);

        var result = new List<TileSpec>(tiles.Count);
        // RowMajor finishes a whole row before the next; e.g. 2×2 gives (0,0),(0,1),(1,0),(1,1),
        // and ColumnMajor gives (0,0),(1,0),(0,1),(1,1).
        if (Axis == ScanAxis.RowMajor)
        {
            foreach (var r in rows)
                foreach (var c in cols)
                    if (byKey.TryGetValue((r, c), out var t)) result.Add(t);
        }
        else
        {
            foreach (var c in cols)
                foreach (var r in rows)
                    if (byKey.TryGetValue((r, c), out var t)) result.Add(t);
        }
        return result;
    }

    /// <summary>
    /// Lazy sequence; it is re-enumerated for each outer step, which is cheap because it only
    /// counts.
    /// </summary>
    private static IEnumerable<int> Enumerate(int inclusiveMax, bool descending)
    {
        if (descending)
        {
            for (int i = inclusiveMax; i >= 0; i--) yield return i;
        }
        else
        {
            for (int i = 0; i <= inclusiveMax; i++) yield return i;
        }
    }
}
