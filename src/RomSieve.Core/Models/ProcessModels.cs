namespace RomSieve.Core.Models;

public sealed class ProcessStats
{
    // ====================================================================
    // PHASE 1: SCAN
    // ====================================================================
    public int TotalScanned { get; set; }

    /// <summary>
    /// Sum over every scanned file; the phase 1 byte buckets below are subsets of this total.
    /// </summary>
    public long TotalBytes { get; set; }

    public int ValidCount { get; set; }
    public long ValidBytes { get; set; }

    public int ExcludedCount { get; set; }
    public long ExcludedBytes { get; set; }

    public int UnmatchedCount { get; set; }
    public long UnmatchedBytes { get; set; }

    /// <summary>
    /// A subset of the unmatched files, which is why both derived values above subtract it from the
    /// unmatched figures.
    /// </summary>
    public int NotIsolatedCount { get; set; }
    public long NotIsolatedBytes { get; set; }

    // Derived properties for the UI
    public int IsolatedUnmatchedCount => UnmatchedCount - NotIsolatedCount;
    /// <summary>
    /// Bytes written out: valid plus unmatched, minus the unmatched bytes that stay in place, e.g.
    /// 500 + 200 - 50 = 650.
    /// </summary>
    public long OutputBytes => ValidBytes + UnmatchedBytes - NotIsolatedBytes;

    public int NotSelectedCount { get; set; } // Dropped by user filters (CHD, language, etc.)
    public long NotSelectedBytes { get; set; }


    // ====================================================================
    // PHASE 2: ACTIONS AND TRANSFER
    // ====================================================================
    public int DuplicateCount { get; set; } // Exact twins across folders
    /// <summary>
    /// Kept apart from DuplicateCount: these files already sit at their destination rather than
    /// being twins in another folder.
    /// </summary>
    public int AlreadyInDestinationCount { get; set; }
    public int ErrorCount { get; set; }

    // Run progress metrics
    public int ProcessedCount { get; set; }
    public long ProcessedBytes { get; set; }


    // ====================================================================
    // PHASE 3: DAT AUDIT (filled in at the end)
    // ====================================================================
    public int DatTotalRoms { get; set; }
    public int DatMatchedCount { get; set; }
    public int DatNameMatchedCount { get; set; }
    public int DatMissingCount { get; set; }
    /// <summary>
    /// Stored as a plain double; it is not recomputed here when the DAT counts change, so it must
    /// be set alongside them.
    /// </summary>
    public double DatCompletionPct { get; set; }
}


// ==============================================================================
// ASYNCHRONOUS COMMUNICATION (events to the UI)
// ==============================================================================

public sealed record SortProgress(
    int ProcessedCount,
    int TotalCount,
    long ProcessedBytes,
    long TotalBytes,
    double EtaSeconds,
    LocalizedMessage Message
);

/// <summary>
/// Carries a LocalizedMessage rather than text so the screen can render it in its own language.
/// </summary>
public sealed record LogMessage(
    LogLevel Level,
    LocalizedMessage Message
);


// ==============================================================================
// RESULTS OF THE USE CASES
// ==============================================================================

/// <summary>
/// Result returned by the sort orchestrator.
/// Holds the statistics and every report the UI needs.
/// </summary>
public sealed record SortExecutionResult(
    ProcessStats Stats,
    IReadOnlyList<ProcessItem> Items,
    IReadOnlyList<DatRomEntry> MissingRoms,
    DatCatalog? DatCatalog, // The whole DAT, for the exports that need it
    string? JournalPath = null, // Path of the journal written in phase 2
    LocalizedMessage? StopReason = null // Real reason for the stop (no DAT or DAT) if the user cancelled
)
{
    /// <summary>The quarantine folder a purge filled, null when the run purged nothing.</summary>
    public QuarantineInfo? Quarantine { get; init; }
}

/// <summary>Result of the pure selection engine: candidates and filtered catalog (no disk effects).</summary>
public sealed record CatalogSelectionResult(
    DatCatalog Catalog,
    IReadOnlyList<ProcessItem> Items,
    DatCatalog FilteredDat
)
{
    /// <summary>
    /// Counts candidates before deduplication, so it is never below KeptCount for the same
    /// selection.
    /// </summary>
    public int CandidateCount => Items.Count; // ROMs that pass isolate→scope→derived→priority+CHD
    /// <summary>
    /// Counts games in the filtered catalog after exact dedup and region/revision choice, not
    /// individual ROM files.
    /// </summary>
    public int KeptCount => FilteredDat.Games.Count; // After exact dedup + region/revision
}


// ==============================================================================
// QUARANTINE (retention policies)
// ==============================================================================

public sealed record QuarantineInfo(
    string Path,
    int PurgeCount,
    long FileCount,
    long TotalBytes
);

/// <param name="Errors">Per-file summaries, already localized ("Could not delete…: reason").</param>
public sealed record QuarantineEmptyResult(
    long DeletedFiles,
    long DeletedBytes,
    IReadOnlyList<string> Errors
);
