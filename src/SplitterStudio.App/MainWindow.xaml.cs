/*
 * Code-behind for the main window, joining a view model built from the service provider to the
 * preview control and the window's buttons. The constructor resolves services, builds
 * MainViewModel, and subscribes to the view model's proxy and plan events and the preview's hover
 * event. Proxy updates are passed to the UI dispatcher. Most click handlers forward to view-model
 * commands, while zoom handlers set the preview zoom and refresh the percentage label. Plan
 * changes push the layout to the preview and re-fit only when the canvas size differs from the one
 * stored in two fields. Dropped or launch-time images go through Vm.LoadImageAsync.
 */
using Microsoft.UI.Xaml;
using SplitterStudio.App.Services;
using SplitterStudio.App.ViewModels;
using SplitterStudio.Application;
using SplitterStudio.Application.Services;
using SplitterStudio.Domain.Tiling;
using System;
using System.Linq;

namespace SplitterStudio.App;
public sealed partial class MainWindow
{
    /// <summary>
    /// Assigned once in the constructor, before InitializeComponent runs.
    /// </summary>
    public MainViewModel Vm
    {
        get;
    }

    // Track last canvas dimensions; re-fit only when they actually change.
    private long _lastCanvasW = -1, _lastCanvasH = -1;

    /// <summary>
    /// Each service is fetched with GetService and cast, and GetService returns null for an
    /// unregistered type, so a missing registration reaches MainViewModel as null instead of
    /// failing here.
    /// </summary>
    public MainWindow(IServiceProvider services)
    {
        // DialogService is given this window, and the same instance is passed to the view model.
        var dialogs = new DialogService(this);
        Vm =
            new MainViewModel(
                (IImageEngine)services.GetService( typeof( IImageEngine ) ),
                (ITileExporter)services.GetService( typeof( ITileExporter ) ),
                (IZipPackager)services.GetService( typeof( IZipPackager ) ),
                (IDocumentationGenerator)services.GetService( typeof( IDocumentationGenerator ) ),
                (IProjectStore)services.GetService( typeof( IProjectStore ) ),
                (ISettingsStore)services.GetService( typeof( ISettingsStore ) ),
                (IPrintService)services.GetService( typeof( IPrintService ) ),
                dialogs,
                (IAppLog)services.GetService( typeof( IAppLog ) ) );
        // InitializeComponent creates the named elements (VersionText, Preview, RootGrid,
        // DropHint), so every line below that touches them must stay after this call.
        InitializeComponent();
        Title = ProductInfo.Name;
        VersionText.Text = "v" + ProductInfo.Version;
        // Branded icon.
        try
        {
            // Any exception from setting the icon is swallowed, so a failed icon load never stops
            // the window from opening.
            AppWindow.SetIcon( System.IO.Path.Combine( AppContext.BaseDirectory, "splitter.ico" ) );
        }
        catch
        {
        }

        // Feed the proxy image to the preview.
        Vm.ProxyChanged +=
            path =>
                DispatcherQueue.TryEnqueue(
                    () =>
                        {
                            // Enqueueing on the window's DispatcherQueue makes SetProxy run on the
                            // UI thread, whatever thread raises ProxyChanged.
                            Preview.SetProxy( path );
                        } );

        Vm.PlanChanged += OnPlanChanged;
        Preview.TileHovered += OnTileHovered;

        // Drag/drop an image onto the window to open it.
        RootGrid.DragEnter +=
            (
                _,
                _ )
                =>
                DropHint.Visibility = Visibility.Visible;
        RootGrid.DragLeave +=
            (
                _,
                _ )
                =>
                DropHint.Visibility = Visibility.Collapsed;
        // Printers are listed once here, and OnRefreshPrintersClick reloads them on demand.
        Vm.RefreshPrinters();

        // Deferred launch-file open, after the window has been realised.
        RootGrid.Loaded +=
            async (
                _,
                _ )
                =>
                {
                    // The static path is cleared before the await, so a later Loaded event cannot
                    // open the same file again.
                    if ( App.LaunchImagePath != null )
                    {
                        var p = App.LaunchImagePath;
                        App.LaunchImagePath = null;
                        await Vm.LoadImageAsync( p );
                    }
                };
    }

