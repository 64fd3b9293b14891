using System;
using Avalonia;
using RomSieve.App.Services;
using RomSieve.Core.Services;

namespace RomSieve.App;

/// <summary>
/// Application entry point. Wires the persistent crash logger before the Avalonia lifetime starts so
/// every unhandled exception — in the UI thread or on a background one — is captured to disk.
/// </summary>
internal sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        var configService = new ConfigurationService();
        // Created before the Avalonia lifetime starts, so crashes during startup are also written
        // to disk. Reports go to a crash directory derived from the default config path.
        CrashHandler.Current = new CrashHandler(new CrashReportService(CrashReportService.GetCrashDirectory(configService.GetDefaultConfigPath())), Console.Error);
        // Must run before StartWithClassicDesktopLifetime, which blocks until the app exits.
        CrashHandler.Current.InstallProcessHandlers();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
