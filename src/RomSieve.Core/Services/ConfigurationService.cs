/*
 * Stores the settings dictionary as indented JSON at a per-user path and will not overwrite a file
 * written by a newer schema version. LoadAsync and SaveAsync both start from ReadAsync, which
 * turns the file's top-level object into a case-sensitive ordinal dictionary, or null. Loading
 * passes that data through ConfigSchema's migration and its newer-version warning. Saving stamps
 * the current version and writes through AtomicFile.
 */
using System.Text;
using System.Text.Json;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Reads and writes <c>config.json</c>, versioned by <see cref="ConfigSchema"/>.</summary>
public sealed class ConfigurationService : IConfigurationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>config.json under %APPDATA%\RomSieve\ on Windows, the XDG config dir (~/.config/RomSieve/) elsewhere.</summary>
    public string GetDefaultConfigPath()
    {
        string baseDir;
        if (OperatingSystem.IsWindows())
        {
            var appData = Environment.GetEnvironmentVariable("APPDATA");
            // An unset or empty APPDATA falls back to AppData\Roaming under the user profile.
            baseDir = !string.IsNullOrEmpty(appData)
                ? appData
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "AppData", "Roaming");
        }
        else
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An unset or empty XDG_CONFIG_HOME likewise falls back to .config under the user
            // profile.
            baseDir = !string.IsNullOrEmpty(xdg)
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               ".config");
        }
        return Path.Combine(baseDir, "RomSieve", "config.json");
    }

    /// <inheritdoc />
    public async Task<(Dictionary<string, object?> Data, LocalizedMessage? Warning)> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        var raw = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
        // A missing or unreadable file counts as a fresh start: it gives an empty dictionary with
        // no warning, not an error.
        if (raw is null) return (new Dictionary<string, object?>(StringComparer.Ordinal), null);
        return (ConfigSchema.Migrate(raw), ConfigSchema.DescribeNewerVersion(raw, path));
    }

    /// <inheritdoc />
    public async Task<bool> SaveAsync(string path, IReadOnlyDictionary<string, object?> data, CancellationToken cancellationToken = default)
    {
        // Re-read what is on disk now: a newer build may have written it since this one loaded.
        var onDisk = await ReadAsync(path, cancellationToken).ConfigureAwait(false);
        // Refusing returns false and writes nothing, so settings stored by a newer version stay
        // intact.
        if (onDisk is not null && ConfigSchema.IsNewerThanCurrent(onDisk)) return false;

        // Copying leaves the caller's dictionary unchanged when the version key is stamped. Any
        // version value already in data is replaced.
        var copy = new Dictionary<string, object?>(data, StringComparer.Ordinal)
        {
            [ConfigSchema.VersionKey] = ConfigSchema.CurrentVersion,
        };
        var json = JsonSerializer.Serialize(copy, JsonOptions);
        // The text is written as UTF-8 without a byte order mark.
        await AtomicFile.WriteAllTextAsync(path, json, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>The file's top-level object, values as JsonElement (JSON null as null); null when missing or unreadable.</summary>
    private static async Task<Dictionary<string, object?>?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = File.OpenRead(path);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            // A file that holds a JSON array or a scalar is treated like an unreadable one.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var data = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var prop in doc.RootElement.EnumerateObject())
                data[prop.Name] = prop.Value.ValueKind == JsonValueKind.Null ? null : prop.Value.Clone();
            return data;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
