/*
 * Collects the product identity constants and the filter strings that file dialogs use to pick
 * projects and images.
 */
namespace SplitterStudio.Application;

/// <summary>
/// Product identity and the file-dialog filters for projects and images.
/// </summary>
public static class ProductInfo
{
    public const string Name = "Splitter Studio";
    public const string ShortName = "SplitterStudio";
    public const string Publisher = "Splitter Software";
    public const string Version = "1.0.0";
    public const string ProjectExtension = ".splitterproject";
    /// <summary>
    /// Built from ProjectExtension when compiled, giving the description|pattern pair "Splitter
    /// Studio Project (*.splitterproject)|*.splitterproject".
    /// </summary>
    public const string ProjectFilter = $"Splitter Studio Project (*{ProjectExtension})|*{ProjectExtension}";
    /// <summary>
    /// The first pair repeats every later pattern, so a new format must be added there as well.
    /// </summary>
    public const string ImageFilter =
        "All supported images|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.webp;*.bmp" +
        "|PNG|*.png" +
        "|JPEG|*.jpg;*.jpeg" +
        "|TIFF|*.tif;*.tiff" +
        "|WebP|*.webp" +
        "|BMP|*.bmp";
}
