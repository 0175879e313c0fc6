/*
 * Sets up Serilog's global logger to write daily rolling files under the local app-data folder,
 * and flushes it on shutdown.
 */
using System.IO;
using Serilog;
using Serilog.Events;
using SplitterStudio.Application;

namespace SplitterStudio.Infrastructure.Logging;

/// <summary>
/// Configures daily rolling file logging for the app.
/// </summary>
public static class LogSetup
{
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SplitterStudio",
        "logs");

    public static void Initialize()
    {
        Directory.CreateDirectory(LogDirectory);

        // The logger-wide Information minimum filters before the sink, so files receive
        // Information and above. Serilog adds the day to the file name and keeps the newest 14
        // files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(LogDirectory, "splitter-.log"),
                restrictedToMinimumLevel: LogEventLevel.Debug,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("Splitter Studio {Version} started", ProductInfo.Version);
    }

    public static void Shutdown()
    {
        // Flushes buffered events and disposes the global logger.
        Log.CloseAndFlush();
    }
}
