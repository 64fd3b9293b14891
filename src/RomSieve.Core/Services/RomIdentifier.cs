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
        if (catalog is not null) CheckSets(items, catalog);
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
        // A MAME set's zip stands for the whole archive; its members are identified with it.
        if (entry.ArchiveMember is null && entry.RelatedEntries.Count > 0)
        {
            item.IsWholeArchive = true;
            foreach (var member in entry.RelatedEntries)
                item.RelatedItems.Add(await IdentifyOneAsync(member, config, catalog, damage, ct).ConfigureAwait(false));
        }
        return item;
    }

    /// <summary>
    /// The set check: each set's zip against its DAT game, by its members' CRC and size, the sets of
    /// its romof chain (parent, BIOS) scanned beside it, the scanned CHDs and device sets.
    /// </summary>
    private static void CheckSets(ProcessItem[] items, DatCatalog catalog)
    {
        var setZips = items.Where(i => i.IsWholeArchive && i.DatGameName is not null).ToList();
        var sets = new Dictionary<string, ProcessItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var set in setZips) sets.TryAdd(set.DatGameName!, set);
        var chds = items.Where(i => i.Chd is not null).ToList();
        static bool IsRom(ProcessItem member, DatRomEntry rom) =>
            member.FileSize == rom.Size && member.Crc32.Equals(rom.Crc, StringComparison.OrdinalIgnoreCase);
        static bool Holds(ProcessItem? set, DatRomEntry rom) => set is not null && set.RelatedItems.Any(m => IsRom(m, rom));
        // A disk is there when a scanned CHD matches it as the run matches CHDs: by SHA1, else by name.
        bool HasDisk(DatRomEntry disk) => chds.Any(c => c.Chd is { } chd
            && (disk.Sha1 is not null && (disk.Sha1.Equals(chd.Sha1, StringComparison.OrdinalIgnoreCase) || disk.Sha1.Equals(chd.RawSha1, StringComparison.OrdinalIgnoreCase))
                || c.IsIdentifiedByName && Path.GetFileNameWithoutExtension(c.SourcePath).Equals(disk.Name, StringComparison.OrdinalIgnoreCase)));
        foreach (var item in setZips)
        {
            var game = catalog.FindGame(item.DatGameName!)!;
            var chain = new List<DatGame>();
            for (var g = game.RomOf is { } of ? catalog.FindGame(of) : null; g is not null && !chain.Contains(g); g = g.RomOf is { } next ? catalog.FindGame(next) : null)
                chain.Add(g);
            var bios = chain.FirstOrDefault(g => g.IsBios);
            var roms = game.Roms.Where(r => r.Status != DatRomStatus.NoDump).ToLookup(r => r.IsDisk);
            var lacking = roms[false].Where(r => !Holds(item, r)).ToList();
            // A merged ROM the zip lacks is looked for in the sets it merges from.
            var missing = lacking.Count(r => r.Merge is null || !chain.Any(g => Holds(sets.GetValueOrDefault(g.Name), r)));
            // A split clone lacks merged ROMs that its BIOS does not list: they come from its parent.
            var fromParent = game.CloneOf is not null && lacking.Any(r => r.Merge is not null
                && bios?.Roms.Any(b => b.Size == r.Size && b.Crc.Equals(r.Crc, StringComparison.OrdinalIgnoreCase)) != true);
            var devices = game.DeviceRefs.Where(d => catalog.FindGame(d) is { IsDevice: true, Roms.Count: > 0 }).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            item.MameSet = new MameSetInfo(game.Name, missing, roms[true].Count(d => !HasDisk(d)),
                item.RelatedItems.Count(m => !roms[false].Any(r => IsRom(m, r))),
                fromParent ? game.CloneOf : null)
            {
                RequiresBios = bios is not null,
                BiosSet = bios?.Name,
                RequiredSets = devices,
                MissingDevices = devices.Where(d => !sets.ContainsKey(d)).ToList(),
                SoftwareList = game.SoftwareList,
            };
        }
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
