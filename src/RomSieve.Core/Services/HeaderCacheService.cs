using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Persistent cache of expensive container <em>metadata</em> — ZIP central-directory members and
/// parsed CHD headers — invalidated per file by filesystem stamp (mtime + size).
/// </summary>
/// <remarks>
/// <para>
/// Each read uses the file's current stamp; a hit returns the recorded result, a miss delegates
/// to the underlying checksum service and records the answer. A stale or corrupt cache is
/// dropped at load and simply repopulated.
/// </para>
/// <para>
/// Thread-safety: the entry maps are concurrent dictionaries. Load and reload are serialized by
/// <see cref="_loadLock"/>. Save may run while lookups are live.
/// </para>
/// </remarks>
public sealed class HeaderCacheService : IHeaderCache
{
    public const string FileName = "header_cache.json";
    /// <summary>
    /// Read ignores a file whose "format" differs from this value. Any change to the array layouts
    /// in Write and Read must bump it.
    /// </summary>
    private const int FormatVersion = 1;

    public string CachePath { get; }
    private readonly object _loadLock = new();

    // The maps are replaced wholesale only on reload (via _loadLock).
    private ConcurrentDictionary<string, ArchiveEntry> _archives = new(StringComparer.Ordinal);
    private ConcurrentDictionary<string, ChdEntry> _chds = new(StringComparer.Ordinal);
    private ConcurrentDictionary<string, VerificationEntry> _verifications = new(StringComparer.Ordinal);
    private volatile bool _isLoaded;
    private volatile bool _dirty;

    public HeaderCacheService(string cachePath)
    {
        CachePath = cachePath;
    }

    // Format note: archives are stored as lists of [name, size, crc32] entries; a corrupt sub-element
    // read throws and the whole cache is discarded at load for safety.

    /// <summary>
    /// Cached ZIP central-directory members, recomputed only when the archive's mtime/size changes.
    /// Empty results are never cached.
    /// </summary>
    public IReadOnlyList<ArchiveMember> GetArchiveMembers(string archivePath, IChecksumService checksumService)
    {
        EnsureLoaded();
        // Keys are full paths compared ordinally, so paths differing only in case are separate
        // entries.
        var key = Path.GetFullPath(archivePath);
        var stamp = GetStamp(key);
        if (stamp.HasValue)
        {
            if (_archives.TryGetValue(key, out var cached) && cached.Stamp == stamp.Value)
            {
                // Rebuilt with the caller's path, not the normalized key, so results match what an
                // uncached call would return.
                return cached.Members
                    .Select(m => new ArchiveMember(archivePath, m.Name, m.Size, m.Crc32))
                    .ToList();
            }
        }

        var members = checksumService.GetArchiveMembers(archivePath);
        // With no stamp (missing or unreadable file) the result is returned but never recorded.
        if (stamp.HasValue && members.Count > 0)
        {
            var persisted = members.Select(m => new CachedMember(m.MemberName, m.Size, m.Crc32)).ToList();
            _archives[key] = new ArchiveEntry(stamp.Value, persisted);
            _dirty = true;
        }

        return members;
    }

    /// <summary>
    /// Cached <c>chdman info -i</c> result (sha1/track layout/logical size), keyed by CHD path and
    /// mtime/size. Failed parses (null) are not cached.
    /// </summary>
    public ChdInfo? ReadChdInfo(string path, IChecksumService checksumService)
    {
        EnsureLoaded();
        var key = Path.GetFullPath(path);
        var stamp = GetStamp(key);
        if (stamp.HasValue)
        {
            if (_chds.TryGetValue(key, out var cached) && cached.Stamp == stamp.Value)
            {
                return cached.Info;
            }
        }

        var info = checksumService.ReadChdInfo(path);
        if (stamp.HasValue && info is not null)
        {
            _chds[key] = new ChdEntry(stamp.Value, info);
            _dirty = true;
        }

        return info;
    }

    /// <summary>
    /// Cached damaged-member check, keyed by archive path and mtime/size.
    /// </summary>
    public IReadOnlyList<DamagedArchiveMember> FindDamagedMembers(string archivePath, IChecksumService checksumService, CancellationToken cancellationToken = default)
    {
        EnsureLoaded();
        var key = Path.GetFullPath(archivePath);
        var stamp = GetStamp(key);
        if (stamp.HasValue)
        {
            if (_verifications.TryGetValue(key, out var cached) && cached.Stamp == stamp.Value)
            {
                // Hands out the stored list itself, so every caller sees the same instance.
                return cached.Damaged;
            }
        }

        var damaged = checksumService.FindDamagedMembers(archivePath, cancellationToken);
        // Unlike archive members, an empty damage list is recorded, so an undamaged archive is not
        // re-verified until its stamp changes.
        if (stamp.HasValue)
        {
            _verifications[key] = new VerificationEntry(stamp.Value, damaged);
            _dirty = true;
        }

        return damaged;
    }

