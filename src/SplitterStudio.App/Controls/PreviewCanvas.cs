/*
 * Shows a tile layout over a scaled proxy image in a scrollable canvas and reports which tile the
 * pointer is over. A ScrollViewer holding a Win2D CanvasControl is built on load and torn down on
 * unload. The proxy bitmap is released with the canvas and reloaded from the remembered path when
 * the new canvas creates its resources. One zoom factor sizes the canvas element, scales every
 * drawn coordinate and, divided back out, maps pointer positions to layout pixels. Without a
 * layout, only the proxy is drawn, fitted and centred.
 */
using System;
using System.IO;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SplitterStudio.Domain.Tiling;
using Windows.Foundation;
using Windows.UI;

namespace SplitterStudio.App.Controls;

/// <summary>
/// Preview surface: scales layout.CanvasPixels to the control, draws the proxy bitmap
/// and visualizes overlap regions as tinted strips.
/// </summary>
public sealed class PreviewCanvas : ContentControl
{
    /// <summary>
    /// Bounds applied by SetZoom, including wheel zoom; FitToScreen assigns _zoom directly and is
    /// not clamped by them.
    /// </summary>
    private const float MinZoom = 0.05f;
    private const float MaxZoom = 8.0f;

    /// <summary>
    /// Raised with the tile under the pointer, or with null when the pointer is over no tile or
    /// leaves the control.
    /// </summary>
    public event Action<TileSpec?> TileHovered;

    private CanvasControl _canvas;
    private CanvasBitmap _proxy;
    private ScrollViewer _scroller;
    private TileLayout _layout;
    /// <summary>
    /// Scale from layout pixels to canvas units; 1 means one layout pixel per unit.
    /// </summary>
    private float _zoom = 1;
    /// <summary>
    /// Pixel size of the proxy, cached when a bitmap loads and checked together with _proxy before
    /// drawing or hit-testing.
    /// </summary>
    private long _proxyW;
    private long _proxyH;
    // The newest proxy asked for: a reload shows it again, and an older load that ends later
    // knows it is stale.
    private string _proxyPath;

    public PreviewCanvas()
    {
        DefaultStyleKey = typeof(PreviewCanvas);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Subscribed once here rather than in OnLoaded, which runs again on every reload.
        PointerWheelChanged += OnPointerWheel;
        PointerMoved += OnPointerMoved;
        PointerExited += (_, _) => TileHovered?.Invoke(null);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A Loaded while the canvas still exists builds nothing new; once OnUnloaded has cleared
        // _canvas, the tree is built fresh.
        if (_canvas != null) return;

        _scroller = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            ZoomMode = ZoomMode.Disabled,
            Background = new SolidColorBrush(Color.FromArgb(255, 16, 16, 20)),
        };

        _canvas = new CanvasControl
        {
            ClearColor = Color.FromArgb(255, 16, 16, 20),
            UseSharedDevice = true,
        };
        _canvas.Draw += OnDraw;
        // The new canvas has a device once it is ready; OnUnloaded released the proxy, so it is
        // loaded again then.
        _canvas.CreateResources += (_, _) => SetProxy(_proxyPath);

