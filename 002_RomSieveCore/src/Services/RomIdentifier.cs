using System.Collections.Concurrent;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Hashes scanned entries and matches them against the DAT, giving one ProcessItem each.</summary>
public sealed class RomIdentifier(IChecksumService checksums, ICrcCacheService cache, RomNameParser parser)
{
    /// <summary>
    /// One item per entry: CRC32 (SHA1 when asked), matched by CRC and size, SHA1 or name; Unmatched
    /// when the DAT knows nothing of it, Duplicate for a second exact copy, Error with its reason
    /// when it cannot be read. Progress reports entries and bytes done. The checksum caches are
    /// saved at the end (<see cref="RomScanner.ScanAsync"/> loaded them), even when cancelled.
    /// </summary>
    public async Task<List<ProcessItem>> IdentifyAsync(IReadOnlyList<ScanEntry> entries, SortConfig config, DatCatalog? catalog,
        IProgress<(int Done, long Bytes)>? progress = null, CancellationToken cancellationToken = default)
    {
        var items = new ProcessItem[entries.Count];
        // One damage check per zip, shared by its members.
        var damage = new ConcurrentDictionary<string, Lazy<IReadOnlyList<DamagedArchiveMember>>>(StringComparer.Ordinal);
        var done = 0;
        long bytes = 0;
        var options = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = config.HashingParallelism > 0 ? config.HashingParallelism : Environment.ProcessorCount,
        };
        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, entries.Count), options, async (i, ct) =>
            {
                items[i] = await IdentifyOneAsync(entries[i], config, catalog, damage, ct).ConfigureAwait(false);
                var total = Interlocked.Add(ref bytes, entries[i].FileSize);
                progress?.Report((Interlocked.Increment(ref done), total));
            }).ConfigureAwait(false);
        }
        finally
        {
            await cache.SaveAsync(CancellationToken.None).ConfigureAwait(false);
        }

        MarkDuplicates(items);
        foreach (var zip in items.Where(i => i.ArchiveMember is not null).GroupBy(i => i.SourcePath))
            foreach (var item in zip)
                item.RelatedItems = zip.Where(s => s != item).ToList();
        return [.. items];
    }

    private async Task<ProcessItem> IdentifyOneAsync(ScanEntry entry, SortConfig config, DatCatalog? catalog,
        ConcurrentDictionary<string, Lazy<IReadOnlyList<DamagedArchiveMember>>> damage, CancellationToken ct)
    {
        var path = entry.SourcePath;
        var item = new ProcessItem
        {
            SourcePath = path,
            FileSize = entry.FileSize,
            ArchivePath = entry.ArchivePath,
            ArchiveMember = entry.ArchiveMember,
            Parsed = new ParsedRomName(),
        };
        DatGame? game = null;
        try
        {
            if (entry.ArchiveMember is { } member)
            {
                var damaged = config.VerifyArchiveContents
                    ? damage.GetOrAdd(path, p => new(() => cache.Headers.FindDamagedMembers(p, checksums, ct)))
                        .Value.FirstOrDefault(d => d.MemberName == member)
                    : null;
                item.Crc32 = entry.PrecomputedCrc ?? await checksums.ComputeCrc32Async(path, member, ct).ConfigureAwait(false);
                if (damaged is not null)
                {
                    item.Status = FileStatus.Error;
                    item.StatusReason = damaged.Describe();
                }
                else if (config.VerifySha1)
                {
                    // Members have no file stamp of their own, so their SHA1 is not cached.
                    item.Sha1 = await checksums.ComputeSha1Async(path, member, ct).ConfigureAwait(false);
                }
            }
            else if (path.EndsWith(".chd", StringComparison.OrdinalIgnoreCase)
                     && (item.Chd = cache.Headers.ReadChdInfo(path, checksums)) is not null)
            {
                // A CHD is known by the SHA1 in its header; its bytes are not hashed.
                item.Sha1 = item.Chd.Sha1;
            }
            else
            {
                var crc = cache.Get(path);
                if (crc is null)
                {
                    crc = await checksums.ComputeCrc32Async(path, null, ct).ConfigureAwait(false);
                    cache.Set(path, crc);
                }
                item.Crc32 = crc;
                if (config.VerifySha1 && (item.Sha1 = cache.GetSha1(path)) is null)
                {
                    item.Sha1 = await checksums.ComputeSha1Async(path, null, ct).ConfigureAwait(false);
                    cache.SetSha1(path, crc, item.Sha1);
                }
            }
            if (item.Status != FileStatus.Error) game = Match(item, config, catalog);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            item.Status = FileStatus.Error;
            item.ErrorMessage = ex.Message;
            item.StatusReason = LocalizedMessage.Verbatim(ex.Message);
        }
        item.Parsed = parser.Parse(item.DisplayName, RomNameParser.ConventionFor(config, catalog), game, path, entry.FileSize);
        return item;
    }

    /// <summary>Sets the item's DAT game, name flag or Unmatched status; no catalog leaves it Valid.</summary>
    private static DatGame? Match(ProcessItem item, SortConfig config, DatCatalog? catalog)
    {
        if (catalog is null) return null;
        var name = item.DisplayName;
        var stem = Path.GetFileNameWithoutExtension(name);
        DatGame? game;
        if (item.Chd is { } chd)
        {
            game = new[] { chd.Sha1, chd.RawSha1 }.OfType<string>()
                .SelectMany(catalog.FindBySha1).Select(h => h.Game).FirstOrDefault();
            // MAME names disks without the .chd extension.
            if (game is null && config.MatchChdByName && RomNameParser.ConventionFor(config, catalog) is NamingConvention.Mame or NamingConvention.MameSoftwareList)
                item.IsIdentifiedByName = (game = catalog.FindByRomName(stem).Select(h => h.Game).FirstOrDefault()) is not null;
        }
        else
        {
            // A CRC hit whose DAT SHA1 disagrees with the computed one is no match.
            game = catalog.FindByCrc(item.Crc32, item.FileSize)
                .Where(h => item.Sha1 is null || h.Rom.Sha1 is null || string.Equals(h.Rom.Sha1, item.Sha1, StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Game).FirstOrDefault();
            if (game is null)
                item.IsIdentifiedByName = (game = catalog.FindByRomName(name).Select(h => h.Game).FirstOrDefault()
                                                  ?? catalog.FindGame(stem)) is not null;
        }
        if (game is null)
        {
            item.Status = FileStatus.Unmatched;
            item.StatusReason = LocalizedMessage.Create("reason.not_in_dat");
        }
        item.DatGameName = game?.Name;
        return game;
    }

    /// <summary>
    /// A later exact copy (same CRC and size, same SHA1 when both are known; CHDs by header SHA1) of
    /// an earlier item becomes Duplicate. Copies inside one zip are kept: a set may hold one ROM twice.
    /// </summary>
    private static void MarkDuplicates(IEnumerable<ProcessItem> items)
    {
        var seen = new Dictionary<string, ProcessItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items.Where(i => i.Status != FileStatus.Error))
        {
            var key = item.Chd is not null ? "chd:" + item.Sha1 : $"{item.Crc32}:{item.FileSize}";
            if (item.Chd is { Sha1: null }) continue;
            if (!seen.TryGetValue(key, out var first))
            {
                seen[key] = item;
            }
            else if (first.SourcePath != item.SourcePath
                     && (first.Sha1 is null || item.Sha1 is null || string.Equals(first.Sha1, item.Sha1, StringComparison.OrdinalIgnoreCase)))
            {
                item.Status = FileStatus.Duplicate;
                item.StatusReason = LocalizedMessage.Create("reason.duplicate_of", ("path", first.ArchivePath ?? first.SourcePath));
            }
        }
    }
}
