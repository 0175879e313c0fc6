/*
 * Starts the app: the service container is built when the App object is constructed, and on launch
 * the first command-line argument that names an existing image file is kept as a full path in
 * LaunchImagePath. The main window is then created, its close hooked to flush logging, and
 * activated.
 */
using Microsoft.UI.Xaml;
using SplitterStudio.Infrastructure;
using System;
using System.IO;
using System.Linq;

namespace SplitterStudio.App;

public partial class App : Microsoft.UI.Xaml.Application
{
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".webp" };

    public static IServiceProvider Services { get; private set; } = null!;
    public static Window MainWindow { get; private set; } = null!;
    public static string? LaunchImagePath { get; internal set; }

    public App()
    {
        InitializeComponent();
        Services = DependencyRegistration.Build();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Skip(1) drops the executable path, and the extension is lower-cased before the lookup,
        // so "PHOTO.JPG" matches ".jpg".
        var imagePath = Environment.GetCommandLineArgs()
            .Skip(1)
            .FirstOrDefault(a => File.Exists(a) && ImageExtensions.Contains(Path.GetExtension(a).ToLowerInvariant()));
        if (imagePath != null) LaunchImagePath = Path.GetFullPath(imagePath);

        MainWindow = new MainWindow(Services);
        // Flushes the log file, as DependencyRegistration.Build asks, when the window closes.
        MainWindow.Closed += (_, _) => DependencyRegistration.ShutdownLogging();
        MainWindow.Activate();
    }
}
