namespace RomSieve.Core.Models;

public sealed class ProcessStats
{
    // ====================================================================
    // FASE 1: ESCANEO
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

    // Propiedades calculadas para la UI
    public int IsolatedUnmatchedCount => UnmatchedCount - NotIsolatedCount;
    /// <summary>
    /// Bytes written out: valid plus unmatched, minus the unmatched bytes that stay in place, e.g.
    /// 500 + 200 - 50 = 650.
    /// </summary>
    public long OutputBytes => ValidBytes + UnmatchedBytes - NotIsolatedBytes;

    public int NotSelectedCount { get; set; } // Descartados por filtros de usuario (CHD, Lang, etc.)
    public long NotSelectedBytes { get; set; }


    // ====================================================================
    // FASE 2: ACCIONES Y TRASLADO
    // ====================================================================
    public int DuplicateCount { get; set; } // Gemelos exactos cross-folder
    /// <summary>
    /// Kept apart from DuplicateCount: these files already sit at their destination rather than
    /// being twins in another folder.
    /// </summary>
    public int AlreadyInDestinationCount { get; set; }
    public int ErrorCount { get; set; }

    // Métricas de progreso de ejecución
    public int ProcessedCount { get; set; }
    public long ProcessedBytes { get; set; }


    // ====================================================================
    // FASE 3: AUDITORÍA DAT (Completado al final)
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
// COMUNICACIÓN ASÍNCRONA (Eventos hacia la UI)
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
// RETORNOS DE LOS CASOS DE USO
// ==============================================================================

/// <summary>
/// Resultado devuelto por el Orquestador de Sorteo.
/// Contiene las estadísticas y todos los informes que necesita la UI.
/// </summary>
public sealed record SortExecutionResult(
    ProcessStats Stats,
    IReadOnlyList<ProcessItem> Items,
    IReadOnlyList<DatRomEntry> MissingRoms,
    DatCatalog? DatCatalog, // Almacena el DAT completo para abrir el visor de Regiones y Wanteds
    string? JournalPath = null, // Ruta a la memoria guardada en la Fase 2
    LocalizedMessage? StopReason = null // Motivo real de la parada (no-DAT o DAT) si el usuario canceló
)
{
    /// <summary>The quarantine folder a purge filled, null when the run purged nothing.</summary>
    public QuarantineInfo? Quarantine { get; init; }
}

/// <summary>Resultado del motor de selección puro: candidatos y catálogo filtrado (sin efectos de disco).</summary>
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
    public int CandidateCount => Items.Count; // ROMs que pasan isolate→scope→derived→priority+CHD
    /// <summary>
    /// Counts games in the filtered catalog after exact dedup and region/revision choice, not
    /// individual ROM files.
    /// </summary>
    public int KeptCount => FilteredDat.Games.Count; // Tras dedup exacto + región/revisión
}


// ==============================================================================
// CUARENTENA (Políticas de Retención)
// ==============================================================================

public sealed record QuarantineInfo(
    string Path,
    int PurgeCount,
    long FileCount,
    long TotalBytes
);

/// <param name="Errors">Resúmenes por archivo ya localizados ("No se pudo borrar…: motivo").</param>
public sealed record QuarantineEmptyResult(
    long DeletedFiles,
    long DeletedBytes,
    IReadOnlyList<string> Errors
);
