/*
 * Carries an export's outcome together as one immutable positional record.
 */
using System;
using System.Collections.Generic;

namespace SplitterStudio.Application.Services;

public sealed record ExportResult(
    string OutputDirectory,
    IReadOnlyList<TileArtifact> Tiles,
    long TotalBytes,
    TimeSpan Elapsed);
