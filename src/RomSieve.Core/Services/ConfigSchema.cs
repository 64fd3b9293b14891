using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Versioning for the persisted <c>config.json</c>, so forward migrations can run automatically when a field is renamed or restructured in a future release instead of adding ever-deeper legacy fallback chains.
/// A file without a version (every config written before this existed) is version 1, the only and current version.
/// </summary>
public static class ConfigSchema
{
    public const string VersionKey = "config_version";
    public const int CurrentVersion = 1;

    /// <summary>Steps from version v to v+1 for each v older than <see cref="CurrentVersion"/>; empty while only version 1 exists.</summary>
    private static readonly Action<Dictionary<string, object?>>[] Steps = Array.Empty<Action<Dictionary<string, object?>>>();

    /// <summary>
    /// A missing, unparsable, zero or negative version reads as 1, so a file without the key is
    /// treated as the first version.
    /// </summary>
    public static int ReadVersion(IReadOnlyDictionary<string, object?> data)
        => ConfigDictionaryReader.TryGetInt(data, VersionKey, out var v) && v >= 1 ? v : 1;

    public static bool IsNewerThanCurrent(IReadOnlyDictionary<string, object?> data) => ReadVersion(data) > CurrentVersion;

    /// <summary>Warning to show when the file was written by a newer build; the caller must then leave the file untouched so nothing written by that build is lost.</summary>
    public static LocalizedMessage? DescribeNewerVersion(IReadOnlyDictionary<string, object?> data, string path)
        => IsNewerThanCurrent(data)
            ? LocalizedMessage.Create("config.newer_version", ("path", path), ("version", ReadVersion(data)), ("current", CurrentVersion))
            : null;

    /// <summary>
    /// Returns a copy of <paramref name="data"/> advanced to <see cref="CurrentVersion"/> (version stamped).
    /// The input is never mutated; callers write the returned dictionary over the same path.
    /// </summary>
    public static Dictionary<string, object?> Migrate(IReadOnlyDictionary<string, object?> data)
    {
        // Migrating a copy leaves the caller's dictionary unchanged even if a step fails partway.
        var copy = new Dictionary<string, object?>(data, StringComparer.Ordinal);
        var version = ReadVersion(data);
        // The version key is not restamped here, so saving the copy keeps the newer version
        // number.
        if (version > CurrentVersion) return copy; // Newer files pass through untouched.
        // Runs steps in order from the file's version, e.g. a version-1 file under a current
        // version of 3 runs Steps[0] then Steps[1]. Steps needs CurrentVersion - 1 entries, or
        // indexing throws.
        for (; version < CurrentVersion; version++)
            Steps[version - 1](copy);
        // Stamped even when no step ran, so an unversioned file gains an explicit version 1.
        copy[VersionKey] = CurrentVersion;
        return copy;
    }
}