    /// <summary>Discard all in-memory state; the cache file is re-read on next access.</summary>
    public void Reload()
    {
        // The cache file is untouched. Unsaved entries are lost because the dirty flag is cleared
        // too.
        lock (_loadLock)
        {
            _archives = new(StringComparer.Ordinal);
            _chds = new(StringComparer.Ordinal);
            _verifications = new(StringComparer.Ordinal);
            _isLoaded = false;
            _dirty = false;
        }
    }

    /// <summary>
    /// Write the cache iff anything changed since the last save. A save that fails with
    /// IOException, UnauthorizedAccessException or OperationCanceledException leaves the dirty
    /// flag set so it is retried later. Other exception types propagate.
    /// </summary>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        if (!_dirty)
        {
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(CachePath);
            // A bare file name has no directory part, and the file is then written in the current
            // directory.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Cleared before writing, not after, so an entry recorded while the write runs sets
            // the flag again and is kept for the next save. The catch blocks below set it back
            // when the write fails.
            _dirty = false;
            await AtomicFile.WriteAsync(CachePath, async (stream, ct) =>
            {
                var writer = new Utf8JsonWriter(stream);
                try
                {
                    Write(writer);
                    await writer.FlushAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    // Disposed even when writing or flushing throws, before the exception reaches
                    // the catch blocks.
                    await writer.DisposeAsync();
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _dirty = true;
            // Treat cancellations as write failures.
        }
        catch (IOException)
        {
            _dirty = true;
        }
        catch (UnauthorizedAccessException)
        {
            _dirty = true;
        }
    }

    /// <summary>
    /// Runs while lookups may still add entries. Each map is sorted by key so the file's content is
    /// stable from save to save.
    /// </summary>
    private void Write(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteNumber("format", FormatVersion);

        writer.WriteStartObject("archives");
        foreach (var (path, entry) in _archives.OrderBy(kvp => kvp.Key, StringComparer.Ordinal))
        {
            // Entry layout is [mtime, size, members], each member [name, size, crc32]. Read
            // depends on these positions.
            writer.WriteStartArray(path);
            WriteStamp(writer, entry.Stamp);
            writer.WriteStartArray();
            foreach (var member in entry.Members)
            {
                writer.WriteStartArray();
                writer.WriteStringValue(member.Name);
                writer.WriteNumberValue(member.Size);
                writer.WriteStringValue(member.Crc32);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
            writer.WriteEndArray();
        }

        writer.WriteEndObject();

        writer.WriteStartObject("chds");
        foreach (var (path, entry) in _chds.OrderBy(kvp => kvp.Key, StringComparer.Ordinal))
        {
            var info = entry.Info;
            // Layout is [mtime, size, version, logicalBytes, sha1, rawSha1, parentSha1 or null,
            // mediaKind, tracks], each track [number, type, frames].
            writer.WriteStartArray(path);
            WriteStamp(writer, entry.Stamp);
            writer.WriteNumberValue(info.Version);
            writer.WriteNumberValue(info.LogicalBytes);
            writer.WriteStringValue(info.Sha1);
            writer.WriteStringValue(info.RawSha1);
            if (info.ParentSha1 is null)
            {
                writer.WriteNullValue();
            }
            else
            {
                writer.WriteStringValue(info.ParentSha1);
            }

            // Stored by name. A name that no longer parses is read back as Unknown.
            writer.WriteStringValue(info.MediaKind.ToString());
            writer.WriteStartArray();
            foreach (var track in info.Tracks)
            {
                writer.WriteStartArray();
                writer.WriteNumberValue(track.Number);
                writer.WriteStringValue(track.Type);
                writer.WriteNumberValue(track.Frames);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
            writer.WriteEndArray();
        }

        writer.WriteEndObject();

        writer.WriteStartObject("verified");
        foreach (var (path, entry) in _verifications.OrderBy(kvp => kvp.Key, StringComparer.Ordinal))
        {
            // Layout is [mtime, size, damaged], each item [memberName, expected, actual, error].
            // Read accepts null for error; a null actual reads as empty.
            writer.WriteStartArray(path);
            WriteStamp(writer, entry.Stamp);
            writer.WriteStartArray();
            foreach (var item in entry.Damaged)
            {
                writer.WriteStartArray();
                writer.WriteStringValue(item.MemberName);
                writer.WriteStringValue(item.ExpectedCrc32);
                writer.WriteStringValue(item.ActualCrc32);
                writer.WriteStringValue(item.Error);
                writer.WriteEndArray();
            }

            writer.WriteEndArray();
            writer.WriteEndArray();
        }

        writer.WriteEndObject();

        writer.WriteEndObject();
    }

    private static void WriteStamp(Utf8JsonWriter writer, FileStamp stamp)
    {
        writer.WriteNumberValue(stamp.MtimeSeconds);
        writer.WriteNumberValue(stamp.Size);
    }

    private void EnsureLoaded()
    {
        // Double-checked: the volatile flag skips the lock on every call after the first load.
        if (_isLoaded)
        {
            return;
        }

        lock (_loadLock)
        {
            if (_isLoaded)
            {
                return;
            }

            try
            {
                if (File.Exists(CachePath))
                {
                    using var stream = File.OpenRead(CachePath);
                    using var document = JsonDocument.Parse(stream);
                    Read(document.RootElement);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Discard the entire metadata cache (partial reads may leave inconsistent state).
                // Stale/corrupt caches are simply rebuilt. OOM propagates.
                _archives.Clear();
                _chds.Clear();
                _verifications.Clear();
            }

            // Set even after a failed parse, so a corrupt file is not re-read on every lookup. It
            // is replaced at the next save that has changes.
            _isLoaded = true;
        }
    }

    private void Read(JsonElement root)
    {
        // A missing or different format leaves the maps empty, and every entry is recomputed on
        // demand.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("format", out var formatElement)
            || formatElement.ValueKind != JsonValueKind.Number
            || formatElement.GetInt32() != FormatVersion)
        {
            return;
        }

        if (root.TryGetProperty("archives", out var archives) && archives.ValueKind == JsonValueKind.Object)
        {
            foreach (var archive in archives.EnumerateObject())
            {
                var arr = archive.Value;
                // Indexers and Get* calls throw on a missing position or wrong value kind.
                // EnsureLoaded catches that and drops the whole cache.
                var members = arr[2].EnumerateArray()
                    .Select(m => new CachedMember(
                        m[0].GetString() ?? string.Empty,
                        m[1].GetInt64(),
                        m[2].GetString() ?? string.Empty))
                    .ToList();
                _archives[archive.Name] = new ArchiveEntry(ReadStamp(arr), members);
            }
        }

        if (root.TryGetProperty("chds", out var chds) && chds.ValueKind == JsonValueKind.Object)
        {
            foreach (var chd in chds.EnumerateObject())
            {
                var arr = chd.Value;
                var tracks = arr[8].EnumerateArray()
                    .Select(t => new ChdTrack(t[0].GetInt32(), t[1].GetString() ?? string.Empty, t[2].GetInt32()))
                    .ToList();
                // Enum.TryParse fails on a null name, which yields Unknown.
                var info = new ChdInfo(
                    arr[2].GetInt32(),
                    arr[3].GetInt64(),
                    arr[4].GetString() ?? string.Empty,
                    arr[5].GetString() ?? string.Empty,
                    arr[6].ValueKind == JsonValueKind.String ? arr[6].GetString() : null,
                    Enum.TryParse<ChdMediaKind>(arr[7].GetString(), out var media) ? media : ChdMediaKind.Unknown,
                    tracks);
                _chds[chd.Name] = new ChdEntry(ReadStamp(arr), info);
            }
        }

        if (root.TryGetProperty("verified", out var verified) && verified.ValueKind == JsonValueKind.Object)
        {
            foreach (var v in verified.EnumerateObject())
            {
                var arr = v.Value;
                var damaged = arr[2].EnumerateArray()
                    .Select(m => new DamagedArchiveMember(
                        m[0].GetString() ?? string.Empty,
                        m[1].GetString() ?? string.Empty,
                        m[2].GetString() ?? string.Empty,
                        m[3].GetString()))
                    .ToList();
                _verifications[v.Name] = new VerificationEntry(ReadStamp(arr), damaged);
            }
        }
    }

    private static FileStamp ReadStamp(JsonElement arr)
    {
        return new FileStamp(arr[0].GetDouble(), arr[1].GetInt64());
    }

    /// <summary>Filesystem stamp: mtime as seconds.mmm since the Unix epoch, plus size.</summary>
    private static FileStamp? GetStamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }

            // Round-trip mtime through double via Unix epoch; equality holds regardless of Kind.
            var modified = new DateTimeOffset(info.LastWriteTimeUtc);
            // Millisecond precision, e.g. 1700000000123 ms becomes 1700000000.123. Two writes
            // within the same millisecond with an unchanged size look identical. The double is
            // written as a JSON number and read back with GetDouble, so stored and fresh stamps
            // compare equal.
            var mtime = modified.ToUnixTimeMilliseconds() / 1000d;
            return new FileStamp(mtime, info.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A null stamp bypasses the cache entirely for this call.
            return null;
        }
    }

    /// <summary>
    /// Record equality compares both fields, and the mtime comparison is exact double equality.
    /// </summary>
    private readonly record struct FileStamp(double MtimeSeconds, long Size);

    private sealed record CachedMember(string Name, long Size, string Crc32);

    private sealed record ArchiveEntry(FileStamp Stamp, IReadOnlyList<CachedMember> Members);

    private sealed record ChdEntry(FileStamp Stamp, ChdInfo Info);

    /// <summary>Cached damaged-member check.</summary>
    private sealed record VerificationEntry(FileStamp Stamp, IReadOnlyList<DamagedArchiveMember> Damaged);
}
