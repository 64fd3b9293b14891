using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Lists a run's source files, zip members and CHDs as <see cref="ScanEntry"/> records.</summary>
public sealed class RomScanner(IChecksumService checksums, ICrcCacheService cache)
{
    /// <summary>
    /// Every file under SourceDir (and the .chd files under ChdDir), zip members expanded, in path order.
    /// A run starts here, so this loads the checksum caches; <see cref="RomIdentifier"/> saves them.
    /// </summary>
    public async Task<IReadOnlyList<ScanEntry>> ScanAsync(SortConfig config, CancellationToken cancellationToken = default)
    {
        await cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        return await Task.Run(() => Scan(config, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private List<ScanEntry> Scan(SortConfig config, CancellationToken cancellationToken)
    {
        // Unreadable folders are skipped; hidden files are kept.
        var options = new EnumerationOptions { RecurseSubdirectories = config.Recursive, AttributesToSkip = 0 };
        var paths = new SortedSet<string>(
            Directory.EnumerateFiles(config.SourceDir, "*", options).Select(Path.GetFullPath), StringComparer.Ordinal);
        // A ChdDir inside SourceDir adds nothing twice: the set drops the repeats.
        if (!string.IsNullOrEmpty(config.ChdDir) && Directory.Exists(config.ChdDir))
            paths.UnionWith(Directory.EnumerateFiles(config.ChdDir, "*.chd", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive })
                .Select(Path.GetFullPath));

        var entries = new List<ScanEntry>();
        foreach (var path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var members = config.ScanArchives && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? cache.Headers.GetArchiveMembers(path, checksums)
                : [];
            if (members.Count == 0)
            {
                // Plain files, and zips that are empty or unreadable (they are hashed whole).
                entries.Add(new ScanEntry(path, new FileInfo(path).Length));
                continue;
            }
            var inZip = members.Select(m => new ScanEntry(path, m.Size, $"{path}/{m.MemberName}", m.MemberName,
                string.IsNullOrEmpty(m.Crc32) ? null : m.Crc32)).ToList();
            entries.AddRange(inZip.Select(e => e with { RelatedEntries = inZip.Where(s => !ReferenceEquals(s, e)).ToList() }));
        }
        return entries;
    }
}
