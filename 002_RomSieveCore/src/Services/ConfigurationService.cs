using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

public sealed class ConfigurationService : IConfigurationService
{
    public string GetDefaultConfigPath() => throw new NotImplementedException();

    public Task<(Dictionary<string, object?> Data, LocalizedMessage? Warning)> LoadAsync(string path, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();

    public Task<bool> SaveAsync(string path, IReadOnlyDictionary<string, object?> data, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
