/*
 * Persists ProjectDocument objects as camel-cased, indented JSON and keeps a most-recently-used
 * list in recents.json under local app data. Save and Load both call TouchRecent, which rebuilds
 * that list through ListRecentProjects, so reading and rewriting share the same filtering and
 * newest-first order.
 */
using System.IO;
using System.Text.Json;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Infrastructure.Projects;

/// <summary>
/// Saves/loads split projects as JSON and keeps a list of recently used projects.
/// </summary>
public sealed class JsonProjectStore : IProjectStore
{
    private readonly IAppLog _log;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SplitterStudio");

    private static string RecentsFilePath => Path.Combine(AppDataDir, "recents.json");

    public JsonProjectStore(IAppLog log)
    {
        _log = log;
    }

    public void Save(ProjectDocument project, string filePath)
    {
        var json = JsonSerializer.Serialize(project, JsonOptions);
        File.WriteAllText(filePath, json);
        // The tile count is recorded as 0 here, so the recent entry carries only the project and
        // source paths with a UTC timestamp.
        TouchRecent(filePath, project.SourceImagePath, 0);
        _log.Info($"Project saved: {filePath}");
    }

    public ProjectDocument Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The project file could not be found.", filePath);
        }

        var json = File.ReadAllText(filePath);
        // Malformed JSON throws from the serializer itself; a null result comes only from a
        // document that is literally null.
        var project = JsonSerializer.Deserialize<ProjectDocument>(json, JsonOptions)
                      ?? throw new InvalidDataException("The project file is empty or corrupt.");

        // CurrentVersion is the newest format accepted. A higher number is refused outright instead
        // of being partly loaded.
        if (project.ProjectVersion > ProjectDocument.CurrentVersion)
        {
            throw new NotSupportedException(
                "This project was created with a newer version of Splitter Studio " +
                $"(project version {project.ProjectVersion}, supported up to {ProjectDocument.CurrentVersion}).");
        }

        // Reached only after the version check passes, so a refused project never enters the
        // recent list.
        TouchRecent(filePath, project.SourceImagePath, 0);
        return project;
    }

    public IReadOnlyList<RecentProject> ListRecentProjects(int max = 10)
    {
        try
        {
            if (!File.Exists(RecentsFilePath))
            {
                return Array.Empty<RecentProject>();
            }

            var json = File.ReadAllText(RecentsFilePath);
            // Entries with empty paths are dropped and the rest are sorted newest first before
            // taking max. With max 10 and 15 stored entries, the 10 latest are returned.
            return (JsonSerializer.Deserialize<List<RecentProject>>(json, JsonOptions) ?? new())
                .Where(r => !string.IsNullOrEmpty(r.ProjectPath))
                .OrderByDescending(r => r.LastOpenedUtc)
                .Take(max)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any read or parse failure degrades to an empty list instead of throwing.
            _log.Warn($"Could not read recent projects: {ex.Message}");
            return Array.Empty<RecentProject>();
        }
    }

    /// <summary>
    /// Inserts/refreshes <paramref name="projectPath"/> at the top of the MRU
    /// list (capped at 20 entries so the file never grows unbounded). Best
    /// effort - a failure here must never block Save/Open.
    /// </summary>
    public void TouchRecent(string projectPath, string sourcePath, int tileCount)
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);

            // Asks for up to 50, so all 20 stored entries are read before trimming.
            var recents = ListRecentProjects(50).ToList();
            // Removing any existing entry for the path, ignoring case, keeps one entry per project
            // before it is reinserted at the top.
            recents.RemoveAll(r => string.Equals(r.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase));
            recents.Insert(0, new RecentProject(projectPath, sourcePath, tileCount, DateTime.UtcNow));

            if (recents.Count > 20)
            {
                // With 21 entries after insertion, this removes the single oldest entry at index
                // 20.
                recents.RemoveRange(20, recents.Count - 20);
            }

            File.WriteAllText(RecentsFilePath, JsonSerializer.Serialize(recents, JsonOptions));
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not update recents: {ex.Message}");
        }
    }
}
