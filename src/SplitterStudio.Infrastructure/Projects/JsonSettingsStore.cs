/*
 * Loads and saves AppSettings as JSON in settings.json under local app data. Load never throws,
 * while Save lets IO errors propagate.
 */
using System.IO;
using System.Text.Json;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Infrastructure.Projects;

public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string SettingsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SplitterStudio", "settings.json");

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                // A file holding literal null yields defaults rather than a null settings object.
                return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            }
        }
        catch
        {
            // Corrupt or unreadable - fall back to defaults.
        }

        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        var tmp = SettingsFilePath + ".tmp";
        // Writing to a .tmp file and then moving it over the target means an interrupted write
        // leaves the previous settings.json intact instead of partly written.
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(tmp, SettingsFilePath, overwrite: true);
    }
}
