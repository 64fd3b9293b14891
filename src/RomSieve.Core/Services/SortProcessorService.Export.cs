/*
 * Writes the results of a run to files. Reports project each ProcessItem into a ReportRow, which
 * is serialized as JSON or written as CSV through WriteCsvAsync. Miss lists and the fix DAT
 * regroup the missing DatRomEntry values into games with ByGame. DAT exports either build a
 * catalog from processed items in CatalogFromItemsAsync or reuse the given one, then hand it to
 * DatWriter, resolving Auto to the source DAT's format first. CatalogFromItemsAsync stores any
 * CRC32 and SHA1 it computes on the items themselves, so those hashes remain after the export.
 */
using System.Text;
using System.Text.Json;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

// The reports, miss lists and DAT exports of a run.
public sealed partial class SortProcessorService
{
    /// <summary>
    /// Web defaults give camelCase property names, so the top level reads "stats" and "items".
    /// </summary>
    private static readonly JsonSerializerOptions ReportJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>One line of the JSON and CSV reports.</summary>
    private sealed record ReportRow(string Name, string Source, string? Member, string Status, string? Reason, long Size,
        string Crc32, string? Sha1, string? DatGame, string Title, bool Winner, string? WinnerReference, string? Target,
        string? FinalTarget, string? Error);

    /// <summary>
    /// Reason prefers the localized text and falls back to the message key when no text is set.
    /// </summary>
    private static ReportRow Row(ProcessItem i) => new(i.DisplayName, i.SourcePath, i.ArchiveMember, i.Status.ToString(),
        i.StatusReason?.Text ?? i.StatusReason?.Key, i.FileSize, i.Crc32, i.Sha1, i.DatGameName, i.Parsed.Title,
        i.Is1G1RWinner, i.WinnerReference, i.TargetPath, i.FinalTargetPath, i.ErrorMessage);

