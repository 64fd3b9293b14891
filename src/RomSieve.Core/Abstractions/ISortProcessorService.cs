/*
 * Declares the sort run contract: ExecuteAsync drives a whole run from a SortConfig, while the
 * catalog, report, miss-list and DAT export methods work from processed items, a DatCatalog or
 * lists of missing DatRomEntry values. Long-running members are async and take a
 * CancellationToken, and progress, log and per-item updates flow out through optional IProgress
 * reporters.
 */
using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>
/// Operational core: scanning, cleanup, best candidate, path building and operation planning.
/// </summary>
public interface ISortProcessorService
{
    /// <summary>
    /// isDryRun defaults to true, so a caller must pass false explicitly for a non-dry run; the
    /// three IProgress channels are independent and each may be null, as may selection.
    /// </summary>
    Task<SortExecutionResult> ExecuteAsync(
        SortConfig config,
        bool isDryRun = true,
        IProgress<SortProgress>? progress = null,
        IProgress<LogMessage>? logProgress = null,
        IProgress<ProcessItem>? itemProcessed = null,
        CancellationToken cancellationToken = default,
        SortSelection? selection = null);

    /// <summary>
    /// Returns a CatalogSelectionResult without writing anywhere it is told, unlike
    /// ExportCatalogDatAsync, which also takes an output path and a DatExportFormat that defaults
    /// to LogiqxXml.
    /// </summary>
    Task<CatalogSelectionResult> SelectFromCatalogAsync(
        SortConfig config,
        IProgress<SortProgress>? progress = null,
        IProgress<LogMessage>? logProgress = null,
        CancellationToken cancellationToken = default);

    Task<CatalogSelectionResult> ExportCatalogDatAsync(
        SortConfig config,
        string outputPath,
        DatExportFormat format = DatExportFormat.LogiqxXml,
        IProgress<SortProgress>? progress = null,
        IProgress<LogMessage>? logProgress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Has no return value; gameItems is passed as a mutable IList, while datCatalog and allItems
    /// are optional.
    /// </summary>
    void RecalculateGameItems(
        IList<ProcessItem> gameItems,
        SortConfig config,
        DatCatalog? datCatalog = null,
        IReadOnlyCollection<ProcessItem>? allItems = null);

    /// <summary>
    /// Returns ProcessStats for the given items; baseStats may be null.
    /// </summary>
    ProcessStats RecomputeStats(
        IReadOnlyCollection<ProcessItem> items,
        ProcessStats? baseStats = null);

    /// <summary>
    /// Classifies the destination folder before the source cleanup (<see cref="DestinationState"/>).
    /// </summary>
    DestinationState InspectDestination(string? path);

    /// <summary>
    /// Only the JSON report takes a ProcessStats argument; the CSV report takes the items alone.
    /// </summary>
    Task ExportReportToJsonAsync(
        IEnumerable<ProcessItem> items,
        ProcessStats stats,
        string outputPath,
        CancellationToken cancellationToken = default);

    Task ExportReportToCsvAsync(
        IEnumerable<ProcessItem> items,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rescue list per missing game in CSV/TXT from the <see cref="DatRomEntry"/> entries.
    /// </summary>
    Task ExportMissListToCsvAsync(
        IEnumerable<DatRomEntry> missingRoms,
        DatCatalog datCatalog,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same inputs as the CSV miss list: the missing entries plus the DatCatalog.
    /// </summary>
    Task ExportMissListToTxtAsync(
        IEnumerable<DatRomEntry> missingRoms,
        DatCatalog datCatalog,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a minimal <see cref="DatCatalog"/> holding only the missing entries.
    /// </summary>
    Task<DatCatalog> ExportFixDatAsync(
        IEnumerable<DatRomEntry> missingRoms,
        DatCatalog datCatalog,
        string outputPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unified DAT export: Logiqx XML or ClrMamePro, from processed items or from the catalog in
    /// memory.
    /// </summary>
    Task<DatCatalog?> ExportDatAsync(
        IEnumerable<ProcessItem> items,
        string outputPath,
        DatExportFormat format = DatExportFormat.LogiqxXml,
        DatCatalog? datCatalog = null,
        DatHeader? headerOverride = null,
        bool validOnly = true,
        bool computeMissingHashes = true,
        IProgress<(int Current, int Total, string CurrentRom)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Explicit Logiqx XML exporter.</summary>
    Task<DatCatalog?> ExportDatToXmlAsync(
        IEnumerable<ProcessItem> items,
        string outputPath,
        DatCatalog? datCatalog = null,
        DatHeader? headerOverride = null,
        bool validOnly = true,
        bool computeMissingHashes = true,
        IProgress<(int Current, int Total, string CurrentRom)>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Explicit ClrMamePro DAT exporter.</summary>
    Task<DatCatalog?> ExportDatToClrMameProAsync(
        IEnumerable<ProcessItem> items,
        string outputPath,
        DatCatalog? datCatalog = null,
        DatHeader? headerOverride = null,
        bool validOnly = true,
        bool computeMissingHashes = true,
        IProgress<(int Current, int Total, string CurrentRom)>? progress = null,
        CancellationToken cancellationToken = default);
}
