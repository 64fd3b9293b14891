using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>Loads and saves the flat snake_case <c>config.json</c> dictionary.</summary>
public interface IConfigurationService
{
    /// <summary>config.json in the user's config folder (XDG config dir or %APPDATA%).</summary>
    string GetDefaultConfigPath();

    /// <summary>
    /// The file's settings, migrated; empty when it is missing or unreadable. Warning is set when a
    /// newer version wrote the file, which then is never overwritten.
    /// </summary>
    Task<(Dictionary<string, object?> Data, LocalizedMessage? Warning)> LoadAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Writes the settings atomically; false, writing nothing, when a newer version owns the file.</summary>
    Task<bool> SaveAsync(string path, IReadOnlyDictionary<string, object?> data, CancellationToken cancellationToken = default);
}
