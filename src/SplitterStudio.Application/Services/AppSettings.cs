namespace SplitterStudio.Application.Services;

/// <summary>User-configurable defaults.</summary>
public sealed record AppSettings
{
    /// <summary>
    /// Both folders start null; no default path is supplied.
    /// </summary>
    public string? DefaultExportFolder { get; set; }

    public string? DefaultProjectFolder { get; set; }

    /// <summary>
    /// Holds 0 unless assigned; no other default is given here.
    /// </summary>
    public int ExportFormat { get; set; }

    /// <summary>Default JPEG quality.</summary>
    public int JpegQuality { get; set; } = 90;

    /// <summary>Name of the last-selected printer.</summary>
    public string? LastPrinterName { get; set; }

    /// <summary>Whether to show advanced-settings warnings.</summary>
    public bool ShowAdvancedWarnings { get; set; } = true;
}

public sealed record RecentProject(
    string ProjectPath,
    string SourcePath,
    int TileCount,
    DateTime LastOpenedUtc);
