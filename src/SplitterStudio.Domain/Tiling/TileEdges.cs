namespace SplitterStudio.Domain.Tiling;

/// <summary>
/// Which edges of a tile are cross-hatched (splitter) vs. printable content.
/// </summary>
public sealed record TileEdges(
    TileEdgeKind Left,
    TileEdgeKind Top,
    TileEdgeKind Right,
    TileEdgeKind Bottom);