    /// <summary>
    /// The first plan, for example a 4000x3000 canvas, differs from the initial -1 values, so it
    /// fits and stores 4000 and 3000. A later plan of the same size keeps the user's zoom, and a
    /// null layout neither fits nor changes the stored size.
    /// </summary>
    private void OnPlanChanged()
    {
        Preview.SetLayout( Vm.Layout );
        // Fit only when the canvas dimensions change.
        var layout = Vm.Layout;
        if ( layout != null
             && ( layout.CanvasPixels.Width != _lastCanvasW || layout.CanvasPixels.Height != _lastCanvasH ) )
        {
            _lastCanvasW = layout.CanvasPixels.Width;
            _lastCanvasH = layout.CanvasPixels.Height;
            Preview.FitToScreen();
        }
        // The label is refreshed on every plan change because FitToScreen may have changed the
        // zoom.
        UpdateZoomText();
    }

    private void OnTileHovered( TileSpec? tile )
    {
        // A null tile clears the text when the pointer leaves the tiles. Otherwise a tile labelled
        // A1 with content X 0 to Right 1200 reads "A1 - pixel region X 0-1200, Y …".
        Vm.HoverTileText = tile == null
            ? string.Empty
            : $"{tile.Label} - pixel region X {tile.ContentOnCanvas.X}-{tile.ContentOnCanvas.Right}, Y {tile.ContentOnCanvas.Y}-{tile.ContentOnCanvas.Bottom}";
        // CurrentZoom is shown as a whole percent, so 0.25 gives "25%" and 1.5625 gives "156%".
        ZoomText.Text = $"{Preview.CurrentZoom * 100:0}%";
    }
    private void OnFitClick(
        object sender,
        RoutedEventArgs e )
    {
        Preview.FitToScreen();
        UpdateZoomText();
    }

    private void OnZoom25(
        object sender,
        RoutedEventArgs e )
    {
        Preview.SetZoom( 0.25f );
        UpdateZoomText();
    }

    private void OnZoom50(
        object sender,
        RoutedEventArgs e )
    {
        Preview.SetZoom( 0.50f );
        UpdateZoomText();
    }

    private void OnZoom100(
        object sender,
        RoutedEventArgs e )
    {
        Preview.SetZoom( 1.00f );
        UpdateZoomText();
    }

    private void OnZoom200(
        object sender,
        RoutedEventArgs e )
    {
        Preview.SetZoom( 2.00f );
        UpdateZoomText();
    }

    private void OnZoomIn(
        object sender,
        RoutedEventArgs e )
    {
        // Each step multiplies by 1.25, so 1.00 becomes 1.25 and then 1.5625. Zoom out divides by
        // the same factor, so one step in and one out returns to the start, up to float rounding.
        Preview.SetZoom( Preview.CurrentZoom * 1.25f );
        UpdateZoomText();
    }

    private void OnZoomOut(
        object sender,
        RoutedEventArgs e )
    {
        Preview.SetZoom( Preview.CurrentZoom / 1.25f );
        UpdateZoomText();
    }

    private void UpdateZoomText()
    {
        ZoomText.Text = $"{Preview.CurrentZoom * 100:0}%";
    }

    // A brand-new auto-sized layout opens at Fit zoom. Run the command, let the layout property
    // change repaint, then fit on the next event turn so FitToScreen sees the new layout.
    private async void OnAutoTileClick(
        object sender,
        RoutedEventArgs e )
    {
        Vm.AutoTileCommand.Execute( null );
        // Awaiting the delay returns control to the dispatcher so the layout change is processed
        // before the fit.
        await System.Threading.Tasks.Task.Delay( 1 );
        Preview.FitToScreen();
        UpdateZoomText();
    }
    private async void OnOpenImageClick(
        object sender,
        RoutedEventArgs e )
    {
        await Vm.OpenImageCommand.ExecuteAsync( null );
    }

