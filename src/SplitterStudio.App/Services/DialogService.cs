/*
 * Implements IDialogService with WinUI file and folder pickers and content dialogs tied to one
 * owner window. Before it is shown, each picker is bound to the owner's window handle through
 * InitializeWithWindow, which pickers in a desktop WinUI app need in order to open. Dialogs are
 * attached to the owner's XamlRoot instead. Each pick method returns the chosen path, or null when
 * the user cancels.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SplitterStudio.Application;
using SplitterStudio.Application.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SplitterStudio.App.Services;

/// <summary>UI-shell dialog/file pickers. Wrapped so the ViewModels stay platform-agnostic.</summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Supplies the window handle for pickers and the XamlRoot for dialogs; its Content must be set
    /// before Confirm or Info is called.
    /// </summary>
    private readonly Window _owner;

    public DialogService(Window owner)
    {
        _owner = owner;
    }

    private FileOpenPicker CreateImagePicker()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.Thumbnail,
        };
        // Only these image extensions can be chosen.
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".webp", ".bmp" })
        {
            picker.FileTypeFilter.Add(ext);
        }
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        return picker;
    }

    public async Task<string?> PickOpenImage()
    {
        var picker = CreateImagePicker();
        var file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    public async Task<string?> PickOpenProject()
    {
        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        picker.FileTypeFilter.Add(ProductInfo.ProjectExtension);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        var file = await picker.PickSingleFileAsync();
        return file?.Path;
    }

    public async Task<string?> PickSaveProject(string suggestedName)
    {
        var picker = new FileSavePicker
        {
            SuggestedFileName = suggestedName,
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
        };
        // The save picker offers only the project extension as its file type.
        picker.FileTypeChoices.Add("Splitter Studio Project", new List<string> { ProductInfo.ProjectExtension });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        var file = await picker.PickSaveFileAsync();
        return file?.Path;
    }

    public async Task<string?> PickFolder(string title)
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.Desktop,
        };
        // The "*" filter lets the folder picker list every file type.
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(_owner));
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }

    public async Task<bool> Confirm(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = _owner.Content.XamlRoot,
        };
        var result = await dialog.ShowAsync();
        // Only the Yes button returns true; No or dismissing the dialog returns false.
        return result == ContentDialogResult.Primary;
    }

    public async Task Info(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = _owner.Content.XamlRoot,
        };
        // Completes once the dialog is closed, so callers can wait for the user to acknowledge the
        // message.
        await dialog.ShowAsync();
    }
}
