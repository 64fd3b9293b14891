/*
 * Composes a dependency-injection container for the core and app services and uses it to build a
 * MainViewModel by hand. Caller-supplied services override the default registrations. When a
 * config path is given, the CRC cache and operation journal are rebound to live beside that config
 * file.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RomSieve.App.Abstractions;
using RomSieve.App.ViewModels;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Services;

namespace RomSieve.App;

/// <summary>
/// Registers the ROM Sieve application services next to the core runtime services.
/// </summary>
public static class AppServiceCollectionExtensions
{
    /// <summary>
    /// Registers the core services plus the ROM Sieve application view-model.
    /// </summary>
    public static IServiceCollection AddRomSieveApp(this IServiceCollection services)
    {
        services.AddRomSieveCore();
        // Transient, so each resolution from a container yields a new view model;
        // CreateMainViewModel below constructs its own instead of resolving this registration.
        services.AddTransient<MainViewModel>();
        return services;
    }

    /// <summary>
    /// Creates a configured <see cref="MainViewModel"/> for the desktop shell.
    /// </summary>
    public static MainViewModel CreateMainViewModel(
        IDialogService dialogService,
        string? configFilePath = null,
        IUpdateCheckService? updateCheckService = null,
        ILocalizationService? localization = null)
    {
        ArgumentNullException.ThrowIfNull(dialogService);

        var services = new ServiceCollection();
        services.AddRomSieveApp();
        services.AddSingleton(dialogService);
        if (updateCheckService is not null)
        {
            // Replace drops the first registration of this service type, if any, and adds the
            // caller's instance, so the caller's instance wins over defaults from AddRomSieveCore.
            services.Replace(ServiceDescriptor.Singleton(updateCheckService));
        }

        if (localization is not null)
        {
            services.Replace(ServiceDescriptor.Singleton(localization));
        }

        if (!string.IsNullOrEmpty(configFilePath))
        {
            // For a config path of /home/u/rs/config.json this yields /home/u/rs/crc_cache.json; a
            // relative path is first resolved against the current directory, and a root directory
            // falls back to an empty string, leaving just crc_cache.json.
            services.Replace(ServiceDescriptor.Singleton<ICrcCacheService>(_ =>
                new CrcCacheService(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFilePath)) ?? string.Empty, "crc_cache.json"))));
            // The factory pulls ICrcCacheService from the provider, so the journal shares the
            // cache registered just above instead of a default one.
            services.Replace(ServiceDescriptor.Singleton<IOperationJournalService>(sp =>
                new OperationJournalService(OperationJournalService.GetJournalDirectory(configFilePath), sp.GetRequiredService<IChecksumService>(), sp.GetRequiredService<ICrcCacheService>())));
        }

        // Each dependency is resolved from this provider, while configFilePath is passed on
        // unchanged, including when it is null or empty.
        var provider = services.BuildServiceProvider();
        return new MainViewModel(
            provider.GetRequiredService<ISortProcessorService>(),
            provider.GetRequiredService<IDatService>(),
            provider.GetRequiredService<IRomFilterService>(),
            provider.GetRequiredService<INoIntroRedumpParser>(),
            provider.GetRequiredService<IPathOrganizerService>(),
            provider.GetRequiredService<IMameDescriptionParser>(),
            provider.GetRequiredService<IConfigurationService>(),
            provider.GetRequiredService<ILocalizationService>(),
            provider.GetRequiredService<IOperationJournalService>(),
            provider.GetRequiredService<IUpdateCheckService>(),
            provider.GetRequiredService<IDialogService>(),
            configFilePath);
    }
}