    private async void OnOpenProjectClick(
        object sender,
        RoutedEventArgs e )
    {
        await Vm.OpenProjectCommand.ExecuteAsync( null );
    }

    private async void OnSaveProjectClick(
        object sender,
        RoutedEventArgs e )
    {
        await Vm.SaveProjectCommand.ExecuteAsync( null );
    }

    private async void OnGenerateClick(
        object sender,
        RoutedEventArgs e )
    {
        await Vm.GenerateTilesCommand.ExecuteAsync( null );
    }

    private async void OnExportZipClick(
        object sender,
        RoutedEventArgs e )
    {
        await Vm.ExportZipCommand.ExecuteAsync( null );
    }

    private async void OnPrintAllClick(
        object sender,
        RoutedEventArgs e )
    {
        await Vm.PrintAllCommand.ExecuteAsync( null );
    }

    private void OnSuggestionClick(
        object sender,
        RoutedEventArgs e )
    {
        // The suggestion comes from the clicked element's DataContext, and a click whose
        // DataContext is not a LayoutSuggestion does nothing.
        if ( ( sender as FrameworkElement )?.DataContext is LayoutSuggestion s )
        {
            Vm.ApplySuggestionCommand.Execute( s );
            UpdateZoomText();
        }
    }

    private void OnRetryTileClick(
        object sender,
        RoutedEventArgs e )
    {
        // Each queue row gets its QueueItem as DataContext from the item template.
        if ( ( sender as FrameworkElement )?.DataContext is QueueItem item )
        {
            Vm.RetryTileCommand.Execute( item );
        }
    }

    private void OnSkipTileClick(
        object sender,
        RoutedEventArgs e )
    {
        // Same DataContext pattern as retry: rows without a QueueItem are ignored.
        if ( ( sender as FrameworkElement )?.DataContext is QueueItem item )
        {
            Vm.SkipTileCommand.Execute( item );
        }
    }

    private void OnCancelClick(
        object sender,
        RoutedEventArgs e )
    {
        Vm.CancelCurrentWork();
    }

    private void OnRefreshPrintersClick(
        object sender,
        RoutedEventArgs e )
    {
        Vm.RefreshPrinters();
    }

    private void OnDragOver(
        object sender,
        DragEventArgs e )
    {
        // Copy is accepted for any drag and the hint shown, and file types are filtered only when
        // the drop happens.
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        DropHint.Visibility = Visibility.Visible;
    }

    private async void OnDrop(
        object sender,
        DragEventArgs e )
    {
        // The deferral keeps the drop operation open across the awaits below until it is completed
        // in finally.
        var deferral = e.GetDeferral();
        try
        {
            var data = e.DataView;
            if ( data.Contains( Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems ) )
            {
                var items = await data.GetStorageItemsAsync();
                foreach ( var item in items )
                {
                    // Only the first storage file whose extension is in the list is loaded,
                    // compared in lowercase so ".PNG" matches. Folders and other files are
                    // skipped, the break ignores later items, and if none match nothing is loaded.
                    if ( item is Windows.Storage.StorageFile f
                         && new[] { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".webp" }.Contains(
                             System.IO.Path.GetExtension( f.Name ).ToLowerInvariant() ) )
                    {
                        await Vm.LoadImageAsync( f.Path );
                        break;
                    }
                }
            }
        }
        catch ( Exception ex )
        {
            // Failures reading the drop or loading the image are shown in the status text and
            // logged through App.Services, because the constructor's provider is not kept in a
            // field.
            Vm.StatusText = "Drop failed.";
            ((IAppLog) App.Services.GetService( typeof( IAppLog ) )!).Error( "Drag-drop failed", ex );
        }
        finally
        {
            // Runs on every path, so the drag operation is always completed and the overlay never
            // stays up after a drop, even a failed one.
            deferral.Complete();
            DropHint.Visibility = Visibility.Collapsed;
        }
    }
}
