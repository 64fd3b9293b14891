/*
 * Builds the desktop shell once Avalonia's framework is ready. It resolves the default config
 * path, then creates the dialog service, the localization for the current UI culture and the main
 * window. It then links the crash handler to the UI thread and that window's services, and starts
 * the update check.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using RomSieve.App.Abstractions;
using RomSieve.App.Converters;
using RomSieve.App.Services;
using RomSieve.App.Views;
using RomSieve.Core.Services;

namespace RomSieve.App;

public class App : Avalonia.Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var configService = new ConfigurationService();
            var configFilePath = configService.GetDefaultConfigPath();
            MainWindow? window = null;
            // The lambda reads the captured local on each call, so dialogs get the window assigned
            // below rather than the null it holds here.
            var dialogService = new AvaloniaDialogService(() => window);
            var localization = new LocalizationService(LocalizationService.LocaleOf(System.Globalization.CultureInfo.CurrentUICulture));
            window = new MainWindow(configFilePath, dialogService, localization);
            desktop.MainWindow = window;
            // With no crash handler installed, the null-conditional skips this and crashes stay
            // unhooked from the UI.
            CrashHandler.Current?.AttachInterface(Dispatcher.UIThread, dialogService, window.ViewModel.Localization, window.ViewModel.Log);

            window.ViewModel.Updates.TriggerStartupCheck();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
