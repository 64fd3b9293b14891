using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Lists a run's source files, zip members and CHDs as <see cref="ScanEntry"/> records.</summary>
public sealed class RomScanner(IChecksumService checksums, ICrcCacheService cache)
{
    /// <summary>Every file under SourceDir (and ChdDir), zip members expanded, in path order.</summary>
    public Task<IReadOnlyList<ScanEntry>> ScanAsync(SortConfig config, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
