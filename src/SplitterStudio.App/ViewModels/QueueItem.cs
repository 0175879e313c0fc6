/*
 * Turns optimizer layout options into display-ready suggestion records, and holds a queued tile
 * spec with its file path and an observable status. LayoutSuggestion.From copies the grid counts
 * and formats the text, while QueueItem reads its label through the spec it wraps.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SplitterStudio.Domain.Tiling;
using Microsoft.UI.Xaml.Media;
using SplitterStudio.Domain.Calculations;
using Windows.UI;

namespace SplitterStudio.App.ViewModels;

public sealed class LayoutSuggestion
{
    public required int Rows { get; init; }
    public required int Cols { get; init; }
    public required int Sheets { get; init; }
    public required string GridText { get; init; }
    public required string DetailText { get; init; }
    public required string Note { get; init; }
    public Brush NoteColor { get; init; } = new SolidColorBrush(Microsoft.UI.Colors.Gray);

    /// <summary>
    /// Only a note exactly equal to "Recommended" gets the green brush; any other note stays gray.
    /// Sizes round to whole millimetres and waste to one decimal, so 12.34 shows as 12.3%.
    /// </summary>
    public static LayoutSuggestion From(AutoLayoutOptimizer.LayoutOption option) => new()
    {
        Rows = option.Rows,
        Cols = option.Cols,
        Sheets = option.Sheets,
        GridText = $"{option.Cols} × {option.Rows}",
        DetailText = $"{option.Sheets} sheets · {option.PosterWidth.Millimeters:0} × {option.PosterHeight.Millimeters:0} mm · waste {option.WastePercent:0.#}%",
        Note = option.Note,
        NoteColor = option.Note == "Recommended" ? new SolidColorBrush(Color.FromArgb(255, 123, 224, 138)) : new SolidColorBrush(Microsoft.UI.Colors.Gray)
    };
}

public sealed partial class QueueItem : ObservableObject
{
    /// <summary>
    /// Set this at creation, because Label reads through it and throws if it is null.
    /// </summary>
    public TileSpec Spec { get; init; } = null!;

    public string FilePath { get; set; } = string.Empty;

    public string Label => Spec.Label;

    [ObservableProperty]
    private string status = "Ready";
}
