/*
 * Half-open integer rectangle for crop math: Right and Bottom are exclusive, so Contains rejects
 * points on them.
 */
using System;

namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Integer-pixel rectangle. Used for source-region crop math.
/// </summary>
public readonly record struct PixelRect(long X, long Y, long Width, long Height)
{
    public static readonly PixelRect Empty = new(0, 0, 0, 0);

    public long Right => X + Width;
    public long Bottom => Y + Height;
    /// <summary>
    /// Negative sizes also count as empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public bool Contains(long x, long y) =>
        x >= X && x < Right && y >= Y && y < Bottom;

    public PixelRect Intersect(PixelRect other)
    {
        var x1 = Math.Max(X, other.X);
        var y1 = Math.Max(Y, other.Y);
        var x2 = Math.Min(Right, other.Right);
        var y2 = Math.Min(Bottom, other.Bottom);
        // Strict comparison makes rectangles that only touch edges return Empty; for example,
        // (0,0,10,10) with (5,5,10,10) gives (5,5,5,5).
        return (x2 > x1 && y2 > y1)
            ? new PixelRect(x1, y1, x2 - x1, y2 - y1)
            : Empty;
    }

    public override string ToString() => $"X {X}-{Right}, Y {Y}-{Bottom}";
}
