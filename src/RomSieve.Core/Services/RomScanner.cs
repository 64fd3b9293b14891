using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Lists a run's source files, zip members and CHDs as <see cref="ScanEntry"/> records.</summary>
public sealed class RomScanner(IChecksumService checksums, ICrcCacheService cache)
{
    /// <summary>
    /// Every file under SourceDir (and the .chd files under ChdDir), zip members expanded, in path order.
    /// In a MAME run a set's zip (named after a DAT game) stays one entry, its members as RelatedEntries.
    /// A run starts here, so this loads the checksum caches; <see cref="RomIdentifier"/> saves them.
    /// </summary>
    public async Task<IReadOnlyList<ScanEntry>> ScanAsync(SortConfig config, DatCatalog? catalog = null, CancellationToken cancellationToken = default)
    {
        await cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        return await Task.Run(() => Scan(config, catalog, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    private List<ScanEntry> Scan(SortConfig config, DatCatalog? catalog, CancellationToken cancellationToken)
    {
        var mame = catalog is not null && RomNameParser.ConventionFor(config, catalog) is NamingConvention.Mame or NamingConvention.MameSoftwareList;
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
            var zip = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
            var isSet = zip && mame && catalog!.FindGame(Path.GetFileNameWithoutExtension(path)) is not null;
            var members = zip && (config.ScanArchives || isSet)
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
            if (isSet)
            {
                entries.Add(new ScanEntry(path, new FileInfo(path).Length, RelatedEntries: inZip));
                continue;
            }
            entries.AddRange(inZip.Select(e => e with { RelatedEntries = inZip.Where(s => !ReferenceEquals(s, e)).ToList() }));
        }
        return entries;
    }
}
