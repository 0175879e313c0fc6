using SplitterStudio.Domain.Models;
using SplitterStudio.Domain.Tiling;

namespace SplitterStudio.Application.Services;

/// <summary>
/// Supported tile export formats.
/// </summary>
public enum TileFileFormat
{
    Png = 0,
    Jpeg = 1,
    Tiff = 2,
}

/// <summary>
/// Image source inspection, proxy creation and tile extraction.
/// </summary>
public interface IImageEngine
{
    ImageMetadata ProbeMetadata(string filePath);
    /// <summary>
    /// The returned string is the path of the proxy, whose longest edge is at most maxEdgePx.
    /// </summary>
    string CreateProxy(string filePath, int maxEdgePx, string destDirectory);
    /// <summary>
    /// Crops region from the source and resamples it to outputPixels, so the tile size can differ
    /// from the crop size.
    /// </summary>
    void ExtractRegionToFile(string filePath, PixelRect region, PixelSize outputPixels, string destFile, TileFileFormat format, int jpegQuality);
}

/// <summary>
/// Plain-text diagnostic sink for the desktop shell.
/// </summary>
public interface IAppLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? exception = null);
}

/// <summary>
/// Progress and cancellation contract for long-running services
/// (tile export, documentation generation, packaging).
/// </summary>
public interface IProgressSink
{
    void Report(ProgressReport report);
    /// <summary>
    /// Long-running services poll this between steps and stop early when it becomes true.
    /// </summary>
    bool IsCancelled { get; }
}

/// <summary>
/// Persists and retrieves project documents and the recent-projects index.
/// </summary>
public interface IProjectStore
{
    void Save(ProjectDocument project, string filePath);
    ProjectDocument Load(string filePath);
    IReadOnlyList<RecentProject> ListRecentProjects(int max = 10);
    /// <summary>
    /// Records the project in the recent list; tileCount is stored for display.
    /// </summary>
    void TouchRecent(string projectPath, string sourcePath, int tileCount);
}

/// <summary>
/// Persists and retrieves user preferences.
/// </summary>
public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}

/// <summary>
/// Exports every tile in a layout to a single output directory.
/// </summary>
public interface ITileExporter
{
    /// <summary>
    /// Every tile goes into outputDirectory, with baseFileName as the shared file name prefix.
    /// </summary>
    ExportResult ExportTiles(string sourceImagePath, TileLayout layout, TileFileFormat format, int jpegQuality, string outputDirectory, string baseFileName, IProgressSink progress);
}

/// <summary>
/// Generates the printable documentation sheets (contact sheet, assembly
/// map, printable instructions PDF) from a layout.
/// </summary>
public interface IDocumentationGenerator
{
    /// <summary>
    /// Each method returns the path of the file it wrote.
    /// </summary>
    string CreateContactSheet(TileLayout layout, string destFile, IProgressSink progress);
    string CreateAssemblyMap(TileLayout layout, string destFile, IProgressSink progress);
    string CreatePrintInstructionsPdf(TileLayout layout, string posterName, string destFile, IProgressSink progress);
}

/// <summary>
/// Creates a .zip package from a set of files.
/// </summary>
public interface IZipPackager
{
    /// <summary>
    /// Each tuple pairs the file to pack with its entry name inside the archive.
    /// </summary>
    string CreateZip(IReadOnlyList<(string SourceFilePath, string RelativePath)> files, string zipFilePath, IProgressSink progress);
}

/// <summary>
/// Enumerates installed printers and submits/tracks a physical print job via
/// the platform print subsystem.
/// </summary>
public interface IPrintService
{
    IReadOnlyList<PrinterInfo> GetInstalledPrinters();
    PrinterInfo? GetDefaultPrinter();
    /// <summary>
    /// Submits one tile file per call; a multi-sheet poster means one job per tile.
    /// </summary>
    PrintJobHandle SubmitTile(string tileFilePath, PrintRequest request);
    /// <summary>
    /// Poll with the handle returned by SubmitTile. Unknown covers states the platform cannot
    /// report.
    /// </summary>
    PrintJobStatus QueryStatus(PrintJobHandle handle);
}

/// <summary>
/// File pickers and message prompts shown by the desktop shell.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Each picker returns null when the user cancels.
    /// </summary>
    Task<string?> PickOpenImage();
    Task<string?> PickOpenProject();
    Task<string?> PickSaveProject(string suggestedName);
    Task<string?> PickFolder(string title);
    Task<bool> Confirm(string title, string message);
    Task Info(string title, string message);
}
