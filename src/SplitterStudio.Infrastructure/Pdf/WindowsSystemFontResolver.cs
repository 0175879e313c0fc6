using System.IO;
using PdfSharp.Fonts;

namespace SplitterStudio.Infrastructure.Pdf;

/// <summary>
/// PDFsharp font resolver that maps family names to real Windows TrueType
/// files in the system Fonts folder (Segoe UI / Consolas, with Arial as the
/// last resort), so no font files need to ship with the app. Call
/// <see cref="Install"/> once at startup.
/// </summary>
public sealed class WindowsSystemFontResolver : IFontResolver
{
    /// <summary>
    /// One shared resolver instance, created on first Install.
    /// </summary>
    private static readonly Lazy<WindowsSystemFontResolver> Instance =
        new(() => new WindowsSystemFontResolver());

    // Abstract family|style key -> the real Windows font file for each style.
    // Consolas bold italic reuses the bold file.
    private static readonly (string Key, string FileName)[] FontFiles =
    {
        ("segoeui|regular", "segoeui.ttf"),
        ("segoeui|bold", "segoeuib.ttf"),
        ("segoeui|italic", "segoeuii.ttf"),
        ("segoeui|bolditalic", "segoeuiz.ttf"),
        ("consolas|regular", "consola.ttf"),
        ("consolas|bold", "consolab.ttf"),
        ("consolas|italic", "consolai.ttf"),
        ("consolas|bolditalic", "consolab.ttf"),
        ("fallback|regular", "arial.ttf"),
        ("fallback|bold", "arialbd.ttf"),
        ("fallback|italic", "ariali.ttf"),
        ("fallback|bolditalic", "arialbi.ttf"),
    };

    public static void Install()
    {
        // An already configured resolver is left in place, so calling Install more than once is
        // harmless.
        if (GlobalFontSettings.FontResolver == null)
        {
            GlobalFontSettings.FontResolver = Instance.Value;
        }
    }

    private static string FontsDir =>
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // Any family other than Segoe UI or a name containing "consolas" also resolves to Segoe
        // UI.
        var family = familyName.ToLowerInvariant() switch
        {
            "segoe ui" => "segoeui",
            _ when familyName.Contains("consolas", StringComparison.OrdinalIgnoreCase) => "consolas",
            _ => "segoeui",
        };

        var styleKey = (isBold, isItalic) switch
        {
            (true, true) => "bolditalic",
            (true, false) => "bold",
            (false, true) => "italic",
            _ => "regular",
        };

        // If the requested style's file is missing, the style drops to regular. If the family's
        // regular file is missing too, Arial is used, still in regular.
        if (!FontFiles.Any(f => f.Key == $"{family}|{styleKey}"
                                && File.Exists(Path.Combine(FontsDir, f.FileName))))
        {
            styleKey = "regular";

            if (!File.Exists(Path.Combine(FontsDir, FontFiles.First(f => f.Key == $"{family}|regular").FileName)))
            {
                family = "fallback";
            }
        }

        return new FontResolverInfo($"{family}|{styleKey}");
    }

    public byte[]? GetFont(string faceName)
    {
        // An unknown face key yields a default tuple whose FileName is null. The lookup then falls
        // back to the last entry, Arial bold italic.
        var file = FontFiles.FirstOrDefault(f => f.Key == faceName).FileName
                   ?? FontFiles[^1].FileName;
        var path = Path.Combine(FontsDir, file);

        // Returns null when the file is absent from the Fonts folder.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }
}
