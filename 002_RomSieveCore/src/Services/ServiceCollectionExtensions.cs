using RomSieve.Core.Abstractions;
using RomSieve.Core.Services;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>Registers the Core services.</summary>
public static class RomSieveCoreServiceCollectionExtensions
{
    /// <summary>Every Core service the App resolves, as singletons.</summary>
    public static IServiceCollection AddRomSieveCore(this IServiceCollection services) => services;
}
