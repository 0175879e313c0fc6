/*
 * Checks the project store, the settings store and the log from the shared container. A saved
 * project must load back equal and head the recent list, unreadable projects must throw specific
 * exceptions and stay off that list, recent entries must be de-duplicated ignoring case, settings
 * must round-trip and fall back to defaults on a broken file, and warnings must reach the daily
 * log file.
 */
using System.Text.Json;
using SplitterStudio.Application.Services;
using SplitterStudio.Infrastructure.Logging;

namespace SplitterStudio.Tests;

public class ProjectTests
{
    [Fact]
    public void SavedProjectOpensAgainAndHeadsTheRecentList()
    {
        var store = TestSupport.Get<IProjectStore>();
        var path = Path.Combine(TestSupport.NewFolder(), "poster.splitterproject");
        var project = new ProjectDocument
        {
            SourceImagePath = "/images/poster.png", PosterName = "Poster", UseTargetSizeMode = false, Rows = 3, Cols = 4,
            PaperName = "Custom", CustomPaperWidthMm = 100, CustomPaperHeightMm = 150, DpiValue = 240, LabelStyle = 3,
        };

        store.Save(project, path);
        var loaded = store.Load(path);

        Assert.Equal(project, loaded);
        // Saved JSON uses camel-case names and a space after the colon.
        Assert.Contains("\"customPaperWidthMm\": 100", File.ReadAllText(path));
        var recent = store.ListRecentProjects()[0];
        Assert.Equal((path, "/images/poster.png"), (recent.ProjectPath, recent.SourcePath));
    }

    [Fact]
    public void ProjectsThatCannotBeReadAreRefused()
    {
        var store = TestSupport.Get<IProjectStore>();
        var folder = TestSupport.NewFolder();
        var newer = Path.Combine(folder, "newer.splitterproject");
        // Only projectVersion is written, one past CurrentVersion, so Load must refuse the file by
        // its version alone.
        File.WriteAllText(newer, JsonSerializer.Serialize(new { projectVersion = ProjectDocument.CurrentVersion + 1 }));
        var empty = Path.Combine(folder, "empty.splitterproject");
        // The JSON literal null yields no document, which Load must refuse as invalid data.
        File.WriteAllText(empty, "null");

        Assert.Contains("newer version", Assert.Throws<NotSupportedException>(() => store.Load(newer)).Message);
        Assert.Throws<InvalidDataException>(() => store.Load(empty));
        Assert.Throws<FileNotFoundException>(() => store.Load(Path.Combine(folder, "missing.splitterproject")));
        // Neither refused file may enter the recent list.
        Assert.DoesNotContain(store.ListRecentProjects(50), r => r.ProjectPath == newer || r.ProjectPath == empty);
    }

    [Fact]
    public void TouchingARecentProjectAgainMovesItToTheTopOnce()
    {
        var store = TestSupport.Get<IProjectStore>();
        var first = Path.Combine(TestSupport.NewFolder(), "first.splitterproject");
        var second = Path.Combine(TestSupport.NewFolder(), "second.splitterproject");

        store.TouchRecent(first, "a.png", 4);
        store.TouchRecent(second, "b.png", 6);
        // The same path in upper case must replace the earlier entry rather than add one, and the
        // newest spelling is kept.
        store.TouchRecent(first.ToUpperInvariant(), "a.png", 4);

        var recents = store.ListRecentProjects(50);
        Assert.Equal(first.ToUpperInvariant(), recents[0].ProjectPath);
        Assert.Single(recents, r => string.Equals(r.ProjectPath, first, StringComparison.OrdinalIgnoreCase));
        // A count of 1 caps the list at one entry.
        Assert.Single(store.ListRecentProjects(1));
    }

    [Fact]
    public void SettingsKeepTheDefaultExportFolder()
    {
        var store = TestSupport.Get<ISettingsStore>();
        var folder = TestSupport.NewFolder();

        store.Save(new AppSettings { DefaultExportFolder = folder, JpegQuality = 80 });
        var loaded = store.Load();

        Assert.Equal((folder, 80), (loaded.DefaultExportFolder, loaded.JpegQuality));

        // An unreadable settings file gives the defaults rather than an error.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SplitterStudio", "settings.json"), "{ not json");
        // After the broken file, Load must return settings whose export folder is unset.
        Assert.Null(store.Load().DefaultExportFolder);
    }

    [Fact]
    public void LogMessagesReachTheDailyFile()
    {
        var message = $"log check {Guid.NewGuid()}";

        TestSupport.Get<IAppLog>().Warn(message);
        // Logging is shut down before the file is read, so the message is expected to be written
        // out by then.
        Infrastructure.DependencyRegistration.ShutdownLogging();

        // The log file name carries the local date as yyyyMMdd.
        var file = Path.Combine(LogSetup.LogDirectory, $"splitter-{DateTime.Now:yyyyMMdd}.log");
        // FileShare.ReadWrite lets the test open the file even while a writer still has it open.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains($"[WRN] {message}", reader.ReadToEnd());
    }
}
