/*
 * Enumerations for scan axis, horizontal and vertical direction, label style, and seam-or-trim
 * tile edges.
 */
namespace SplitterStudio.Domain.Tiling;

public enum ScanAxis { RowMajor, ColumnMajor }
public enum HorizontalDirection { LeftToRight, RightToLeft }
public enum VerticalDirection { TopToBottom, BottomToTop }

public enum LabelStyle
{
    Excel,
    Sequential,
    ZeroPadded,
    RowColumn,
    None
}

public enum TileEdgeKind
{
    Seam,
    Trim
}
