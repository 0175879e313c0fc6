/*
 * Forwards app log calls to Serilog's static logger, passing each message as a property value so
 * braces in it are not read as template holes.
 */
using Serilog;
using SplitterStudio.Application.Services;

namespace SplitterStudio.Infrastructure.Logging;

/// <summary>
/// The app's <see cref="IAppLog"/> facade over Serilog.
/// </summary>
public sealed class SerilogAppLog : IAppLog
{
    public void Info(string message) => Log.Information("{Message}", message);

    public void Warn(string message) => Log.Warning("{Message}", message);

    public void Error(string message, Exception? exception = null)
        => Log.Error(exception, "{Message}", message);
}
