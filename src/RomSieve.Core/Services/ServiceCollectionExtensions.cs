/*
 * Registers the Core parsing, DAT, checksum, scanning, scoring, filtering, sorting, configuration,
 * localization, journal and update services in a dependency-injection container. All are
 * singletons, so every consumer shares one instance of each. The factory registrations run on
 * first resolution and build their dependencies there. The journal reuses the shared checksum and
 * CRC cache instances and takes its folder from the configuration service's default path.
 */
using System.Globalization;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>Registers the Core services.</summary>
public static class RomSieveCoreServiceCollectionExtensions
{
    /// <summary>Environment variable that points the update check at another releases server.</summary>
    public const string UpdateApiVariable = "ROMSIEVE_UPDATE_API";

    /// <summary>Every Core service the App resolves, as singletons.</summary>
    public static IServiceCollection AddRomSieveCore(this IServiceCollection services)
    {
        services.AddSingleton<ITosecParser, TosecParser>();
        services.AddSingleton<INoIntroRedumpParser, NoIntroRedumpParser>();
        services.AddSingleton<IMameDescriptionParser, MameDescriptionParser>();
        services.AddSingleton<RomNameParser>();
        services.AddSingleton<IDatService, DatService>();
        services.AddSingleton<IChecksumService, ChecksumService>();
        services.AddSingleton<ICrcCacheService>(_ => new CrcCacheService());
        services.AddSingleton<RomScanner>();
        services.AddSingleton<RomIdentifier>();
        services.AddSingleton<IReleaseScoringService, ReleaseScoringService>();
        services.AddSingleton<IRomFilterService, RomFilterService>();
        services.AddSingleton<OneGameOneRomSelector>();
        services.AddSingleton<IPathOrganizerService, PathOrganizerService>();
        services.AddSingleton<ISortProcessorService, SortProcessorService>();
        services.AddSingleton<IConfigurationService, ConfigurationService>();
        // The UI culture is read when the service is first resolved, not at registration.
        services.AddSingleton<ILocalizationService>(_ =>
            new LocalizationService(LocalizationService.LocaleOf(CultureInfo.CurrentUICulture)));
        services.AddSingleton<IOperationJournalService>(sp => new OperationJournalService(
            OperationJournalService.GetJournalDirectory(sp.GetRequiredService<IConfigurationService>().GetDefaultConfigPath()),
            sp.GetRequiredService<IChecksumService>(), sp.GetRequiredService<ICrcCacheService>()));
        // The base needs its trailing slash, or the last segment of its path is dropped.
        var api = Environment.GetEnvironmentVariable(UpdateApiVariable);
        // The environment variable is read once, when AddRomSieveCore runs. Trimming and then
        // appending one slash gives a single trailing slash whether the value had none or several.
        // A value that is not an absolute URI makes the Uri constructor throw on first resolution.
        // The HttpClient lives as long as the singleton.
        services.AddSingleton<IUpdateCheckService>(_ => new UpdateCheckService(new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(api) ? "https://api.github.com/" : api.TrimEnd('/') + "/"),
        }));
        return services;
    }
}
