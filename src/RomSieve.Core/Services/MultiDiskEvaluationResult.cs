using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Resultado combinado de la evaluación multidisco: totales por release y discos CLEAN prestados.
/// </summary>
public sealed record MultiDiskEvaluationResult(
    IReadOnlyDictionary<string, int> ReleaseTotals,
    IReadOnlyDictionary<string, IReadOnlyList<ProcessItem>> BorrowedCleanDisks);
