using System.Diagnostics;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// The sort run: load the DAT, scan, identify, filter, keep one release per game, plan each target
/// path, then (on a real run) purge, transfer, write playlists and journal every operation.
/// </summary>
public sealed partial class SortProcessorService(
    IDatService dats,
    IChecksumService checksums,
    ICrcCacheService cache,
    RomScanner scanner,
    RomIdentifier identifier,
    RomNameParser parser,
    IRomFilterService filters,
    OneGameOneRomSelector selector,
    IPathOrganizerService paths,
    IOperationJournalService journal) : ISortProcessorService
{
    /// <summary>Destination subfolder that takes unmatched files when IsolateUnmatched is on.</summary>
    public const string UnmatchedFolder = "Unmatched";

    /// <summary>Destination subfolder that takes purged files; inspection and purge ignore it.</summary>
    public const string QuarantineFolder = ".quarantine";

    /// <summary>One transfer unit: a single item, or the disks of a multi-disk set that move together.</summary>
    private sealed class Unit
    {
        public List<ProcessItem> Items { get; } = [];
        public bool IsSet { get; init; }
        /// <summary>The planned paths before collisions (or the zip), kept by a purge.</summary>
        public List<string> Candidates { get; } = [];
        public string? ZipPath { get; set; }
        public string? M3uPath { get; set; }
        public bool Selected { get; set; } = true;
        public bool Skipped { get; set; }
        public bool AlreadyThere { get; set; }
        public bool ToTransfer => Selected && !Skipped && !AlreadyThere;
    }

    /// <summary>Forwards progress on the reporting thread, unlike Progress&lt;T&gt; which posts.</summary>
    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// Runs the pipeline. A dry run sets each TargetPath and writes nothing. A real run into a
    /// destination that holds files needs AppendToDestination or PurgeDestination, else it stops
    /// with StopReason <c>sort.destination_not_empty</c>. Cancellation returns what was done, with
    /// StopReason <c>sort.stopped</c>.
    /// </summary>
    public async Task<SortExecutionResult> ExecuteAsync(SortConfig config, bool isDryRun = true,
        IProgress<SortProgress>? progress = null, IProgress<LogMessage>? logProgress = null,
        IProgress<ProcessItem>? itemProcessed = null, CancellationToken cancellationToken = default,
        SortSelection? selection = null)
    {
        void Log(LogLevel level, string key, params (string Name, object? Value)[] args) =>
            logProgress?.Report(new LogMessage(level, LocalizedMessage.Create(key, args)));

        DatCatalog? catalog = null;
        List<ProcessItem> items = [];
        string? journalPath = null;
        QuarantineInfo? quarantine = null;
        LocalizedMessage? stopReason = null;
        var clock = Stopwatch.StartNew();
        try
        {
            catalog = await LoadCatalogAsync(config, Log, cancellationToken).ConfigureAwait(false);
            var (categories, ratings) = LoadMameFiles(config);

            progress?.Report(new SortProgress(0, 0, 0, 0, 0, LocalizedMessage.Create("sort.phase_scan")));
            var entries = await scanner.ScanAsync(config, catalog, cancellationToken).ConfigureAwait(false);
            Log(LogLevel.Info, "sort.scanned", ("count", entries.Count), ("path", config.SourceDir));

            var totalBytes = entries.Sum(e => e.FileSize);
            var hashed = new Relay<(int Done, long Bytes)>(p => progress?.Report(new SortProgress(p.Done, entries.Count,
                p.Bytes, totalBytes, Eta(clock, p.Bytes, totalBytes), LocalizedMessage.Create("sort.phase_identify"))));
            items = await identifier.IdentifyAsync(entries, config, catalog, hashed, cancellationToken).ConfigureAwait(false);
            filters.Apply(items, config.Filters, catalog, categories, ratings);
            selector.Select(items, config, catalog);
            LogDecisions(items, Log);

            progress?.Report(new SortProgress(0, items.Count, 0, 0, 0, LocalizedMessage.Create("sort.phase_plan")));
            var units = await PlanAsync(items, config, selection, Log, cancellationToken).ConfigureAwait(false);
            var planned = units.SelectMany(u => u.Items).ToHashSet();
            foreach (var item in items.Where(i => !planned.Contains(i) || isDryRun)) itemProcessed?.Report(item);

            if (!config.AppendToDestination && !config.PurgeDestination && InspectDestination(config.DestinationDir) == DestinationState.NotEmpty)
            {
                Log(isDryRun ? LogLevel.Warn : LogLevel.Error, "sort.destination_not_empty", ("path", config.DestinationDir));
                if (!isDryRun)
                {
                    stopReason = LocalizedMessage.Create("sort.destination_not_empty", ("path", config.DestinationDir));
                    foreach (var item in planned) itemProcessed?.Report(item);
                    return Result();
                }
            }
            if (isDryRun)
            {
                Purge(config, units, isDryRun, Log);
            }
            else
            {
                journalPath = journal.BeginRun(config.SourceDir, config.DestinationDir);
                quarantine = Purge(config, units, isDryRun, Log);
                clock.Restart();
                await TransferAsync(units, config, progress, Log, itemProcessed, clock, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            stopReason = LocalizedMessage.Create("sort.stopped");
            Log(LogLevel.Warn, "sort.stopped");
        }
        finally
        {
            if (journalPath is not null) await journal.EndRunAsync(CancellationToken.None).ConfigureAwait(false);
            else await cache.SaveAsync(CancellationToken.None).ConfigureAwait(false);
        }
        return Result();

        SortExecutionResult Result()
        {
            var (missing, audit) = Audit(items, catalog);
            var stats = RecomputeStats(items, audit);
            Log(LogLevel.Info, "sort.summary", ("processed", stats.ProcessedCount), ("errors", stats.ErrorCount), ("missing", missing.Count));
            progress?.Report(new SortProgress(stats.ProcessedCount, stats.ProcessedCount, stats.ProcessedBytes, stats.ProcessedBytes, 0,
                LocalizedMessage.Create("sort.phase_done")));
            return new SortExecutionResult(stats, items, missing, catalog, journalPath, stopReason) { Quarantine = quarantine };
        }
    }

    /// <summary>
    /// Re-runs the choice for one family. The pin is the item the caller marked: when exactly one
    /// item of gameItems has Is1G1RWinner set it stays the winner; to recompute from scratch clear
    /// the flag on every item first. allItems is not needed by this choice.
    /// </summary>
    public void RecalculateGameItems(IList<ProcessItem> gameItems, SortConfig config, DatCatalog? datCatalog = null,
        IReadOnlyCollection<ProcessItem>? allItems = null)
    {
        var winners = gameItems.Where(i => i.Is1G1RWinner).Take(2).ToList();
        selector.SelectFamily(gameItems, config, datCatalog, winners.Count == 1 ? winners[0] : null);
    }

    /// <summary>
    /// Counts the items by status (filter exclusions as NotSelected, 1G1R losers as Excluded) and
    /// what was transferred; the DAT audit figures are taken from baseStats.
    /// </summary>
    public ProcessStats RecomputeStats(IReadOnlyCollection<ProcessItem> items, ProcessStats? baseStats = null)
    {
        var s = new ProcessStats();
        foreach (var i in items)
        {
            s.TotalScanned++;
            s.TotalBytes += i.FileSize;
            switch (i.Status)
            {
                case FileStatus.Valid: s.ValidCount++; s.ValidBytes += i.FileSize; break;
                case FileStatus.Excluded when i.EliminatedBy != TiebreakCriterion.None || i.WinnerReference is not null:
                    s.ExcludedCount++; s.ExcludedBytes += i.FileSize; break;
                case FileStatus.Excluded: s.NotSelectedCount++; s.NotSelectedBytes += i.FileSize; break;
                case FileStatus.Unmatched:
                    s.UnmatchedCount++; s.UnmatchedBytes += i.FileSize;
                    if (i.IsNotIsolated) { s.NotIsolatedCount++; s.NotIsolatedBytes += i.FileSize; }
                    break;
                case FileStatus.Duplicate: s.DuplicateCount++; break;
                case FileStatus.Error: s.ErrorCount++; break;
            }
            if (i.IsAlreadyInDestination) s.AlreadyInDestinationCount++;
            if (i.FinalTargetPath is not null && i.Status != FileStatus.Error) { s.ProcessedCount++; s.ProcessedBytes += i.FileSize; }
        }
        if (baseStats is not null)
        {
            s.DatTotalRoms = baseStats.DatTotalRoms;
            s.DatMatchedCount = baseStats.DatMatchedCount;
            s.DatNameMatchedCount = baseStats.DatNameMatchedCount;
            s.DatMissingCount = baseStats.DatMissingCount;
            s.DatCompletionPct = baseStats.DatCompletionPct;
        }
        return s;
    }

    /// <summary>NotSet, Missing, Empty or NotEmpty (any file outside the quarantine folder).</summary>
    public DestinationState InspectDestination(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return DestinationState.NotSet;
        if (!Directory.Exists(path)) return DestinationState.Missing;
        return DestinationFiles(path).Any() ? DestinationState.NotEmpty : DestinationState.Empty;
    }

    /// <summary>
    /// The same filters and choice run on the DAT's own games, one item per game; no file is read
    /// but the DAT. Items are the games that pass the filters; FilteredDat holds the winners.
    /// </summary>
    public async Task<CatalogSelectionResult> SelectFromCatalogAsync(SortConfig config, IProgress<SortProgress>? progress = null,
        IProgress<LogMessage>? logProgress = null, CancellationToken cancellationToken = default)
    {
        void Log(LogLevel level, string key, params (string Name, object? Value)[] args) =>
            logProgress?.Report(new LogMessage(level, LocalizedMessage.Create(key, args)));

        var catalog = await LoadCatalogAsync(config, Log, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("A catalog selection needs a DAT file.");
        var (categories, ratings) = LoadMameFiles(config);
        var items = new List<ProcessItem>(catalog.Games.Count);
        foreach (var game in catalog.Games)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rom = game.Roms.FirstOrDefault();
            items.Add(new ProcessItem
            {
                SourcePath = game.Name,
                FileSize = game.Roms.Sum(r => r.Size),
                Crc32 = rom?.Crc ?? string.Empty,
                Sha1 = rom?.Sha1,
                DatGameName = game.Name,
                Parsed = parser.Parse(game.Name + (rom is null ? string.Empty : Path.GetExtension(rom.Name)), RomNameParser.ConventionFor(config, catalog), game),
            });
            if (items.Count % 500 == 0)
                progress?.Report(new SortProgress(items.Count, catalog.Games.Count, 0, 0, 0, LocalizedMessage.Create("sort.phase_catalog")));
        }
        filters.Apply(items, config.Filters, catalog, categories, ratings);
        var candidates = items.Where(i => i.Status == FileStatus.Valid).ToList();
        selector.Select(candidates, config, catalog);
        var kept = candidates.Where(i => i.Status == FileStatus.Valid).Select(i => i.DatGameName!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var filtered = new DatCatalog { Header = catalog.Header, Games = catalog.Games.Where(g => kept.Contains(g.Name)).ToList() };
        foreach (var (clone, parent) in catalog.CloneToParent)
            if (kept.Contains(clone) && kept.Contains(parent)) filtered.CloneToParent[clone] = parent;
        Log(LogLevel.Info, "sort.catalog_selected", ("kept", filtered.Games.Count), ("total", catalog.Games.Count));
        return new CatalogSelectionResult(catalog, candidates, filtered);
    }

    private async Task<DatCatalog?> LoadCatalogAsync(SortConfig config, Action<LogLevel, string, (string, object?)[]> log,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(config.DatFile)) return null;
        var catalog = await dats.LoadAsync(config.DatFile, cancellationToken).ConfigureAwait(false);
        log(LogLevel.Info, "sort.dat_loaded", [("name", catalog.Header.Name), ("games", catalog.Games.Count)]);
        return catalog;
    }

    private static (MameCategories?, MameRatings?) LoadMameFiles(SortConfig config) => (
        string.IsNullOrWhiteSpace(config.MameCategoryFile) ? null : MameCategoryFile.Read(config.MameCategoryFile),
        string.IsNullOrWhiteSpace(config.MameRatingFile) ? null : MameRatingFile.Read(config.MameRatingFile));

    private static void LogDecisions(List<ProcessItem> items, Action<LogLevel, string, (string, object?)[]> log)
    {
        foreach (var i in items)
        {
            (string Name, object? Value) name = ("name", i.DisplayName);
            switch (i.Status)
            {
                // A loser to a pinned winner (EliminatedBy None) is logged with its reason below.
                case FileStatus.Excluded when i.WinnerReference is not null && i.EliminatedBy != TiebreakCriterion.None:
                    log(LogLevel.Skip, "sort.eliminated", [name, ("winner", i.WinnerReference), ("rule", LocalizedMessage.Create("tiebreak." + i.EliminatedBy.ToConfigString()))]);
                    break;
                case FileStatus.Excluded:
                    // The reason is itself a LocalizedMessage.
                    log(LogLevel.Skip, "sort.excluded", [name, ("reason", i.StatusReason)]);
                    break;
                case FileStatus.Unmatched: log(LogLevel.Unmatched, "sort.unmatched", [name]); break;
                case FileStatus.Duplicate: log(LogLevel.Skip, "sort.duplicate", [name]); break;
                case FileStatus.Error: log(LogLevel.Error, "sort.item_error", [name, ("reason", i.StatusReason)]); break;
            }
        }
    }

    /// <summary>
    /// The DAT audit: each DAT entry (no-dumps left out) matched by an item's hash or name, and the
    /// entries no item matched.
    /// </summary>
    private static (List<DatRomEntry> Missing, ProcessStats Audit) Audit(List<ProcessItem> items, DatCatalog? catalog)
    {
        var audit = new ProcessStats();
        if (catalog is null) return ([], audit);
        var games = new Dictionary<string, DatGame>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in catalog.Games) games.TryAdd(g.Name, g);
        var byHash = new HashSet<DatRomEntry>(ReferenceEqualityComparer.Instance);
        var byName = new HashSet<DatRomEntry>(ReferenceEqualityComparer.Instance);
        // A set's zip counts by its members, as member items do.
        foreach (var i in items.SelectMany(i => i.IsWholeArchive ? i.RelatedItems : [i]))
        {
            if (i.DatGameName is null || i.Status == FileStatus.Error || !games.TryGetValue(i.DatGameName, out var game)) continue;
            var rom = game.Roms.FirstOrDefault(r => i.Crc32.Length > 0 && r.Crc.Equals(i.Crc32, StringComparison.OrdinalIgnoreCase) && r.Size == i.FileSize)
                ?? game.Roms.FirstOrDefault(r => i.Sha1 is not null && i.Sha1.Equals(r.Sha1, StringComparison.OrdinalIgnoreCase))
                ?? game.Roms.FirstOrDefault(r => r.Name.Equals(i.DisplayName, StringComparison.OrdinalIgnoreCase));
            if (rom is not null) (i.IsIdentifiedByName ? byName : byHash).Add(rom);
            // A file known by its game's name (a zip read whole, a CHD) stands for that game's ROMs (or disks).
            else if (i.IsIdentifiedByName) byName.UnionWith(game.Roms.Where(r => r.IsDisk == (i.Chd is not null)));
            // A file matched by hash proves every DAT ROM of that hash present, whatever its status
            // (a ROM that a clone shares with its parent is in both games).
            if (!i.IsIdentifiedByName)
                byHash.UnionWith(catalog.FindByCrc(i.Crc32, i.FileSize).Concat(i.Sha1 is null ? [] : catalog.FindBySha1(i.Sha1))
                    .Where(h => i.Sha1 is null || h.Rom.Sha1 is null || i.Sha1.Equals(h.Rom.Sha1, StringComparison.OrdinalIgnoreCase)).Select(h => h.Rom));
        }
        var missing = new List<DatRomEntry>();
        foreach (var g in catalog.Games)
        {
            foreach (var r in g.Roms.Where(r => r.Status != DatRomStatus.NoDump))
            {
                audit.DatTotalRoms++;
                if (byHash.Contains(r)) audit.DatMatchedCount++;
                else if (byName.Contains(r)) audit.DatNameMatchedCount++;
                else
                {
                    r.GameName ??= g.Name;
                    missing.Add(r);
                }
            }
        }
        audit.DatMissingCount = missing.Count;
        audit.DatCompletionPct = audit.DatTotalRoms == 0 ? 0 : 100.0 * (audit.DatMatchedCount + audit.DatNameMatchedCount) / audit.DatTotalRoms;
        return (missing, audit);
    }

    private static double Eta(Stopwatch clock, long done, long total) =>
        done <= 0 || total <= done ? 0 : clock.Elapsed.TotalSeconds / done * (total - done);

    /// <summary>Every file below the destination (hidden ones too) outside the quarantine folder.</summary>
    private static IEnumerable<string> DestinationFiles(string destination)
    {
        var root = Path.GetFullPath(destination);
        var quarantine = Path.Combine(root, QuarantineFolder) + Path.DirectorySeparatorChar;
        if (!Directory.Exists(root)) return [];
        return Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
            .Where(f => !f.StartsWith(quarantine, StringComparison.OrdinalIgnoreCase));
    }
}
