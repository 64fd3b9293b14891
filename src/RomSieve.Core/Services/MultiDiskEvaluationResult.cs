using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Combined result of the multi-disc evaluation: totals per release and borrowed CLEAN discs.
/// </summary>
public sealed record MultiDiskEvaluationResult(
    IReadOnlyDictionary<string, int> ReleaseTotals,
    IReadOnlyDictionary<string, IReadOnlyList<ProcessItem>> BorrowedCleanDisks);
