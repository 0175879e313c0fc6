using Microsoft.Extensions.DependencyInjection;
using NetVips;
using SplitterStudio.Application.Services;
using SplitterStudio.Application.Workflows;
using SplitterStudio.Infrastructure;

namespace SplitterStudio.Tests;

/// <summary>
/// The container as App.xaml.cs builds it, shared by every test, and the files the tests make.
/// </summary>
public static class TestSupport
{
    private static readonly Lazy<IServiceProvider> Container = new(() => DependencyRegistration.Build());

    public static T Get<T>() where T : notnull => Container.Value.GetRequiredService<T>();

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "splitter-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A flat-coloured sRGB PNG of the given size, stored with the given DPI.</summary>
    public static string MakePng(string folder, int width, int height, double[] rgb, double dpi = 72, string name = "source.png")
    {
        using var black = Image.Black(width, height, bands: 3);
        using var coloured = black + rgb;
        return Save(coloured, folder, name, dpi);
    }

    /// <summary>A grey ramp from 0 at the left edge to 255 at the right edge.</summary>
    public static string MakeRamp(string folder, int width, int height)
    {
        using var xy = Image.Xyz(width, height);
        using var x = xy[0] * (255.0 / (width - 1));
        using var rgb = x.Bandjoin(x, x);
        return Save(rgb, folder, "ramp.png", 72);
    }

    private static string Save(Image image, string folder, string name, double dpi)
    {
        var path = Path.Combine(folder, name);
        using var uchar = image.Cast(Enums.BandFormat.Uchar);
        using var srgb = uchar.Copy(interpretation: Enums.Interpretation.Srgb, xres: dpi / 25.4, yres: dpi / 25.4);
        srgb.Pngsave(path);
        return path;
    }

    /// <summary>The plan the shell makes for a source of the given size, through TilingSession.</summary>
    public static TilingPlanOutcome Plan(long width, long height, Func<TilingSessionInput, TilingSessionInput>? adjust = null)
    {
        var input = new TilingSessionInput { SourcePixels = new(width, height), DpiValue = 50 };
        return TilingSession.Compute(adjust?.Invoke(input) ?? input, TileFileFormat.Png);
    }

    public static double[] PixelAt(string file, int x, int y)
    {
        using var image = Image.NewFromFile(file);
        return image.Getpoint(x, y);
    }
}

/// <summary>A progress sink that records reports and can be told to cancel.</summary>
public sealed class RecordingSink : IProgressSink
{
    public List<ProgressReport> Reports { get; } = new();

    public bool IsCancelled { get; set; }

    public void Report(ProgressReport report) => Reports.Add(report);
}
