/*
 * Builds the app's dependency-injection container. Build first starts logging, then registers each
 * Infrastructure service as a singleton against its Application interface, and lets the caller add
 * to the collection before the provider is built. ShutdownLogging is the matching teardown.
 */
using Microsoft.Extensions.DependencyInjection;
using SplitterStudio.Application.Services;
using SplitterStudio.Infrastructure.Export;
using SplitterStudio.Infrastructure.Imaging;
using SplitterStudio.Infrastructure.Printing;
using SplitterStudio.Infrastructure.Projects;
using SplitterStudio.Infrastructure.Logging;

namespace SplitterStudio.Infrastructure;

/// <summary>
/// Composition root: wires the concrete Infrastructure implementations to the
/// Application service interfaces.
/// </summary>
public static class DependencyRegistration
{
    /// <summary>Configures rolling-file logging.</summary>
    public static void InitializeLogging()
    {
        LogSetup.Initialize();
    }

    public static void ShutdownLogging()
    {
        LogSetup.Shutdown();
    }

    public static IServiceProvider Build(Action<IServiceCollection>? configure = null)
    {
        InitializeLogging();

        var collection = new ServiceCollection();

        collection.AddSingleton<IAppLog, SerilogAppLog>();
        collection.AddSingleton<VipsImageEngine>();
        // Forwards IImageEngine to the VipsImageEngine singleton, so resolving either type returns
        // the same instance rather than two engines.
        collection.AddSingleton<IImageEngine>(sp => sp.GetRequiredService<VipsImageEngine>());
        collection.AddSingleton<ITileExporter, TileExporterImpl>();
        collection.AddSingleton<IZipPackager, VipsZipPackager>();
        collection.AddSingleton<IDocumentationGenerator, DocumentationGenerator>();
        collection.AddSingleton<IProjectStore, JsonProjectStore>();
        collection.AddSingleton<ISettingsStore, JsonSettingsStore>();
        collection.AddSingleton<IPrintService, GdiPrintService>();

        // Runs after the defaults, so a caller registration for the same interface is the one a
        // single GetService resolves.
        configure?.Invoke(collection);

        return collection.BuildServiceProvider();
    }
}