        _scroller.Content = _canvas;
        Content = _scroller;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // CanvasControl must be detached from the visual tree to be disposed safely.
        if (_canvas != null)
        {
            // Clearing _canvas makes SetProxy, Invalidate and ApplyZoom do nothing until the next
            // Loaded builds a new canvas.
            _canvas.RemoveFromVisualTree();
            _canvas = null;
        }
        // The bitmap was created against the old canvas, so it is dropped here and loaded again
        // through CreateResources.
        _proxy?.Dispose();
        _proxy = null;
    }

    public async void SetProxy(string filePath)
    {
        // Recorded before the checks, so a path set while unloaded is still loaded when the next
        // canvas creates its resources.
        _proxyPath = filePath;
        if (_canvas == null || filePath == null || !File.Exists(filePath))
        {
            return;
        }

        // The old bitmap goes before the load starts, so until it finishes the canvas draws
        // without a proxy.
        _proxy?.Dispose();
        _proxy = null;
        try
        {
            var loaded = await CanvasBitmap.LoadAsync(_canvas, filePath);
            // A newer request made while this one loaded wins, and this bitmap is released.
            if (filePath != _proxyPath)
            {
                loaded.Dispose();
                return;
            }
            // Two loads of the same path both pass the check above; whichever finishes second
            // releases the first one's bitmap here.
            _proxy?.Dispose();
            _proxy = loaded;
            _proxyW = _proxy.SizeInPixels.Width;
            _proxyH = _proxy.SizeInPixels.Height;
            // Has no effect until a layout is set.
            FitToScreen();
        }
        catch (Exception)
        {
            // Swallow loader errors — the canvas falls back to a plain dark background.
        }
    }

    public void SetLayout(TileLayout layout)
    {
        _layout = layout;
        Invalidate();
    }

    public void Invalidate() => _canvas?.Invalidate();

    public void FitToScreen()
    {
        if (_layout == null || _scroller == null) return;
        double canvasW = _layout.CanvasPixels.Width, canvasH = _layout.CanvasPixels.Height;
        // Leaves a 40-unit margin with a 200-unit floor; a 4000×3000 layout in a 1040×840 control
        // gets 1000×800, so zoom is min(0.25, 0.267) = 0.25.
        double avW = Math.Max(200, ActualWidth - 40), avH = Math.Max(200, ActualHeight - 40);
        _zoom = (float)Math.Min(avW / canvasW, avH / canvasH);
        ApplyZoom();
    }

    public void SetZoom(float zoom)
    {
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ApplyZoom();
    }

    public float CurrentZoom => _zoom;

    private void ApplyZoom()
    {
        if (_layout == null || _canvas == null) return;
        // Sizing the element to the zoomed layout gives the ScrollViewer its scroll extent.
        _canvas.Width = _layout.CanvasPixels.Width * _zoom;
        _canvas.Height = _layout.CanvasPixels.Height * _zoom;
        Invalidate();
    }

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        if (_layout == null)
        {
            // Even without a layout, show the loaded proxy centred in the control.
            if (_proxy != null && _proxyW > 0 && _proxyH > 0)
            {
                double cw = sender.ActualWidth, ch = sender.ActualHeight;
                if (cw < 10 || ch < 10) return;
                // Fits the whole proxy inside the control; a 2000×1000 proxy in an 800×600 control
                // gets k = 0.4, drawn 800×400 at y = 100.
                double k = Math.Min(cw / _proxyW, ch / _proxyH);
                float w = (float)(_proxyW * k), h = (float)(_proxyH * k);
                ds.DrawImage(_proxy, new Rect((cw - w) / 2, (ch - h) / 2, w, h));
            }
            return;
        }

        // ApplyZoom sizes the canvas to the same product, so the layout is drawn from the origin
        // and fills the element.
        float scale = _zoom;
        float canvasW = _layout.CanvasPixels.Width * scale;
        float canvasH = _layout.CanvasPixels.Height * scale;

        // Backdrop
        ds.FillRectangle(0, 0, canvasW, canvasH, Color.FromArgb(255, 34, 36, 44));

        if (_proxy != null && _proxyW > 0 && _proxyH > 0)
        {
            ds.DrawImage(_proxy, new Rect(0, 0, canvasW, canvasH));
        }

        // Overlap visualization (left + top strips), drawn above the proxy with alpha 90.
        float ovL = _layout.Request.OverlapPxX * scale;
        float ovT = _layout.Request.OverlapPxY * scale;
        // Strips thinner than half a unit are skipped.
        if (ovL > 0.5f || ovT > 0.5f)
        {
            foreach (var tile in _layout.Tiles)
            {
                // Only seam edges get a strip, laid along the inside of the tile's content
                // rectangle from its left or top edge.
                if (tile.Edges.Left == TileEdgeKind.Seam && ovL > 0.5f)
                {
                    ds.FillRectangle(tile.ContentOnCanvas.X * scale, tile.ContentOnCanvas.Y * scale,
                        ovL, tile.ContentOnCanvas.Height * scale, Color.FromArgb(90, 255, 140, 0));
                }
                if (tile.Edges.Top == TileEdgeKind.Seam && ovT > 0.5f)
                {
                    ds.FillRectangle(tile.ContentOnCanvas.X * scale, tile.ContentOnCanvas.Y * scale,
                        tile.ContentOnCanvas.Width * scale, ovT, Color.FromArgb(90, 255, 140, 0));
                }
            }
        }

        // Tile outlines, with labels when zoomed in enough.
        foreach (var tile in _layout.Tiles)
        {
            float x = tile.ContentOnCanvas.X * scale;
            float y = tile.ContentOnCanvas.Y * scale;
            float w = tile.ContentOnCanvas.Width * scale;
            float h = tile.ContentOnCanvas.Height * scale;
            ds.DrawRectangle(x, y, w, h, Color.FromArgb(160, 0, 200, 255), 1.2f);
            if (!string.IsNullOrEmpty(tile.Label) && scale > 0.02f)
            {
                ds.DrawText(tile.Label, x + 6, y + 4, Color.FromArgb(220, 255, 255, 255));
            }
        }
    }

    private void OnPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        if (delta == 0 || _layout is null) return;
        e.Handled = true;
        // Each notch multiplies or divides by 1.15, so zoom 1 becomes 1.15 and then 1.3225;
        // SetZoom clamps the result.
        float factor = delta > 0 ? 1.15f : 1f / 1.15f;
        SetZoom(_zoom * factor);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_layout is null || _proxy is null || _proxyH == 0) return;
        var local = e.GetCurrentPoint(_canvas).Position;
        // Undoes the zoom to reach layout pixels; a pointer at (300, 150) with zoom 0.25 maps to
        // (1200, 600), and the first tile containing it is reported.
        long cx = (long)(local.X / _zoom);
        long cy = (long)(local.Y / _zoom);
        foreach (var t in _layout.Tiles)
        {
            if (t.ContentOnCanvas.Contains(cx, cy))
            {
                TileHovered?.Invoke(t);
                return;
            }
        }
        TileHovered?.Invoke(null);
    }
}
