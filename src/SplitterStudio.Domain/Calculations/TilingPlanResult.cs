using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Domain.Calculations;

/// <summary>
/// An already-validated tiling request ready to hand to <see cref="TilingEngine"/>
/// or to <see cref="Build"/>, plus the preview warnings to surface.
/// </summary>
public sealed record TilingPlanResult
{
    /// <summary>
    /// Treated as already validated; Build passes it to TilingEngine.Compute without checking it
    /// again.
    /// </summary>
    public required TilingRequest Request { get; init; }

    /// <summary>
    /// Human-readable, non-blocking preview warnings (crop loss, empty sheet
    /// coverage, etc.). Empty when nothing to warn about.
    /// </summary>
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// True when a cover-crop policy was applied; <see cref="CropLossPercent"/>
    /// reports the resulting loss.
    /// </summary>
    public required bool CoverCropApplied { get; init; }

    /// <summary>
    /// Percent of the source image's area that the crop does not cover.
    /// </summary>
    public required decimal CropLossPercent { get; init; }

    /// <summary>
    /// Computes a new layout on every call; the result is not cached.
    /// </summary>
    public TileLayout Build() => TilingEngine.Compute(Request);
}
