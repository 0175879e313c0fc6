using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using SplitterStudio.Application.Models;
using SplitterStudio.Application.Services;
using SplitterStudio.Domain.Enums;
using System.Collections.ObjectModel;

namespace SplitterStudio.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Services come only through the constructor and are never reassigned.
    /// </summary>
    private readonly IPreviewRenderService _preview;
    private readonly IPdfGenerationService _pdf;
    private readonly ISettingsPersistenceService _settings;

    public MainViewModel(IPreviewRenderService preview, IPdfGenerationService pdf, ISettingsPersistenceService settings)
    {
        _preview = preview; _pdf = pdf; _settings = settings;
    }

    [ObservableProperty] private string status = "Ready";
    [ObservableProperty] private string sourcePath = "";
    [ObservableProperty] private bool hasImage;
    [ObservableProperty] private string analysisText = "";
    [ObservableProperty] private string posterName = "Auto";
    [ObservableProperty] private string statusText = "Ready";
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private int progressPercent;
    [ObservableProperty] private string progressText = "";
    /// <summary>
    /// When true, the poster is sized by the target millimetre dimensions rather than by the row
    /// and column counts.
    /// </summary>
    [ObservableProperty] private bool useTargetSizeMode = true;

    [ObservableProperty] private int rows = 1;
    [ObservableProperty] private int cols = 1;

    /// <summary>
    /// Defaults are 841 by 1189 mm, one A0 sheet in portrait.
    /// </summary>
    [ObservableProperty] private double posterWidthMm = 841;
    [ObservableProperty] private double posterHeightMm = 1189;

    /// <summary>
    /// Typed as object so the paper list can hold any item shape; ignored while UseCustomPaper is
    /// set.
    /// </summary>
    [ObservableProperty] private object? selectedPaper;
    [ObservableProperty] private bool useCustomPaper;
    [ObservableProperty] private double customPaperW = 210;
    [ObservableProperty] private double customPaperH = 297;
    /// <summary>
    /// Index into the orientation choices, with 0 as the default selection.
    /// </summary>
    [ObservableProperty] private int orientationIndex = 0;

    [ObservableProperty] private double marginMm = 5;
    [ObservableProperty] private bool borderless;
    [ObservableProperty] private double overlapMm = 0;
    [ObservableProperty] private double bleedMm = 3;

    /// <summary>
    /// Index into a list of preset resolutions; CustomDpi applies only when UseCustomDpi is set.
    /// </summary>
    [ObservableProperty] private int dpiIndex = 4;
    [ObservableProperty] private double customDpi = 360;
    [ObservableProperty] private bool useCustomDpi;

    [ObservableProperty] private bool cropMarks = true;
    [ObservableProperty] private bool registrationMarks = true;
    [ObservableProperty] private bool centerMarks;

    [ObservableProperty] private int labelStyleIndex = 1;
    [ObservableProperty] private int formatIndex = 0;
    /// <summary>
    /// Applies only when the JPEG output format is selected.
    /// </summary>
    [ObservableProperty] private int jpegQuality = 95;

    [ObservableProperty] private string calculationsText = "";
    [ObservableProperty] private string hoverTileText = "Preview: full image. Hover tiles to inspect sizes.";

    [ObservableProperty] private object? selectedPrinter;

    public ObservableCollection<object> Papers { get; } = new();
    public ObservableCollection<object> Printers { get; } = new();
}