    /// <summary>Writes <c>{ "stats": …, "items": [ … ] }</c>.</summary>
    public async Task ExportReportToJsonAsync(IEnumerable<ProcessItem> items, ProcessStats stats, string outputPath,
        CancellationToken cancellationToken = default)
    {
        await using var stream = File.Create(outputPath);
        // The item projection is enumerated lazily during serialization, and File.Create truncates
        // an existing report.
        await JsonSerializer.SerializeAsync(stream, new { stats, items = items.Select(Row) }, ReportJson, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>One row per item, the columns of the JSON report's items.</summary>
    public Task ExportReportToCsvAsync(IEnumerable<ProcessItem> items, string outputPath, CancellationToken cancellationToken = default)
    {
        // Header names and cell values come from the same property array, so each cell lines up
        // with its column. Convert.ToString with the invariant culture keeps numbers free of
        // locale separators and turns null into an empty string.
        var columns = typeof(ReportRow).GetProperties();
        var lines = items.Select(Row).Select(r => columns.Select(c => Convert.ToString(c.GetValue(r), System.Globalization.CultureInfo.InvariantCulture)));
        return WriteCsvAsync(outputPath, columns.Select(c => c.Name), lines, cancellationToken);
    }

    /// <summary>Game, description, ROM, size, CRC32 and SHA1 of each missing entry, by game.</summary>
    public Task ExportMissListToCsvAsync(IEnumerable<DatRomEntry> missingRoms, DatCatalog datCatalog, string outputPath,
        CancellationToken cancellationToken = default)
    {
        // Size is formatted with the invariant culture, so it carries no locale digit grouping.
        var rows = ByGame(missingRoms, datCatalog).SelectMany(g => g.Roms.Select(r =>
            (IEnumerable<string?>)[g.Name, g.Description, r.Name, r.Size.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Crc, r.Sha1]));
        return WriteCsvAsync(outputPath, ["Game", "Description", "Rom", "Size", "CRC32", "SHA1"], rows, cancellationToken);
    }

    /// <summary>Each game with a missing entry, then its missing ROMs indented, a blank line between games.</summary>
    public Task ExportMissListToTxtAsync(IEnumerable<DatRomEntry> missingRoms, DatCatalog datCatalog, string outputPath,
        CancellationToken cancellationToken = default)
    {
        var sb = new StringBuilder();
        foreach (var g in ByGame(missingRoms, datCatalog))
        {
            sb.Append(g.Name).Append('\n');
            // Example: a ROM a.bin with CRC 1234abcd is written as two spaces and "a.bin
            // [1234abcd]"; an empty CRC drops the bracket.
            foreach (var r in g.Roms) sb.Append("  ").Append(r.Name).Append(r.Crc.Length > 0 ? $" [{r.Crc}]" : string.Empty).Append('\n');
            sb.Append('\n');
        }
        return File.WriteAllTextAsync(outputPath, sb.ToString(), cancellationToken);
    }

    /// <summary>A Logiqx fix DAT: the source DAT's games cut down to their missing entries.</summary>
    public async Task<DatCatalog> ExportFixDatAsync(IEnumerable<DatRomEntry> missingRoms, DatCatalog datCatalog, string outputPath,
        CancellationToken cancellationToken = default)
    {
        var h = datCatalog.Header;
        // The fix header copies the source header, appends " (fix)" to the name and description,
        // and sets "fixdat" as its comment.
        var fix = new DatCatalog
        {
            Header = new DatHeader
            {
                Name = $"{h.Name} (fix)", Description = $"{(h.Description.Length > 0 ? h.Description : h.Name)} (fix)",
                Version = h.Version, Author = h.Author, Homepage = h.Homepage, Url = h.Url, Comment = "fixdat", Convention = h.Convention,
            },
            Games = ByGame(missingRoms, datCatalog).ToList(),
        };
        var names = fix.Games.Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A clone link is copied only when both the clone and its parent have missing entries, so
        // every link names two games inside the fix DAT.
        foreach (var (clone, parent) in datCatalog.CloneToParent)
            if (names.Contains(clone) && names.Contains(parent)) fix.CloneToParent[clone] = parent;
        // Always written as Logiqx XML, whatever the source format.
        await DatWriter.WriteAsync(fix, outputPath, DatExportFormat.LogiqxXml, cancellationToken).ConfigureAwait(false);
        return fix;
    }

    /// <summary>
    /// Writes the processed items (Valid only when validOnly), grouped by DAT game (else by file
    /// name), or the catalog when there are no items; Auto keeps the catalog's source format.
    /// Returns what was written, null when there was nothing to write.
    /// </summary>
    public async Task<DatCatalog?> ExportDatAsync(IEnumerable<ProcessItem> items, string outputPath,
        DatExportFormat format = DatExportFormat.LogiqxXml, DatCatalog? datCatalog = null, DatHeader? headerOverride = null,
        bool validOnly = true, bool computeMissingHashes = true, IProgress<(int Current, int Total, string CurrentRom)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Materialized once, so the count check and the catalog build share one enumeration of the
        // input.
        var list = items.ToList();
        // With items, a new catalog is built from them. With none, the given catalog's header,
        // games and clone map go into a fresh DatCatalog, so assigning the header override below
        // changes only that new object. With neither, the result is null.
        DatCatalog? catalog = list.Count > 0
            ? await CatalogFromItemsAsync(list, datCatalog, validOnly, computeMissingHashes, progress, cancellationToken).ConfigureAwait(false)
            : datCatalog is null ? null
            : new DatCatalog { Header = datCatalog.Header, Games = datCatalog.Games, CloneToParent = datCatalog.CloneToParent };
        // An empty result writes no file, and the caller gets null.
        if (catalog is null || catalog.Games.Count == 0) return null;
        catalog.Header = headerOverride ?? catalog.Header;
        // Auto is resolved from the given catalog's source file. With no catalog, Detect receives
        // null and returns Logiqx XML.
        var resolved = format == DatExportFormat.Auto ? DatWriter.Detect(datCatalog?.Header.SourceFile) : format;
        await DatWriter.WriteAsync(catalog, outputPath, resolved, cancellationToken).ConfigureAwait(false);
        return catalog;
    }

    /// <summary>Logiqx XML; see <see cref="ExportDatAsync"/>.</summary>
    public Task<DatCatalog?> ExportDatToXmlAsync(IEnumerable<ProcessItem> items, string outputPath, DatCatalog? datCatalog = null,
        DatHeader? headerOverride = null, bool validOnly = true, bool computeMissingHashes = true,
        IProgress<(int Current, int Total, string CurrentRom)>? progress = null, CancellationToken cancellationToken = default) =>
        ExportDatAsync(items, outputPath, DatExportFormat.LogiqxXml, datCatalog, headerOverride, validOnly, computeMissingHashes, progress, cancellationToken);

    /// <summary>ClrMamePro; see <see cref="ExportDatAsync"/>.</summary>
    public Task<DatCatalog?> ExportDatToClrMameProAsync(IEnumerable<ProcessItem> items, string outputPath, DatCatalog? datCatalog = null,
        DatHeader? headerOverride = null, bool validOnly = true, bool computeMissingHashes = true,
        IProgress<(int Current, int Total, string CurrentRom)>? progress = null, CancellationToken cancellationToken = default) =>
        ExportDatAsync(items, outputPath, DatExportFormat.ClrMamePro, datCatalog, headerOverride, validOnly, computeMissingHashes, progress, cancellationToken);

    /// <summary>Runs the catalog choice and writes the kept games; Auto keeps the source DAT's format.</summary>
    public async Task<CatalogSelectionResult> ExportCatalogDatAsync(SortConfig config, string outputPath,
        DatExportFormat format = DatExportFormat.LogiqxXml, IProgress<SortProgress>? progress = null,
        IProgress<LogMessage>? logProgress = null, CancellationToken cancellationToken = default)
    {
        var result = await SelectFromCatalogAsync(config, progress, logProgress, cancellationToken).ConfigureAwait(false);
        // The selection's own source file is preferred, then the configured DAT path.
        var resolved = format == DatExportFormat.Auto ? DatWriter.Detect(result.Catalog.Header.SourceFile ?? config.DatFile) : format;
        await DatWriter.WriteAsync(result.FilteredDat, outputPath, resolved, cancellationToken).ConfigureAwait(false);
        logProgress?.Report(new LogMessage(LogLevel.Info, LocalizedMessage.Create("sort.dat_exported", ("path", outputPath), ("games", result.KeptCount))));
        return result;
    }

    private async Task<DatCatalog> CatalogFromItemsAsync(List<ProcessItem> items, DatCatalog? datCatalog, bool validOnly,
        bool computeMissingHashes, IProgress<(int Current, int Total, string CurrentRom)>? progress, CancellationToken cancellationToken)
    {
        // With validOnly off, every item is exported, excluded and failed ones included.
        var chosen = items.Where(i => !validOnly || i.Status == FileStatus.Valid).ToList();
        var known = new Dictionary<string, DatGame>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first game of a duplicated name, compared without regard to case.
        foreach (var g in datCatalog?.Games ?? []) known.TryAdd(g.Name, g);
        var games = new Dictionary<string, DatGame>(StringComparer.OrdinalIgnoreCase);
        // Without a source catalog, a default header is made whose version is the local date as
        // eight digits, year first.
        var catalog = new DatCatalog
        {
            Header = datCatalog?.Header ?? new DatHeader
            {
                Name = "RomSieve", Description = "RomSieve export", Author = "RomSieve", Version = DateTime.Now.ToString("yyyyMMdd"),
            },
        };
        for (var n = 0; n < chosen.Count; n++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = chosen[n];
            // CHD items are skipped because their size and SHA1 come from the CHD data when the
            // entry is built.
            if (computeMissingHashes && item.Chd is null)
            {
                // A moved file is read where it now sits.
                var (path, member) = File.Exists(item.SourcePath)
                    ? (item.SourcePath, item.IsWholeArchive ? null : item.ArchiveMember)
                    : (item.FinalTargetPath ?? item.SourcePath, null);
                // For a moved file no archive member is passed, so it is read whole at its final
                // target. Only an empty CRC32 or a null SHA1 is computed, and each result is
                // written back to the item.
                if (item.Crc32.Length == 0) item.Crc32 = await checksums.ComputeCrc32Async(path, member, cancellationToken).ConfigureAwait(false);
                item.Sha1 ??= await checksums.ComputeSha1Async(path, member, cancellationToken).ConfigureAwait(false);
            }
            // Example: an item without a DAT game, shown as "Game (USA).zip", goes into game "Game
            // (USA)". Items whose names differ only in case share one game, named after the first
            // of them.
            var name = item.DatGameName ?? Path.GetFileNameWithoutExtension(item.DisplayName);
            if (!games.TryGetValue(name, out var game))
            {
                // Description, parent links, year and manufacturer come from the source DAT game
                // with this name when there is one. Otherwise the parsed year and publisher are
                // used, with empty strings turned into null.
                var src = known.GetValueOrDefault(name);
                games[name] = game = new DatGame
                {
                    Name = name, Description = src?.Description ?? name, CloneOf = src?.CloneOf, RomOf = src?.RomOf,
                    Year = src?.Year ?? NullIfEmpty(item.Parsed.Year), Manufacturer = src?.Manufacturer ?? NullIfEmpty(item.Parsed.Publisher),
                };
                catalog.Games.Add(game);
            }
            // A CHD becomes a disk entry, sized by its logical bytes and hashed with its own SHA1.
            game.Roms.Add(new DatRomEntry(item.DisplayName, item.Chd?.LogicalBytes ?? item.FileSize, item.Crc32, item.Md5,
                item.Chd?.Sha1 ?? item.Sha1, name) { IsDisk = item.Chd is not null });
            // Reported after each item as (done, total, name), e.g. (3, 10, "b.zip") for the third
            // of ten.
            progress?.Report((n + 1, chosen.Count, item.DisplayName));
        }
        // A clone link is kept only when its parent game is also in the export.
        foreach (var g in catalog.Games)
            if (g.CloneOf is { } parent && games.ContainsKey(parent)) catalog.CloneToParent[g.Name] = parent;
        return catalog;
    }

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    /// <summary>The missing entries grouped into games, game attributes taken from the catalog, in name order.</summary>
    private static IEnumerable<DatGame> ByGame(IEnumerable<DatRomEntry> missingRoms, DatCatalog datCatalog)
    {
        var known = new Dictionary<string, DatGame>(StringComparer.OrdinalIgnoreCase);
        foreach (var g in datCatalog.Games) known.TryAdd(g.Name, g);
        // An entry without a game name is looked up in the catalog by reference.
        var owner = datCatalog.Games.SelectMany(g => g.Roms.Select(r => (g, r))).ToLookup(p => p.r, p => p.g.Name, ReferenceEqualityComparer.Instance);
        // Entries are matched by identity, not by value, so only an entry object taken from this
        // catalog resolves to a game. The first game listing it wins, and an unresolved entry
        // falls into a game with an empty name. Grouping and ordering both ignore case.
        return missingRoms.GroupBy(r => r.GameName ?? owner[r].FirstOrDefault() ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(grp =>
            {
                // Attributes are copied from the catalog's game of that name; a group without one
                // uses its name as the description.
                var src = known.GetValueOrDefault(grp.Key);
                return new DatGame
                {
                    Name = grp.Key, Description = src?.Description ?? grp.Key, CloneOf = src?.CloneOf, RomOf = src?.RomOf,
                    Year = src?.Year, Manufacturer = src?.Manufacturer, Roms = grp.ToList(),
                };
            });
    }

    private static async Task WriteCsvAsync(string path, IEnumerable<string> header, IEnumerable<IEnumerable<string?>> rows,
        CancellationToken cancellationToken)
    {
        // Example: the value Say "Hi", Bob becomes "Say ""Hi"", Bob". A value with no comma, quote
        // or line break passes unchanged, and null becomes empty.
        static string Cell(string? v) => v is null ? string.Empty
            : v.AsSpan().IndexOfAny(",\"\r\n") >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        // The header row is prepended so it is written first. WriteAllLinesAsync ends every line
        // with the platform newline.
        var lines = rows.Select(r => string.Join(',', r.Select(Cell))).Prepend(string.Join(',', header.Select(Cell)));
        // A byte-order mark lets spreadsheet programs read the file as UTF-8.
        await File.WriteAllLinesAsync(path, lines, new UTF8Encoding(true), cancellationToken).ConfigureAwait(false);
    }
}
