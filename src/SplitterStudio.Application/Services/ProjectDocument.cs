/*
 * Holds a poster project's saved state as an immutable record that IProjectStore.Save writes and
 * IProjectStore.Load returns. Every property is init-only, so an edit makes a new copy through a
 * with-expression, and record equality compares all values, so two snapshots can be compared
 * directly. The initializers give a new document a 2-by-3 grid, A3 paper, 5 mm margins and
 * overlap, 300 DPI and JPEG quality 90.
 */
namespace SplitterStudio.Application.Services;

/// <summary>
/// The saved state of a poster-splitting project: source image, grid,
/// paper geometry, documentation marks, export and print options.
/// </summary>
public sealed record ProjectDocument
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Starts at CurrentVersion unless an initializer sets another value, so a document built in
    /// code carries the current format number.
    /// </summary>
    public int ProjectVersion { get; init; } = CurrentVersion;

    // — Source —
    public string SourceImagePath { get; init; } = string.Empty;
    public bool SourceCopiedIntoProject { get; init; }
    public long SourceWidthPx { get; init; }
    public long SourceHeightPx { get; init; }
    public string SourceFormatName { get; init; } = string.Empty;
    public string PosterName { get; init; } = "Poster";

    // — Mode —
    public bool UseTargetSizeMode { get; init; } = true;

    // — Grid —
    public int Rows { get; init; } = 2;
    /// <summary>
    /// With the default 2 rows and 3 columns, the grid gives 2 × 3 = 6 tiles.
    /// </summary>
    public int Cols { get; init; } = 3;
    /// <summary>
    /// Both sizes default to 0, so a poster size exists only once a value is set.
    /// </summary>
    public decimal PosterWidthMm { get; init; }
    public decimal PosterHeightMm { get; init; }

    // — Paper / geometry (printer physics, not source content) —
    public string PaperName { get; init; } = "A3";
    public decimal CustomPaperWidthMm { get; init; }
    public decimal CustomPaperHeightMm { get; init; }
    public int Orientation { get; init; }
    public decimal MarginTopMm { get; init; } = 5;
    public decimal MarginBottomMm { get; init; } = 5;
    public decimal MarginLeftMm { get; init; } = 5;
    public decimal MarginRightMm { get; init; } = 5;
    public bool Borderless { get; init; }
    public decimal OverlapMm { get; init; } = 5;
    public decimal BleedMm { get; init; }

    // — Rasterization target —
    public decimal DpiValue { get; init; } = 300;

    // — Documentation —
    public bool CropMarks { get; init; } = true;
    public bool RegistrationMarks { get; init; }
    public bool CenterMarks { get; init; } = true;
    public bool TrimLines { get; init; }
    public int LabelStyle { get; init; }

    // — Export —
    public int ExportFormat { get; init; }
    public int JpegQuality { get; init; } = 90;
    public string OutputDirectoryHint { get; init; } = string.Empty;

    // — Print —
    public string PrinterName { get; init; } = string.Empty;
    public int OrderAxis { get; init; }
    public int OrderHorizontal { get; init; }
    public int OrderVertical { get; init; }
    public decimal PrintScalePercent { get; init; } = 100;
}
