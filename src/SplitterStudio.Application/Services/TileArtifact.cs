/*
 * Pairs a tile's spec with its file path and size in bytes.
 */
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Application.Services;

public sealed record TileArtifact(TileSpec Spec, string FilePath, long FileSizeBytes);
