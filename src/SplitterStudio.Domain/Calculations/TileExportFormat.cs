/*
 * Names three image file formats: PNG, JPEG and TIFF.
 */
namespace SplitterStudio.Domain.Calculations;

public enum TileExportFormat
{
    Png,
    Jpeg,
    Tiff
}
