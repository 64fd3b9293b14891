using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Hashes scanned entries and matches them against the DAT, giving one ProcessItem each.</summary>
public sealed class RomIdentifier(IChecksumService checksums, ICrcCacheService cache, RomNameParser parser)
{
    /// <summary>
    /// One item per entry: CRC32 (SHA1 when asked), matched by CRC and size, SHA1 or name; Unmatched
    /// when the DAT knows nothing of it, Duplicate for a second exact copy, Error with its reason
    /// when it cannot be read. Progress reports entries and bytes done.
    /// </summary>
    public Task<List<ProcessItem>> IdentifyAsync(IReadOnlyList<ScanEntry> entries, SortConfig config, DatCatalog? catalog,
        IProgress<(int Done, long Bytes)>? progress = null, CancellationToken cancellationToken = default) =>
        throw new NotImplementedException();
}
