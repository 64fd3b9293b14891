/*
 * Keeps a persistent map from full file paths to CRC checksums, with an optional SHA-1, each
 * stored beside the file's last-write time and size so that a cached value is returned only while
 * the file on disk still matches. The map is read from a JSON file when the object is built and
 * again by LoadAsync; each path maps to a 3- or 4-element array of mtime seconds, size, CRC and
 * optional SHA-1. Set, SetSha1 and Rename mark the cache dirty, and SaveAsync writes the file only
 * when it is dirty, after first calling the header cache's own save. A concurrent dictionary plus
 * a volatile flag lets stores and lookups run from other threads while a save is in progress.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using RomSieve.Core.Abstractions;

namespace RomSieve.Core.Services;

public sealed class CrcCacheService : ICrcCacheService
{
    /// <summary>
    /// MtimeSeconds is Unix time in seconds with a millisecond fraction; Sha1 is null when no SHA-1
    /// has been stored.
    /// </summary>
    private sealed record CacheEntry(
        double MtimeSeconds, long Size, string Crc, string? Sha1 = null);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Keys are always the output of Path.GetFullPath and are compared ordinally, so two spellings
    /// that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _data
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by every store or rename and cleared just before a save takes its snapshot; volatile so
    /// SaveAsync sees writes made on other threads.
    /// </summary>
    private volatile bool _dirty;
    private readonly HeaderCacheService _headers;

    public string CachePath { get; }
    public IHeaderCache Headers => _headers;

    public CrcCacheService(string? cachePath = null)
    {
        CachePath = string.IsNullOrEmpty(cachePath) ? GetDefaultCrcCachePath() : cachePath;
        // The header cache (zip directories, CHD headers, damaged-member checks) lives beside crc_cache.json.
        _headers = new HeaderCacheService(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(CachePath)) ?? string.Empty,
            HeaderCacheService.FileName));
        // Loading here lets Get answer straight after construction; a missing file leaves the
        // cache empty.
        LoadSynchronously();
    }

    /// <summary>Default crc_cache.json location — %LOCALAPPDATA%\RomSieve\ on Windows,
    /// ~/.cache/RomSieve/ elsewhere (conventional XDG cache dir).</summary>
    public static string GetDefaultCrcCachePath()
    {
        string baseDir;
        if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            baseDir = !string.IsNullOrEmpty(local)
                ? local
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               "AppData", "Local");
        }
        else
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            baseDir = !string.IsNullOrEmpty(xdg)
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                               ".cache");
        }
        return Path.Combine(baseDir, "RomSieve", "crc_cache.json");
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The header cache is reloaded even when crc_cache.json is absent.
        _headers.Reload();
        // With no file on disk the entries already in memory are kept, not cleared.
        if (!File.Exists(CachePath)) return;
        try
        {
            var json = await File.ReadAllTextAsync(CachePath, Encoding.UTF8, cancellationToken)
                                 .ConfigureAwait(false);
            ParseCacheJson(json);
        }
        catch
        {
            // Any failure, cancellation included, discards everything parsed so far rather than
            // keeping a partial map.
            _data.Clear();
        }
    }

    private void LoadSynchronously()
    {
        if (!File.Exists(CachePath)) return;
        try
        {
            var json = File.ReadAllText(CachePath, Encoding.UTF8);
            ParseCacheJson(json);
        }
        catch
        {
            _data.Clear();
        }
    }

    private void ParseCacheJson(string json)
    {
        // Parsing replaces the whole contents instead of merging.
        _data.Clear();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // Values that are not 3- or 4-element arrays are skipped; an array with wrong element
            // types throws, and the caller's catch empties the cache.
            if (prop.Value.ValueKind == JsonValueKind.Array &&
                prop.Value.GetArrayLength() is 3 or 4)
            {
                var arr = prop.Value;
                double mtime = arr[0].GetDouble();
                long size = arr[1].GetInt64();
                string crc = arr[2].GetString() ?? string.Empty;
                // A fourth element that is not a string, or is an empty string, is treated as no
                // SHA-1.
                string? sha1 = arr.GetArrayLength() == 4 && arr[3].ValueKind == JsonValueKind.String
                    ? arr[3].GetString()
                    : null;
                _data[prop.Name] = new CacheEntry(mtime, size, crc, string.IsNullOrEmpty(sha1) ? null : sha1);
            }
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // The header cache saves independently — a clean CRC cache must not strand new
        // header verdicts in memory.
        await _headers.SaveAsync(cancellationToken).ConfigureAwait(false);
        if (!_dirty) return;
        try
        {
            var dir = Path.GetDirectoryName(CachePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // Cleared before the snapshot, so an entry stored while it is written marks the cache
            // dirty again and is saved by the next call.
            _dirty = false;
            // Ordinal key order keeps the file output stable; entries without a SHA-1 are written
            // as 3-element arrays, the same shapes ParseCacheJson accepts.
            var dict = _data.OrderBy(kvp => kvp.Key, StringComparer.Ordinal)
                            .ToDictionary(kvp => kvp.Key, kvp => (object[])(kvp.Value.Sha1 == null
                                ? [kvp.Value.MtimeSeconds, kvp.Value.Size, kvp.Value.Crc]
                                : [kvp.Value.MtimeSeconds, kvp.Value.Size, kvp.Value.Crc, kvp.Value.Sha1]),
                                StringComparer.Ordinal);
            var json = JsonSerializer.Serialize(dict, JsonOptions);
            await AtomicFile.WriteAllTextAsync(CachePath, json, new UTF8Encoding(false), cancellationToken)
                            .ConfigureAwait(false);
        }
        catch
        {
            // A failed save is retried on the next call.
            _dirty = true;
            // disk issue shouldn't kill the app
        }
    }

    public string? Get(string path) => GetValidEntry(path)?.Crc;

    public string? GetSha1(string path) => GetValidEntry(path)?.Sha1;

    /// <summary>Looks up the entry for path, validating mtime + size against the file on disk.
    /// Returns the entry only when it is still valid.</summary>
    private CacheEntry? GetValidEntry(string path)
    {
        // Normalised the same way as in Store, so relative and absolute spellings of one file
        // reach the same key.
        var norm = Path.GetFullPath(path);
        if (!_data.TryGetValue(norm, out var entry)) return null;

        try
        {
            var info = new FileInfo(norm);
            if (!info.Exists) return null;
            // Milliseconds divided by 1000, for example 12345678 ms gives 12345.678; the 0.001
            // tolerance absorbs floating rounding after the JSON round trip.
            var mtime = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0;
            // A changed size or write time makes the lookup return null, but the stale entry stays
            // in the map until it is overwritten or renamed.
            if (Math.Abs(mtime - entry.MtimeSeconds) < 0.001 && info.Length == entry.Size)
                return entry;
        }
        catch (IOException)
        {
        }
        return null;
    }

    /// <summary>
    /// Storing without a SHA-1 replaces the whole entry, so any SHA-1 cached earlier for the path
    /// is dropped.
    /// </summary>
    public void Set(string path, string crc) => Store(path, crc, sha1: null);

    public void SetSha1(string path, string crc, string sha1) => Store(path, crc, sha1);

    private void Store(string path, string crc, string? sha1)
    {
        var norm = Path.GetFullPath(path);
        try
        {
            var info = new FileInfo(norm);
            // For a missing file nothing is stored and the dirty flag is left as it was.
            if (!info.Exists) return;
            var mtime = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0;
            _data[norm] = new CacheEntry(mtime, info.Length, crc, sha1);
            _dirty = true;
        }
        catch (IOException)
        {
        }
    }

    public void Rename(string oldPath, string newPath)
    {
        var normOld = Path.GetFullPath(oldPath);
        // The moved entry keeps its old mtime and size, so it stays valid only if the new file
        // keeps the same length and last-write time.
        if (_data.TryRemove(normOld, out var entry))
        {
            _data[Path.GetFullPath(newPath)] = entry;
            _dirty = true;
        }
    }
}
