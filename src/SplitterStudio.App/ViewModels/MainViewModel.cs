/*
 * Holds the state behind the main window and runs its commands: loading an image, planning the
 * tile layout, exporting tiles and a ZIP package, printing tiles, and saving or opening projects.
 * Every layout input is an observable property whose change hook calls Recompute, which builds a
 * TilingSessionInput from the current values, runs TilingSession.Compute and stores the outcome in
 * Plan. Export reads Plan; ZIP packaging and printing read the Queue that the last successful
 * export filled, so an image and a generated tile set must come first. Slow calls go through
 * Task.Run and resume on the UI thread, and progress returns through a sink that posts to the
 * captured synchronization context.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SplitterStudio.Application;
using SplitterStudio.Application.Services;
using SplitterStudio.Application.Workflows;
using SplitterStudio.Domain.Calculations;
using SplitterStudio.Domain.Dimensions;
using SplitterStudio.Domain.Models;
using SplitterStudio.Domain.Papers;
using SplitterStudio.Domain.Tiling;

using Visibility = Microsoft.UI.Xaml.Visibility;

namespace SplitterStudio.App.ViewModels;

/// <summary>
/// Application state and workflow orchestration. Heavy work is
/// dispatched through the application services off the UI thread.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IImageEngine _engine;
    private readonly ITileExporter _exporter;
    private readonly IZipPackager _zip;
    private readonly IDocumentationGenerator _docs;
    private readonly IProjectStore _projects;
    private readonly ISettingsStore _settings;
    private readonly IPrintService _printer;
    private readonly IDialogService _dialogs;
    private readonly IAppLog _log;
    /// <summary>
    /// Set only while GenerateTilesAsync runs and cleared in its finally block, so
    /// CancelCurrentWork reaches the export through it and finds null at other times.
    /// </summary>
    private UiProgressSink? _currentSink;

    public MainViewModel(
        IImageEngine engine,
        ITileExporter exporter,
        IZipPackager zip,
        IDocumentationGenerator docs,
        IProjectStore projects,
        ISettingsStore settings,
        IPrintService printer,
        IDialogService dialogs,
        IAppLog log)
    {
        _engine = engine;
        _exporter = exporter;
        _zip = zip;
        _docs = docs;
        _projects = projects;
        _settings = settings;
        _printer = printer;
        _dialogs = dialogs;
        _log = log;

        // Paper names follow catalog order with "Custom" appended last, and OnSelectedPaperChanged
        // tests for that exact string.
        PaperNames = PaperCatalog.Standard.Select(p => p.Name).Append("Custom").ToList();
        Printers = new ObservableCollection<string>();
    }

    // ------------------------------------------------------------------
    // Collections and catalogs
    // ------------------------------------------------------------------

    public ObservableCollection<string> Warnings { get; } = new();

    /// <summary>Auto-options list shown below the Rows/Cols controls while a good suggestion exists.</summary>
    public ObservableCollection<LayoutSuggestion> Suggestions { get; } = new();

    /// <summary>
    /// Filled by GenerateTilesAsync in tile-index order; ExportZipAsync packages its file paths and
    /// PrintAllAsync walks it, using each item's Status string to decide what to send.
    /// </summary>
    public ObservableCollection<QueueItem> Queue { get; } = new();

    /// <summary>Raised when a new absolute proxy image path is ready to display.</summary>
    public event Action<string?>? ProxyChanged;

    /// <summary>Raised when the validated layout changes and the preview should be refreshed.</summary>
    public event Action? PlanChanged;

    /// <summary>
    /// DpiIndex selects from this list, and its default of 4 picks 300; EffectiveDpi clamps the
    /// index, so an out-of-range 9 falls to 600.
    /// </summary>
    public IReadOnlyList<double> DpiPresets { get; } = new double[] { 72, 96, 150, 200, 300, 600 };
    /// <summary>
    /// Marks casts the selected position straight to LabelStyle, clamped to 0–4, one value per
    /// entry here.
    /// </summary>
    public IReadOnlyList<string> LabelStyleNames { get; } = new[] { "A1 style", "1, 2, 3", "01, 02", "R1C1", "None" };
    public IReadOnlyList<string> FormatNames { get; } = new[] { "PNG (lossless)", "JPEG", "TIFF" };
    public List<string> PaperNames { get; }
    public ObservableCollection<object> Papers { get; } = new();
    public ObservableCollection<string> Printers { get; }

    /// <summary>Options found by the most recent auto-tile run.</summary>
    public IReadOnlyList<AutoLayoutOptimizer.LayoutOption>? AutoOptions { get; private set; }

    // ------------------------------------------------------------------
    // Source image state
    // ------------------------------------------------------------------

    [ObservableProperty]
    private string _status = "Ready";

    [ObservableProperty]
    private string? _sourcePath;

    /// <summary>
    /// Null until the first successful load; without it Recompute stops early, AutoTile returns,
    /// and BuildInput would send PixelSize.Empty.
    /// </summary>
    public ImageMetadata? Metadata { get; private set; }

    /// <summary>
    /// Turned false when a load fails, and OpenProjectAsync checks it after LoadImageAsync to
    /// decide whether to apply the saved settings.
    /// </summary>
    [ObservableProperty]
    private bool _hasImage;

    [ObservableProperty]
    private string _analysisText = "";

    /// <summary>
    /// Reset to the image's file name on each load and replaced by a project's saved name; it
    /// passes through SanitizeName before naming folders, the ZIP or a project file.
    /// </summary>
    [ObservableProperty]
    private string _posterName = "Auto";

    [ObservableProperty]
    private string _statusText = "Ready";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _progressText = "";

    // ------------------------------------------------------------------
    // Layout inputs (bound to the UI)
    // ------------------------------------------------------------------

    [ObservableProperty]
    private bool _useTargetSizeMode = true;

    /// <summary>
    /// Bound as doubles; BuildInput truncates to int and lifts anything below 1 to 1, so 2.7
    /// becomes 2 and 0 becomes 1.
    /// </summary>
    [ObservableProperty]
    private double _rows = 1;

    [ObservableProperty]
    private double _cols = 1;

    [ObservableProperty]
    private double _posterWidthMm = 841;

    [ObservableProperty]
    private double _posterHeightMm = 1189;

    /// <summary>
    /// Holds a paper name string; BuildInput passes an empty name when it holds anything else.
    /// </summary>
    [ObservableProperty]
    private object? _selectedPaper;

    [ObservableProperty]
    private bool _useCustomPaper;

    [ObservableProperty]
    private double _customPaperW = 210;

    [ObservableProperty]
    private double _customPaperH = 297;

    /// <summary>0 auto, 1 portrait, 2 landscape.</summary>
    [ObservableProperty]
    private int _orientationIndex = 0;

    [ObservableProperty]
    private double _marginMm = 5;

    [ObservableProperty]
    private bool _borderless;

    [ObservableProperty]
    private double _overlapMm = 0;

    [ObservableProperty]
    private double _bleedMm = 3;

    [ObservableProperty]
    private int _dpiIndex = 4;

    /// <summary>
    /// Read only while UseCustomDpi is true, and EffectiveDpi raises anything below 1 to 1.
    /// </summary>
    [ObservableProperty]
    private double _customDpi = 360;

    [ObservableProperty]
    private bool _useCustomDpi;

    [ObservableProperty]
    private bool _cropMarks = true;

    [ObservableProperty]
    private bool _registrationMarks = true;

    [ObservableProperty]
    private bool _centerMarks;

    [ObservableProperty]
    private int _labelStyleIndex = 1;

    /// <summary>0 PNG, 1 JPEG, 2 TIFF.</summary>
    [ObservableProperty]
    private int _formatIndex = 0;

    /// <summary>
    /// Truncated to int for export and project saving, and handed to the exporter whatever the
    /// format.
    /// </summary>
    [ObservableProperty]
    private double _jpegQuality = 95;

    [ObservableProperty]
    private string _calculationsText = "";

    [ObservableProperty]
    private string _hoverTileText = "Preview: full image. Hover tiles to inspect sizes.";

    /// <summary>
    /// Holds a printer name string, or an empty string when RefreshPrinters finds no printers.
    /// </summary>
    [ObservableProperty]
    private object? _selectedPrinter;

    /// <summary>Last computed layout (null when no image is loaded or inputs are invalid).</summary>
    public TileLayout? Layout => Plan?.Layout;

    /// <summary>Last computed pipeline result (layout plus validation, scaling, and estimates).</summary>
    public TilingPlanOutcome? Plan { get; private set; }

    // ------------------------------------------------------------------
    // Change hooks
    // ------------------------------------------------------------------

    partial void OnUseTargetSizeModeChanged(bool value)
    {
        // Both visibility properties are computed from UseTargetSizeMode and raise nothing
        // themselves, so they are announced here before recomputing.
        OnPropertyChanged(nameof(GridModeVisibility));
        OnPropertyChanged(nameof(TargetModeVisibility));
        Recompute();
    }

    /// <summary>
    /// Each hook recomputes synchronously on the UI thread, so one edit can recompute more than
    /// once when a hook also sets another property.
    /// </summary>
    partial void OnRowsChanged(double value) => Recompute();

    partial void OnColsChanged(double value) => Recompute();

    partial void OnPosterWidthMmChanged(double value) => Recompute();

    partial void OnPosterHeightMmChanged(double value) => Recompute();

    partial void OnSelectedPaperChanged(object? value)
    {
        // "Custom" plans on CustomPaperW x CustomPaperH; every other name is a catalog paper.
        UseCustomPaper = value is "Custom";
        // UseCustomPaper fires its own hook only when the flag flips, so this call covers
        // switching between two catalog papers.
        Recompute();
    }

    partial void OnUseCustomPaperChanged(bool value) => Recompute();

    partial void OnCustomPaperWChanged(double value) => Recompute();

    partial void OnCustomPaperHChanged(double value) => Recompute();

    partial void OnOrientationIndexChanged(int value) => Recompute();

    partial void OnMarginMmChanged(double value) => Recompute();

    partial void OnBorderlessChanged(bool value) => Recompute();

    partial void OnOverlapMmChanged(double value) => Recompute();

    partial void OnBleedMmChanged(double value) => Recompute();

    partial void OnDpiIndexChanged(int value)
    {
        // Choosing a preset leaves the custom DPI that Open Project restores.
        UseCustomDpi = false;
        // UseCustomDpi raises its hook only when it actually changes, so this call covers moving
        // from one preset to another.
        Recompute();
    }

    partial void OnCustomDpiChanged(double value) => Recompute();

    partial void OnUseCustomDpiChanged(bool value) => Recompute();

    partial void OnCropMarksChanged(bool value) => Recompute();

    partial void OnRegistrationMarksChanged(bool value) => Recompute();

    partial void OnCenterMarksChanged(bool value) => Recompute();

    partial void OnLabelStyleIndexChanged(int value) => Recompute();

    partial void OnFormatIndexChanged(int value) => Recompute();

    partial void OnJpegQualityChanged(double value) => Recompute();

    // ------------------------------------------------------------------
    // Derived setup helpers
    // ------------------------------------------------------------------

    private Dpi EffectiveDpi => UseCustomDpi
        ? new Dpi((decimal)Math.Max(1.0, CustomDpi))
        : new Dpi((decimal)DpiPresets[Math.Clamp(DpiIndex, 0, DpiPresets.Count - 1)]);

    private Length MarginLength => Length.FromMillimeters((decimal)Math.Max(0, MarginMm));

    /// <summary>
    /// Any index other than 1 or 2, such as 7 from an old project, falls back to PNG.
    /// </summary>
    private TileFileFormat Format => FormatIndex switch
    {
        1 => TileFileFormat.Jpeg,
        2 => TileFileFormat.Tiff,
        _ => TileFileFormat.Png,
    };

    /// <summary>
    /// Built anew on each read, so the values always match the current check boxes; a label index
    /// of 9 clamps to 4, "None".
    /// </summary>
    private MarkOptions Marks => new()
    {
        CropMarks = CropMarks,
        RegistrationMarks = RegistrationMarks,
        CenterMarks = CenterMarks,
        LabelStyle = (LabelStyle)Math.Clamp(LabelStyleIndex, 0, 4),
    };

    // ------------------------------------------------------------------
    // Commands: image
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task OpenImageAsync()
    {
        // A null path means the dialog was dismissed, and nothing changes.
        var path = await _dialogs.PickOpenImage().ConfigureAwait(true);
        if (path is not null)
        {
            await LoadImageAsync(path).ConfigureAwait(true);
        }
    }

    /// <summary>Loads an image from disk and refreshes all derived state.</summary>
    public async Task LoadImageAsync(string path)
    {
        try
        {
            _log.Info($"Loading image: {path}");
            IsBusy = true;
            StatusText = "Analyzing image…";
            ProgressText = "Reading metadata…";
            // Probing runs on the thread pool; ConfigureAwait(true) brings the continuation back
            // to the UI thread, which the bound property setters below need.
            var metadata = await Task.Run(() => _engine.ProbeMetadata(path)).ConfigureAwait(true);
            Metadata = metadata;
            // Path, poster name and HasImage change only after the probe succeeds, so a failed
            // load leaves the previous path and name in place.
            SourcePath = path;
            PosterName = Path.GetFileNameWithoutExtension(path);
            HasImage = true;
            AnalysisText = BuildAnalysis(metadata);
            StatusText = $"{metadata.FormatName} · {metadata.WidthPx} × {metadata.HeightPx} px";
            _log.Info($"Image loaded: {path} ({metadata.WidthPx}×{metadata.HeightPx} {metadata.FormatName})");
            // Null clears the old preview before the new proxy exists.
            ProxyChanged?.Invoke(null);

            // Generate a preview proxy off the UI thread; the view consumes it once ready.
            _ = Task.Run(() =>
            {
                try
                {
                    // The proxy task is not awaited, so loading finishes and recomputes while it
                    // runs, and a failure only logs a warning; ProxyChanged is raised here on a
                    // thread-pool thread, so its handlers must move to the UI thread themselves.
                    var proxy = _engine.CreateProxy(path, 4096, Path.Combine(Path.GetTempPath(), "SplitterStudio"));
                    ProxyChanged?.Invoke(proxy);
                }
                catch (Exception ex)
                {
                    _log.Warn($"Proxy generation failed: {ex.Message}");
                }
            });
            // The layout needs only the probed pixel size, so it recomputes now without waiting
            // for the proxy.
            Recompute();
        }
        catch (Exception ex)
        {
            // The dialog is awaited before finally resets IsBusy, so the busy state lasts until
            // the user closes it.
            HasImage = false;
            StatusText = "Could not open the image.";
            _log.Error("Image load failed", ex);
            await _dialogs.Info("Unable to open image", $"The file could not be opened as an image:\n{path}\n\n{ex.Message}").ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Labels are padded with spaces to a common width so the values form a column.
    /// </summary>
    private static string BuildAnalysis(ImageMetadata m)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Resolution      {m.WidthPx:N0} × {m.HeightPx:N0} px");
        sb.AppendLine($"Total pixels    {m.MegaPixels:N1} MP");
        sb.AppendLine($"File size       {OutputEstimator.DescribeBytes(m.FileSizeBytes)}");
        sb.AppendLine($"Format          {m.FormatName}");
        sb.AppendLine($"Color mode      {m.ColorSpace.ToUpperInvariant()} · {m.BitsPerSample}-bit" + (m.HasAlpha ? " + alpha" : string.Empty));
        if (m.EmbeddedDpiX is { } dpi)
        {
            // Vertical DPI falls back to the horizontal value when only one is stored.
            sb.AppendLine($"Embedded DPI    {dpi:0} × {m.EmbeddedDpiY ?? dpi:0}");
            // Physical size is shown only above 10 DPI; for example 6000 × 4000 px at 300 DPI
            // gives 20.0 × 13.3 inches.
            if (dpi > 10m)
            {
                var inW = m.WidthPx / dpi;
                var inH = m.HeightPx / (m.EmbeddedDpiY ?? dpi);
                sb.AppendLine($"At embedded DPI {inW:0.0} × {inH:0.0} inches");
            }
        }
        sb.AppendLine(m.HasIccProfile ? "ICC profile     present" : "ICC profile     none");
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Commands: calculation
    // ------------------------------------------------------------------

    /// <summary>Maps the current UI state to an immutable pipeline input.</summary>
    public TilingSessionInput BuildInput() => new()
    {
        SourcePixels = Metadata?.Pixels ?? PixelSize.Empty,
        UseTargetSizeMode = UseTargetSizeMode,
        Rows = Math.Max(1, (int)Rows),
        Cols = Math.Max(1, (int)Cols),
        PosterWidthMm = (decimal)PosterWidthMm,
        PosterHeightMm = (decimal)PosterHeightMm,
        PaperName = SelectedPaper as string ?? string.Empty,
        UseCustomPaper = UseCustomPaper,
        CustomPaperWidthMm = (decimal)CustomPaperW,
        CustomPaperHeightMm = (decimal)CustomPaperH,
        Orientation = (Orientation)Math.Clamp(OrientationIndex, 0, 2),
        MarginTopMm = (decimal)MarginMm,
        MarginBottomMm = (decimal)MarginMm,
        MarginLeftMm = (decimal)MarginMm,
        MarginRightMm = (decimal)MarginMm,
        Borderless = Borderless,
        OverlapMm = (decimal)Math.Max(0, OverlapMm),
        BleedMm = (decimal)Math.Max(0, BleedMm),
        DpiValue = EffectiveDpi.Value,
        Marks = Marks,
    };

    /// <summary>Recomputes the layout and all derived values. Safe to call on every control change.</summary>
    public void Recompute()
    {
        // Warnings are cleared first, so neither the no-image path nor a failed compute keeps
        // showing the previous plan's warnings.
        Warnings.Clear();
        if (Metadata is null)
        {
            // Without an image there is nothing to plan, so the text shows a dash and the method
            // returns before touching Plan.
            CalculationsText = "-";
            return;
        }

        try
        {
            // The export format travels alongside the input, and the outcome carries warnings,
            // quality text and a byte estimate as well as the layout.
            var outcome = TilingSession.Compute(BuildInput(), Format);
            Plan = outcome;
            foreach (var w in outcome.Warnings)
            {
                Warnings.Add(w);
            }
            var layout = outcome.Layout;
            // The grid reads columns × rows, so 3 columns and 2 rows show "3 × 2 → 6 sheets".
            CalculationsText =
                $"Poster size      {layout.PosterWidth.Millimeters:0.#} × {layout.PosterHeight.Millimeters:0.#} mm\n" +
                $"                 ({layout.PosterWidth.Inches:0.##} × {layout.PosterHeight.Inches:0.##} in)\n" +
                $"Grid             {layout.Cols} × {layout.Rows}   →  {layout.SheetCount} sheets\n" +
                $"Paper            {layout.Paper.Name} {layout.Request.ResolvedOrientation}\n" +
                $"Printable area   {layout.Request.PrintableWidth.Millimeters:0.#} × {layout.Request.PrintableHeight.Millimeters:0.#} mm\n" +
                $"Sheet pixels     {layout.Request.SheetImagePixels.Width:N0} × {layout.Request.SheetImagePixels.Height:N0} px @ {layout.Dpi.Value:0} dpi\n" +
                $"Overlap          {layout.OverlapActualHorizontal.Millimeters:0.##} mm / {layout.OverlapActualVertical.Millimeters:0.##} mm\n" +
                $"Bleed            {layout.Request.RequestedBleed.Millimeters:0.#} mm\n" +
                $"Effective DPI    {layout.EffectiveDpi:0}   (quality: {outcome.QualityText})\n" +
                $"Scale factor     {layout.ScaleFactor:0.###}\n" +
                $"Est. output size ≈ {OutputEstimator.DescribeBytes(outcome.EstimatedBytes)}";
            StatusText = $"{layout.SheetCount} sheets · effective {layout.EffectiveDpi:0} DPI";
            // Suggestions refresh only after a successful compute; a failed one leaves them as
            // they were.
            UpdateSuggestions();
            PlanChanged?.Invoke();
        }
        catch (InvalidLayoutException ex)
        {
            // A rejected layout is an expected input error, so its message becomes the calculation
            // text without logging; Plan turns null, which blocks generation and printing, and
            // PlanChanged still fires so the preview clears.
            Plan = null;
            CalculationsText = ex.Message;
            PlanChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown only as a generic message.
            Plan = null;
            CalculationsText = "Layout calculation failed.";
            _log.Error("Recompute failed", ex);
            PlanChanged?.Invoke();
        }
    }

    public Visibility SuggestionsVisibility => Suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateSuggestions()
    {
        Suggestions.Clear();
        // Suggestions belong to grid mode, so target-size mode leaves the list empty and hidden.
        if (Metadata is null || UseTargetSizeMode)
        {
            OnPropertyChanged(nameof(SuggestionsVisibility));
            return;
        }

        try
        {
            var setup = BuildInput().ToPaperSetup();
            // At most four options of up to 64 sheets each, the same limits AutoTile uses.
            var options = AutoLayoutOptimizer.Suggest(Metadata.Pixels, setup, maxSheets: 64, maxOptions: 4);
            foreach (var opt in options)
            {
                Suggestions.Add(LayoutSuggestion.From(opt));
            }
        }
        catch (Exception ex)
        {
            // A failed pass is logged only as a warning and does not affect the computed plan.
            _log.Warn($"Suggestion update failed: {ex.Message}");
        }

        // Visibility is derived from Suggestions.Count, so it is re-raised after every rebuild.
        OnPropertyChanged(nameof(SuggestionsVisibility));
    }

    [RelayCommand]
    private void ApplySuggestion(LayoutSuggestion suggestion)
    {
        // Grid mode goes on first so the Rows and Cols hooks recompute the chosen grid; each
        // assignment recomputes, and the status line is set last because Recompute rewrites
        // StatusText.
        UseTargetSizeMode = false;
        Rows = suggestion.Rows;
        Cols = suggestion.Cols;
        StatusText = $"Applied suggested layout {suggestion.Cols} × {suggestion.Rows} ({suggestion.Sheets} sheets)";
    }

    public Visibility GridModeVisibility => UseTargetSizeMode ? Visibility.Collapsed : Visibility.Visible;
    public Visibility TargetModeVisibility => UseTargetSizeMode ? Visibility.Visible : Visibility.Collapsed;

    [RelayCommand]
    private void AutoTile()
    {
        if (Metadata is null)
        {
            return;
        }

        try
        {
            var setup = BuildInput().ToPaperSetup();
            // The options stay in AutoOptions even when none is applied.
            AutoOptions = AutoLayoutOptimizer.Suggest(Metadata.Pixels, setup, maxSheets: 64, maxOptions: 4);
            // The first option the optimizer returns is taken as the best one.
            var best = AutoOptions.FirstOrDefault();
            if (best is not null)
            {
                // Apply the best option to the UI grid.
                UseTargetSizeMode = false;
                // As in ApplySuggestion, grid mode precedes Rows and Cols, and the status text
                // follows them so the recomputes do not overwrite it.
                Rows = best.Rows;
                Cols = best.Cols;
                StatusText = $"Auto tile: {best.Cols} × {best.Rows} ({best.Sheets} sheets)";
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, with no dialog.
            _log.Error("Auto tile failed", ex);
        }
    }

    // ------------------------------------------------------------------
    // Commands: export
    // ------------------------------------------------------------------

    [RelayCommand]
    public async Task GenerateTilesAsync()
    {
        // Plan is null whenever the current inputs fail to compute, so this also stops export of a
        // rejected layout.
        if (Plan is null || SourcePath is null)
        {
            await _dialogs.Info("Nothing to generate", "Load an image and choose a valid layout first.").ConfigureAwait(true);
            return;
        }

        // A saved default export folder wins; the picker appears only when none is set, and
        // dismissing it ends the command.
        var baseDir = _settings.Load().DefaultExportFolder
            ?? await _dialogs.PickFolder("Choose export folder").ConfigureAwait(true);
        if (baseDir is null)
        {
            return;
        }

        // Created on the UI thread so it captures the UI synchronization context before the work
        // moves to the thread pool; storing it lets CancelCurrentWork reach it.
        var sink = new UiProgressSink(this);
        _currentSink = sink;
        try
        {
            IsBusy = true;
            StatusText = "Generating tiles…";
            // Everything the export needs is copied into locals first, so the background task
            // reads no view-model properties that the UI may change meanwhile.
            var layout = Plan.Layout;
            var format = Format;
            var quality = (int)JpegQuality;
            var name = SanitizeName(PosterName);
            var srcPath = SourcePath;
            // Tiles go into a subfolder of the base folder, for example "Mural_tiles" for the
            // poster name "Mural".
            var outDir = Path.Combine(baseDir, name + "_tiles");

            var result = await Task
                .Run(() => _exporter.ExportTiles(srcPath, layout, format, quality, outDir, name, sink))
                .ConfigureAwait(true);

            // The queue is replaced, not merged, so print statuses from an earlier export are
            // dropped.
            Queue.Clear();
            foreach (var tile in result.Tiles.OrderBy(t => t.Spec.Index))
            {
                Queue.Add(new QueueItem { Spec = tile.Spec, FilePath = tile.FilePath });
            }

            StatusText = $"Generated {result.Tiles.Count} tiles in {result.Elapsed.TotalSeconds:0.0}s - {OutputEstimator.DescribeBytes(result.TotalBytes)}";
            // Set only on success; ExportZipAsync needs it and writes its documents into this
            // folder.
            LastExportDirectory = outDir;
            await _dialogs.Info("Tiles generated",
                $"{result.Tiles.Count} tile files were written to:\n{outDir}\n\nTotal size: {OutputEstimator.DescribeBytes(result.TotalBytes)}").ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // An OperationCanceledException counts as a user cancel and updates only the status,
            // with no dialog or log entry.
            StatusText = "Generation cancelled.";
        }
        catch (IOException ex)
        {
            // IO failures get a hint about disk space and folder permissions, other failures a
            // generic message, and both are logged.
            _log.Error("Export IO failure", ex);
            await _dialogs.Info("Export failed",
                "The tiles could not be written:\n\n" + ex.Message + "\n\nCheck free disk space and folder permissions.").ConfigureAwait(true);
            StatusText = "Export failed.";
        }
        catch (Exception ex)
        {
            _log.Error("Export failed", ex);
            await _dialogs.Info("Export failed", "An unexpected error occurred:\n\n" + ex.Message).ConfigureAwait(true);
            StatusText = "Export failed.";
        }
        finally
        {
            // Busy and progress state reset on every exit path, and the sink is released so a
            // later cancel has nothing to reach.
            IsBusy = false;
            ProgressPercent = 0;
            ProgressText = string.Empty;
            _currentSink = null;
        }
    }

    /// <summary>Output folder of the most recent successful export (for the shell/explorer buttons).</summary>
    public string? LastExportDirectory { get; private set; }

    [RelayCommand]
    public async Task ExportZipAsync()
    {
        // A queue and its folder are filled together on a successful export, so both must be
        // present.
        if (Queue.Count == 0 || LastExportDirectory is null)
        {
            await _dialogs.Info("No tiles yet", "Generate tiles before exporting a ZIP package.").ConfigureAwait(true);
            return;
        }

        // This sink is not stored in _currentSink, so CancelCurrentWork does not reach the
        // packaging steps.
        var sink = new UiProgressSink(this);
        try
        {
            IsBusy = true;
            var layout = Plan!.Layout;
            var baseDir = LastExportDirectory!;

            // The three documents are written one after another into the tiles folder, each on the
            // thread pool, and the paths they return become archive entries.
            var contactSheet = await Task.Run(() => _docs.CreateContactSheet(layout, Path.Combine(baseDir, "contact-sheet.png"), sink)).ConfigureAwait(true);
            var map = await Task.Run(() => _docs.CreateAssemblyMap(layout, Path.Combine(baseDir, "assembly-map.png"), sink)).ConfigureAwait(true);
            var pdf = await Task.Run(() => _docs.CreatePrintInstructionsPdf(layout, PosterName, Path.Combine(baseDir, "print-instructions.pdf"), sink)).ConfigureAwait(true);

            // Each tile is stored under its bare file name, so the archive is flat, with the three
            // documents beside the tiles.
            var files = Queue
                .Select(q => (q.FilePath, Path.GetFileName(q.FilePath)))
                .ToList();
            files.Add((contactSheet, "contact-sheet.png"));
            files.Add((map, "assembly-map.png"));
            files.Add((pdf, "print-instructions.pdf"));

            // The ZIP sits in the parent of the tiles folder: for out\Mural_tiles it becomes
            // out\Mural_tiles.zip while the poster name is still Mural.
            var zipPath = Path.Combine(Path.GetDirectoryName(baseDir)!, SanitizeName(PosterName) + "_tiles.zip");
            await Task.Run(() => _zip.CreateZip(files, zipPath, sink)).ConfigureAwait(true);

            StatusText = $"ZIP written: {Path.GetFileName(zipPath)}";
            await _dialogs.Info("ZIP exported", $"Package written to:\n{zipPath}").ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            StatusText = "ZIP packaging cancelled.";
        }
        catch (Exception ex)
        {
            // Every failure here, IO errors included, gets one dialog with the raw message, and
            // StatusText keeps its previous value.
            _log.Error("ZIP export failed", ex);
            await _dialogs.Info("ZIP export failed", ex.Message).ConfigureAwait(true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ------------------------------------------------------------------
    // Commands: printing
    // ------------------------------------------------------------------

    /// <summary>
    /// Refreshes the installed-printer list and keeps the UI selection valid.
    /// </summary>
    public void RefreshPrinters()
    {
        // The list is rebuilt from the print service on each call.
        Printers.Clear();
        foreach (var p in _printer.GetInstalledPrinters())
        {
            Printers.Add(p.Name);
        }

        // An existing selection is kept; otherwise the system default printer, then the first
        // installed one, then an empty string.
        SelectedPrinter ??= _printer.GetDefaultPrinter()?.Name ?? Printers.FirstOrDefault() ?? string.Empty;
        // A selection that is no longer installed, such as a name restored from a project, is
        // replaced with the first printer or an empty string.
        if (SelectedPrinter is string selected && !Printers.Contains(selected))
        {
            SelectedPrinter = Printers.FirstOrDefault() ?? string.Empty;
        }
    }

    [RelayCommand]
    public async Task PrintAllAsync()
    {
        // Printing sends the generated tile files, so an export must come first.
        if (Queue.Count == 0)
        {
            await _dialogs.Info("Nothing to print", "Generate tiles first - printing works on generated tile files at 100% scale.").ConfigureAwait(true);
            return;
        }

        if (SelectedPrinter is null)
        {
            await _dialogs.Info("No printer", "Select a Windows printer first.").ConfigureAwait(true);
            return;
        }

        // The sheet size comes from the current layout, which an input change since generation can
        // have rejected.
        if (Plan is null)
        {
            await _dialogs.Info("No valid layout", "Choose a valid layout first - printing takes the sheet size from it.").ConfigureAwait(true);
            return;
        }

        var layout = Plan.Layout;
        // Sheet size in inches is sheet pixels divided by the layout DPI, so 2480 × 3508 px at 300
        // DPI gives about 8.27 × 11.69 in; equal sides count as portrait.
        var sheetWInches = layout.Request.SheetImagePixels.Width / layout.Dpi.Value;
        var sheetHInches = layout.Request.SheetImagePixels.Height / layout.Dpi.Value;
        var landscape = sheetWInches > sheetHInches;

        IsBusy = true;
        StatusText = "Printing…";
        // Index of the tile that stopped the run; it stays null when every pending tile was
        // processed.
        int? resumeFrom = null;
        for (var i = 0; i < Queue.Count; i++)
        {
            var item = Queue[i];
            // Printed and Skipped tiles are passed over, so running the command again resumes with
            // every other tile, failed ones included.
            if (item.Status is "Printed" or "Skipped")
            {
                continue;
            }

            item.Status = "Sending…";
            // Each tile goes out as one copy named from the poster name and tile label, and all
            // tiles share the same orientation and sheet size.
            var request = new PrintRequest((string)SelectedPrinter, PosterName + "_" + item.Label, landscape, 1, sheetWInches, sheetHInches);
            try
            {
                var handle = await Task.Run(() => _printer.SubmitTile(item.FilePath, request)).ConfigureAwait(true);
                // A job id of 0 is shown as unverified, but polling still follows.
                item.Status = handle.JobId == 0 ? "Submitted (unverified)" : "Spooling…";

                // Poll until the job reaches a terminal state (bounded).
                var sw = Stopwatch.StartNew();
                // Status is polled every 500 ms for up to 90 seconds, roughly 180 queries per
                // tile; when time runs out the item keeps its last status and the loop moves on.
                while (sw.Elapsed < TimeSpan.FromSeconds(90))
                {
                    await Task.Delay(500).ConfigureAwait(true);
                    var status = await Task.Run(() => _printer.QueryStatus(handle)).ConfigureAwait(true);
                    item.Status = status switch
                    {
                        PrintJobStatus.Submitted => "Queued (driver)",
                        PrintJobStatus.Spooling => "Spooling…",
                        PrintJobStatus.Printing => "Printing…",
                        PrintJobStatus.Completed => "Printed",
                        PrintJobStatus.Failed => "Failed",
                        PrintJobStatus.Cancelled => "Cancelled",
                        _ => "Unknown",
                    };
                    // Completed, Failed and Cancelled are terminal and end polling early.
                    if (status is PrintJobStatus.Completed or PrintJobStatus.Failed or PrintJobStatus.Cancelled)
                    {
                        break;
                    }
                }

                // Pause promptly on a visible failure.
                if (item.Status == "Failed")
                {
                    // Only a Failed status stops the run; a cancelled or timed-out job moves on to
                    // the next tile.
                    resumeFrom = i;
                    break;
                }
            }
            catch (Exception ex)
            {
                // An exception from submitting or polling marks the tile failed and stops the run
                // the same way.
                _log.Error("Print submission failed", ex);
                item.Status = "Failed";
                resumeFrom = i;
                break;
            }
        }

        IsBusy = false;
        if (resumeFrom is not null)
        {
            // The dialog names the stopped tile, and RetryTile or SkipTile then set its status
            // before the command runs again.
            var stoppedOn = Queue[resumeFrom.Value].Label;
            StatusText = $"Printing stopped at {stoppedOn}.";
            await _dialogs.Info("Printing stopped", $"Printing stopped at tile {stoppedOn}.\n\nYou can retry it, skip it, or continue with the next tiles from the print queue.").ConfigureAwait(true);
        }
        else
        {
            StatusText = "Print queue finished.";
        }
    }

    [RelayCommand]
    private void RetryTile(QueueItem item)
    {
        // Ready is not one of the statuses PrintAllAsync passes over, so the tile is sent on the
        // next print run.
        item.Status = "Ready";
        StatusText = $"{item.Label} requeued.";
    }

    [RelayCommand]
    private void SkipTile(QueueItem item)
    {
        // PrintAllAsync passes over Skipped tiles until RetryTile sets them back to Ready.
        item.Status = "Skipped";
    }

    // ------------------------------------------------------------------
    // Projects
    // ------------------------------------------------------------------

    /// <summary>Persistable snapshot of the current configuration.</summary>
    public ProjectDocument BuildProjectDocument() => new()
    {
        SourceImagePath = SourcePath ?? string.Empty,
        SourceWidthPx = Metadata?.WidthPx ?? 0,
        SourceHeightPx = Metadata?.HeightPx ?? 0,
        SourceFormatName = Metadata?.FormatName ?? string.Empty,
        PosterName = PosterName,
        UseTargetSizeMode = UseTargetSizeMode,
        Rows = Math.Max(1, (int)Rows),
        Cols = Math.Max(1, (int)Cols),
        PosterWidthMm = (decimal)PosterWidthMm,
        PosterHeightMm = (decimal)PosterHeightMm,
        PaperName = SelectedPaper as string ?? string.Empty,
        CustomPaperWidthMm = (decimal)CustomPaperW,
        CustomPaperHeightMm = (decimal)CustomPaperH,
        Orientation = OrientationIndex,
        MarginTopMm = (decimal)MarginMm,
        MarginBottomMm = (decimal)MarginMm,
        MarginLeftMm = (decimal)MarginMm,
        MarginRightMm = (decimal)MarginMm,
        Borderless = Borderless,
        OverlapMm = (decimal)OverlapMm,
        BleedMm = (decimal)BleedMm,
        DpiValue = EffectiveDpi.Value,
        CropMarks = CropMarks,
        RegistrationMarks = RegistrationMarks,
        CenterMarks = CenterMarks,
        LabelStyle = LabelStyleIndex,
        ExportFormat = FormatIndex,
        JpegQuality = (int)JpegQuality,
        PrinterName = SelectedPrinter as string ?? string.Empty,
        OrderAxis = 0,
        OrderHorizontal = 0,
        OrderVertical = 0,
    };

    /// <summary>Restores configuration from a project document (image path handled by the caller).</summary>
    public void ApplyProjectDocument(ProjectDocument doc)
    {
        // Each assignment fires its change hook, so the layout recomputes once for every setting
        // that changes.
        UseTargetSizeMode = doc.UseTargetSizeMode;
        Rows = doc.Rows;
        Cols = doc.Cols;
        PosterWidthMm = (double)doc.PosterWidthMm;
        PosterHeightMm = (double)doc.PosterHeightMm;
        // OnSelectedPaperChanged sets the custom-paper flag from the name, so a project saved on
        // Custom paper reopens on it.
        SelectedPaper = doc.PaperName;
        CustomPaperW = (double)doc.CustomPaperWidthMm;
        CustomPaperH = (double)doc.CustomPaperHeightMm;
        OrientationIndex = doc.Orientation;
        // All four margins are saved with one value, so the top margin restores them.
        MarginMm = (double)doc.MarginTopMm;
        OverlapMm = (double)doc.OverlapMm;
        BleedMm = (double)doc.BleedMm;
        // The saved DPI is a number, not a preset position, so it always comes back as custom DPI,
        // even when it equals a preset such as 300.
        UseCustomDpi = true;
        CustomDpi = (double)doc.DpiValue;
        CropMarks = doc.CropMarks;
        RegistrationMarks = doc.RegistrationMarks;
        CenterMarks = doc.CenterMarks;
        LabelStyleIndex = doc.LabelStyle;
        FormatIndex = doc.ExportFormat;
        JpegQuality = doc.JpegQuality;
        // The saved poster name replaces the file-name default that LoadImageAsync set.
        PosterName = doc.PosterName;
        // An empty saved printer leaves the current selection as it is.
        if (!string.IsNullOrEmpty(doc.PrinterName))
        {
            SelectedPrinter = doc.PrinterName;
        }
    }

    [RelayCommand]
    public async Task SaveProjectAsync()
    {
        // A project records the image path, so saving needs a loaded image.
        if (SourcePath is null)
        {
            await _dialogs.Info("Nothing to save", "Load an image first - the project stores your full tiling configuration.").ConfigureAwait(true);
            return;
        }

        // The suggested file name is the sanitized poster name plus the project extension.
        var path = await _dialogs.PickSaveProject(SanitizeName(PosterName) + ProductInfo.ProjectExtension).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        try
        {
            // Saving runs on the thread pool, and errors are logged and shown with their message.
            await Task.Run(() => _projects.Save(BuildProjectDocument(), path)).ConfigureAwait(true);
            StatusText = "Project saved: " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            _log.Error("Project save failed", ex);
            await _dialogs.Info("Save failed", ex.Message).ConfigureAwait(true);
        }
    }

    [RelayCommand]
    public async Task OpenProjectAsync()
    {
        var path = await _dialogs.PickOpenProject().ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        try
        {
            var doc = await Task.Run(() => _projects.Load(path)).ConfigureAwait(true);
            // An empty or missing image path rejects the project before any setting changes.
            if (string.IsNullOrEmpty(doc.SourceImagePath) || !File.Exists(doc.SourceImagePath))
            {
                await _dialogs.Info("Missing source", $"The project's source image could not be found:\n{doc.SourceImagePath}\n\nMove the image back to this location, then reopen the project.").ConfigureAwait(true);
                return;
            }

            // The image loads first because LoadImageAsync resets PosterName and recomputes; the
            // saved settings applied afterwards must win.
            await LoadImageAsync(doc.SourceImagePath).ConfigureAwait(true);
            // LoadImageAsync reports its own failure; the settings are then left as they were.
            if (!HasImage)
            {
                return;
            }

            ApplyProjectDocument(doc);
            Recompute();
            StatusText = "Project loaded: " + Path.GetFileName(path);
        }
        catch (NotSupportedException ex)
        {
            // A NotSupportedException from the store is shown as an unsupported project version
            // without logging.
            await _dialogs.Info("Unsupported project version", ex.Message).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _log.Error("Project load failed", ex);
            await _dialogs.Info("Open failed", ex.Message).ConfigureAwait(true);
        }
    }

    // ------------------------------------------------------------------
    // Cancellation
    // ------------------------------------------------------------------

    /// <summary>Cooperatively cancels the running tile export.</summary>
    public void CancelCurrentWork()
    {
        // Does nothing when no export is running, since the field is null then.
        _currentSink?.RequestCancel();
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private static string SanitizeName(string name)
    {
        // Each character that Path.GetInvalidFileNameChars lists becomes an underscore, so "Mural:
        // v2" gives "Mural_ v2"; an empty or blank name becomes "poster", and other names are
        // trimmed.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return string.IsNullOrWhiteSpace(name) ? "poster" : name.Trim();
    }

    /// <summary>
    /// Marshals progress updates onto the creating thread's SynchronizationContext (the UI
    /// thread in production) and exposes cooperative cancellation.
    /// </summary>
    private sealed class UiProgressSink : IProgressSink
    {
        private readonly MainViewModel _vm;
        /// <summary>
        /// Written on the UI thread through RequestCancel and read by the worker through
        /// IsCancelled, hence volatile.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Captured at construction, so the sink must be created on the UI thread for updates to
        /// land there.
        /// </summary>
        private readonly SynchronizationContext? _ctx = SynchronizationContext.Current;

        public UiProgressSink(MainViewModel vm)
        {
            _vm = vm;
        }

        public bool IsCancelled => _cancelRequested;

        public void RequestCancel() => _cancelRequested = true;

        public void Report(ProgressReport report)
        {
            // Post queues the update without waiting, so the worker is never blocked by the UI.
            _ctx!.Post(_ =>
            {
                _vm.ProgressPercent = report.Percent;
                // With no detail the text shows the phase and rounded percent, such as "phase:
                // 42%"; a detail replaces the percent.
                _vm.ProgressText = report.Detail is null
                    ? $"{report.Phase}: {report.Percent:0}%"
                    : $"{report.Phase}: {report.Detail}";
            }, null);
        }
    }
}
