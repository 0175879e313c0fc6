/*
 * Checks the image engine from the shared container against PNGs written by TestSupport. Probing
 * must report size, format, bit depth, alpha, file size and embedded DPI, a preview proxy must be
 * scaled down, and a file that is not an image must throw.
 */
using NetVips;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Tests;

public class ImageTests
{
    [Fact]
    public void OpenImageProbesMetadataAndMakesAPreviewProxy()
    {
        var folder = TestSupport.NewFolder();
        var path = TestSupport.MakePng(folder, 640, 480, new double[] { 10, 120, 240 }, dpi: 150);
        var engine = TestSupport.Get<IImageEngine>();

        var metadata = engine.ProbeMetadata(path);
        var proxy = engine.CreateProxy(path, 200, Path.Combine(folder, "proxy"));

        Assert.Equal((640L, 480L, "PNG", 8, false), (metadata.WidthPx, metadata.HeightPx, metadata.FormatName, metadata.BitsPerSample, metadata.HasAlpha));
        Assert.Equal(new FileInfo(path).Length, metadata.FileSizeBytes);
        // The third argument is a precision, so 150 DPI stored as pixels per millimetre must round
        // back to 150.
        Assert.Equal(150m, metadata.EmbeddedDpiX!.Value, 0);
        Assert.Equal(150m, metadata.EmbeddedDpiY!.Value, 0);
        using var image = Image.NewFromFile(proxy);
        // A 200 px limit on a 640 x 480 source keeps its 4:3 aspect: 200 x 150.
        Assert.Equal((200, 150), (image.Width, image.Height));
    }

    [Fact]
    public void AFileThatIsNoImageIsRefused()
    {
        var path = Path.Combine(TestSupport.NewFolder(), "notes.png");
        File.WriteAllText(path, "not an image");

        Assert.ThrowsAny<Exception>(() => TestSupport.Get<IImageEngine>().ProbeMetadata(path));
    }
}
