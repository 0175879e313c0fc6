/*
 * Packs a list of files into a new ZIP archive, each stored under its relative path, reporting
 * progress per file and stopping when the sink signals cancellation.
 */
using System.IO.Compression;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Infrastructure.Export;

public sealed class VipsZipPackager : IZipPackager
{
    public string CreateZip(
        IReadOnlyList<(string SourceFilePath, string RelativePath)> files,
        string zipFilePath,
        IProgressSink progress)
    {
        // Create mode needs a fresh file, so an older archive at this path is removed first.
        if (File.Exists(zipFilePath))
        {
            File.Delete(zipFilePath);
        }

        using var archive = ZipFile.Open(zipFilePath, ZipArchiveMode.Create);

        for (var index = 0; index < files.Count; index++)
        {
            // Cancellation throws before the next entry, leaving the partly written archive on
            // disk.
            if (progress.IsCancelled)
            {
                throw new OperationCanceledException("ZIP packaging cancelled by user.");
            }

            var (sourcePath, relativePath) = files[index];
            progress.Report(new ProgressReport("Packaging ZIP", index, files.Count, relativePath));
            // Backslashes become the ZIP separator, so "tiles\0\1.png" is stored as
            // "tiles/0/1.png".
            archive.CreateEntryFromFile(sourcePath, relativePath.Replace('\\', '/'), CompressionLevel.Optimal);
        }

        progress.Report(new ProgressReport("Packaging ZIP", files.Count, files.Count, "Complete"));
        return zipFilePath;
    }
}
