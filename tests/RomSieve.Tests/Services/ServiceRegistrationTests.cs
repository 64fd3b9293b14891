/*
 * Builds a container from AddRomSieveCore alone and resolves every core service interface, so a
 * missing or broken registration fails with the type that could not be resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using RomSieve.Core.Abstractions;

namespace RomSieve.Tests.Services;

public class ServiceRegistrationTests
{
    [Fact]
    public void Every_core_service_resolves_after_AddRomSieveCore()
    {
        // The provider is disposed at the end of the test, which also disposes any disposable
        // services it created.
        using var provider = new ServiceCollection().AddRomSieveCore().BuildServiceProvider();
        Type[] services =
        [
            typeof(ISortProcessorService), typeof(IDatService), typeof(IRomFilterService), typeof(INoIntroRedumpParser),
            typeof(IPathOrganizerService), typeof(IMameDescriptionParser), typeof(IConfigurationService),
            typeof(ILocalizationService), typeof(IOperationJournalService), typeof(IUpdateCheckService),
            typeof(IChecksumService), typeof(ICrcCacheService), typeof(ITosecParser), typeof(IReleaseScoringService),
        ];
        foreach (var type in services)
            Assert.NotNull(provider.GetRequiredService(type));
    }
}
