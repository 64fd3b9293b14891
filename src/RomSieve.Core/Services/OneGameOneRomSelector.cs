using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Keeps one release per game (1G1R) by the convention's tie-break order.</summary>
public sealed partial class OneGameOneRomSelector(IReleaseScoringService scoring)
{
    // A disc's "(Track N)" is part of that disc, as the disk label is part of one set.
    [GeneratedRegex(@"\s*\((?:Disk|Disc|Tape|Side|Part|Track)\s[^()]*\)", RegexOptions.IgnoreCase)]
    private static partial Regex DiskLabel();

    [GeneratedRegex(@"^(.*),\s*(The|An|A|Der|Die|Das|Le|La|Les|El|Los|Las|Il|De|Het)$", RegexOptions.IgnoreCase)]
    private static partial Regex TrailingArticle();

    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NonAlphanumeric();

    /// <summary>
    /// Groups the Valid items into families (DAT parent/clone, else title) and picks each winner;
    /// losers become Excluded with EliminatedBy, WinnerReference and EliminationDetail set.
    /// </summary>
    public void Select(IReadOnlyList<ProcessItem> items, SortConfig config, DatCatalog? catalog)
    {
        var settings = config.Filters.Settings;
        // A pinned release is forced in, as SelectFamily does in the preview, even one a filter had dropped.
        foreach (var pinned in items.Where(i => config.Filters.PinnedItemKeys.Contains(SortSelection.GetItemKey(i))))
            (pinned.Status, pinned.StatusReason) = (FileStatus.Valid, null);
        var valid = items.Where(i => i.Status == FileStatus.Valid).ToList();
        MarkMultidiskSets(valid, settings.SmartMultidiskGrouping);
        if (settings.OneGameOneRom)
        {
            foreach (var family in valid.GroupBy(i => FamilyKey(i, catalog)))
                Choose(family.ToList(), config, catalog,
                    family.FirstOrDefault(i => config.Filters.PinnedItemKeys.Contains(SortSelection.GetItemKey(i))));
        }
        ApplyBudget(items, config);
    }

    /// <summary>Re-runs the choice for one family; a winner the user pinned stays the winner.</summary>
    public void SelectFamily(IList<ProcessItem> family, SortConfig config, DatCatalog? catalog, ProcessItem? pinned = null)
    {
        foreach (var item in family)
        {
            // Only the choice's own losers come back; what a filter dropped stays dropped.
            if (item.Status == FileStatus.Excluded && item.WinnerReference is not null)
            {
                item.Status = FileStatus.Valid;
                item.StatusReason = null;
            }
            item.Is1G1RWinner = false;
            item.WinnerReference = null;
            item.EliminatedBy = TiebreakCriterion.None;
            item.EliminationDetail = null;
        }
        if (pinned is not null)
        {
            // A pinned release is forced in, even one a filter had dropped.
            pinned.Status = FileStatus.Valid;
            pinned.StatusReason = null;
        }
        var valid = family.Where(i => i.Status == FileStatus.Valid).ToList();
        MarkMultidiskSets(valid, config.Filters.Settings.SmartMultidiskGrouping);
        if (config.Filters.Settings.OneGameOneRom && valid.Count > 0)
            Choose(valid, config, catalog, pinned);
    }

    private void Choose(List<ProcessItem> family, SortConfig config, DatCatalog? catalog, ProcessItem? pinned)
    {
        var settings = config.Filters.Settings;
        // A multi-disk set competes as one unit.
        var units = family.GroupBy(i => SetKey(i, settings.SmartMultidiskGrouping)).Select(g => OneCopyPerDisk(g.ToList())).ToList();
        var eliminated = new List<(List<ProcessItem> Unit, TiebreakCriterion By)>();
        var remaining = units;
        if (pinned is not null)
        {
            remaining = units.Where(u => u.Contains(pinned)).ToList();
            eliminated.AddRange(units.Except(remaining).Select(u => (u, TiebreakCriterion.None)));
        }
        foreach (var criterion in config.Filters.TiebreakOrderFor(ConventionOf(family[0], config.NamingConvention)))
        {
            if (remaining.Count < 2)
                break;
            var keys = remaining.Select(u => Key(criterion, u, settings, catalog)).ToList();
            var best = keys.Aggregate((a, b) => Compare(a, b) >= 0 ? a : b);
            eliminated.AddRange(remaining.Where((_, i) => Compare(keys[i], best) < 0).Select(u => (u, criterion)));
            remaining = remaining.Where((_, i) => Compare(keys[i], best) == 0).ToList();
        }
        // Every criterion tied: the name decides, so that each run picks the same release.
        remaining = [.. remaining.OrderBy(u => NameOf(u[0]), StringComparer.OrdinalIgnoreCase)];
        eliminated.AddRange(remaining.Skip(1).Select(u => (u, TiebreakCriterion.Name)));
        var winner = NameOf(remaining[0][0]);
        foreach (var item in remaining[0])
            item.Is1G1RWinner = true;
        foreach (var (unit, by) in eliminated)
        {
            foreach (var item in unit)
                Lose(item, by, winner);
        }
    }

    // Under smart grouping two copies of one disk can meet in a set: the cleaner one stays.
    private List<ProcessItem> OneCopyPerDisk(List<ProcessItem> set)
    {
        if (set.Count < 2)
            return set;
        var kept = new List<ProcessItem>();
        foreach (var disk in set.GroupBy(i => (object?)i.Parsed.DiskNumber ?? i))
        {
            // The files of one DAT game, else of one name beside each other (a disc's cue and
            // tracks), are one copy of the disk.
            var copies = disk.GroupBy(i => i.DatGameName ?? DiskLabel().Replace(Path.ChangeExtension(SortSelection.GetItemKey(i), null), string.Empty)).Select(g => g.ToList())
                .OrderByDescending(c => scoring.GetReleaseCleanlinessScore(c[0].Parsed))
                .ThenBy(c => NameOf(c[0]), StringComparer.OrdinalIgnoreCase).ToList();
            kept.AddRange(copies[0]);
            int best = scoring.GetReleaseCleanlinessScore(copies[0][0].Parsed);
            foreach (var copy in copies.Skip(1).SelectMany(c => c))
                Lose(copy, scoring.GetReleaseCleanlinessScore(copy.Parsed) < best ? TiebreakCriterion.GoodDump : TiebreakCriterion.Name, NameOf(copies[0][0]));
        }
        return [.. kept.OrderBy(i => i.Parsed.DiskNumber)];
    }

    private static void Lose(ProcessItem item, TiebreakCriterion by, string winner)
    {
        var detail = by == TiebreakCriterion.None
            ? LocalizedMessage.Create("reason.1g1r_pinned", ("winner", winner))
            : LocalizedMessage.Create("reason.1g1r_lost", ("criterion", LocalizedMessage.Create("tiebreak." + by.ToConfigString())), ("winner", winner));
        item.Status = FileStatus.Excluded;
        item.StatusReason = detail;
        item.Is1G1RWinner = false;
        item.EliminatedBy = by;
        item.WinnerReference = winner;
        item.EliminationDetail = detail;
    }

    // A unit's value for a criterion, compared element by element; higher is better.
    private int[] Key(TiebreakCriterion criterion, List<ProcessItem> unit, SortSettings s, DatCatalog? catalog)
    {
        var first = unit[0];
        var p = first.Parsed;
        return criterion switch
        {
            TiebreakCriterion.LanguageRank => [Rank(scoring.GetLanguagePriorityRank(p, s.PriorityLanguages))],
            TiebreakCriterion.CountryRank => [Rank(scoring.GetCountryPriorityRank(p, s.PriorityCountries))],
            TiebreakCriterion.CompleteMultidiskSet => [unit.All(i => i.IsMultidiskComplete && i.MameSet?.IsComplete != false) ? 1 : 0],
            // Only an AGA target prefers AGA releases (see TiebreakApplicability).
            TiebreakCriterion.AmigaChipset => [s.AmigaTarget == AmigaTarget.Aga && p.AmigaChipset is AmigaChipset.Aga or AmigaChipset.OcsAga or AmigaChipset.EcsAga ? 1 : 0],
            TiebreakCriterion.GoodDump => [unit.Min(i => scoring.GetDumpQualityRank(i.Parsed))],
            // IgnoreModificationsInPriority: a crack, fix or hack does not count against a release.
            TiebreakCriterion.OriginalRelease => [unit.Min(i => s.IgnoreModificationsInPriority
                ? (i.Parsed.IsRerelease || i.Parsed.IsPirate ? 0 : 1)
                : scoring.GetOriginalReleaseScore(i.Parsed))],
            TiebreakCriterion.DriverStatus => [Game(first, catalog)?.DriverStatus switch
            {
                MameDriverStatus.Good => 3, MameDriverStatus.Imperfect => 2, MameDriverStatus.Preliminary => 1, _ => 0,
            }],
            TiebreakCriterion.VideoStandard => [s.PreferredVideo != VideoPreference.None
                && scoring.GetEffectiveVideo(p).Equals(s.PreferredVideo.ToString(), StringComparison.OrdinalIgnoreCase) ? 1 : 0],
            TiebreakCriterion.PreferredMediaType => [s.PreferredMediaType != MediaPreference.None
                && MediaCategory(first) == s.PreferredMediaType.ToString().ToLowerInvariant() ? 1 : 0],
            TiebreakCriterion.MediaFidelity => [scoring.GetMediaFormatFidelityScore(NameOf(first), p)],
            TiebreakCriterion.LanguageCount => [LanguageCount(p, s.PreferMonolingual)],
            TiebreakCriterion.RegionAffinity => [scoring.GetRegionLanguageAffinity(p, s.PriorityLanguages, scoring.GetLanguagePriorityRank(p, s.PriorityLanguages))],
            TiebreakCriterion.Version => scoring.ParseVersionTuple(p.Version),
            TiebreakCriterion.Revision => scoring.ParseRevisionTuple(p),
            TiebreakCriterion.Date => DateKey(p.Date),
            // More of the set's disks present, then fewer files missing from the MAME set.
            TiebreakCriterion.Completeness => [unit.Count - (p.DiskTotal ?? unit.Count), -(first.MameSet is { } m ? m.MissingRoms + m.MissingDisks : 0)],
            TiebreakCriterion.ParentClone => [catalog is not null && first.DatGameName is { } n && ParentOf(catalog, n) is null ? 1 : 0],
            _ => [],
        };
    }

    private static int Rank(int? rank) => rank is int r ? -r : int.MinValue;

    private int LanguageCount(ParsedRomName p, bool preferMonolingual)
    {
        int n = Math.Max(1, scoring.GetEffectiveLanguages(p).Count);
        return preferMonolingual ? -n : n;
    }

    private int[] DateKey(string date)
    {
        var (year, month, day) = scoring.ParseDateTuple(date);
        return [year, month, day];
    }

    // The extension's category, else the name's media type ("Disk", "Tape") for archives.
    private string MediaCategory(ProcessItem item)
    {
        var category = scoring.GetMediaCategory(NameOf(item));
        return category.Length > 0 ? category : item.Parsed.MediaType.ToLowerInvariant() switch
        {
            "disk" => "floppy", "tape" => "tape", "disc" or "cd" => "cd", _ => string.Empty,
        };
    }

    private static int Compare(int[] a, int[] b)
    {
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x.CompareTo(y);
        }
        return 0;
    }

    // Kept MAME sets fill the budget in name order; a set that no longer fits is flagged, a
    // smaller one after it may still fit.
    private static void ApplyBudget(IReadOnlyList<ProcessItem> items, SortConfig config)
    {
        double gb = config.Filters.Settings.MameSizeBudgetGb;
        if (gb <= 0)
            return;
        long budget = (long)(gb * 1024 * 1024 * 1024), used = 0;
        foreach (var item in items
            .Where(i => i.Status == FileStatus.Valid && ConventionOf(i, config.NamingConvention) is NamingConvention.Mame or NamingConvention.MameSoftwareList)
            .OrderBy(NameOf, StringComparer.OrdinalIgnoreCase))
        {
            item.IsOutsideBudget = used + item.FileSize > budget;
            if (!item.IsOutsideBudget)
                used += item.FileSize;
        }
    }

    private static DatGame? Game(ProcessItem item, DatCatalog? catalog) =>
        catalog is not null && (item.DatGameName ?? item.Parsed.SetName) is { } name ? catalog.FindGame(name) : null;

    internal static string NameOf(ProcessItem item) => item.Parsed.FileName.Length > 0 ? item.Parsed.FileName : item.DisplayName;

    /// <summary>The convention whose rules and order apply to the item: its parse's, else the run's.</summary>
    internal static NamingConvention ConventionOf(ProcessItem item, NamingConvention run) =>
        TiebreakOrder.OrderConventionOf(item.Parsed.Convention != NamingConvention.Auto ? item.Parsed.Convention : run);

    /// <summary>The DAT parent when the DAT has clone relations, else the system and normalised title.</summary>
    internal static string FamilyKey(ProcessItem item, DatCatalog? catalog)
    {
        // The disc label is dropped so that the discs of one release (separate DAT games) share a family.
        if (catalog is not null && item.DatGameName is { Length: > 0 } name
            && TiebreakApplicability.GetCloneRelations(catalog) == DatCloneRelations.Present)
            return "dat:" + DiskLabel().Replace(ParentOf(catalog, name) ?? name, string.Empty).ToLowerInvariant();
        var p = item.Parsed;
        var title = (p.Title.Length > 0 ? p.Title : Path.GetFileNameWithoutExtension(NameOf(item))).Trim();
        // "Amazing World, The" and "The Amazing World" are one title.
        if (TrailingArticle().Match(title) is { Success: true } m)
            title = m.Groups[2].Value + " " + m.Groups[1].Value;
        return "title:" + p.System.ToLowerInvariant() + "|" + NonAlphanumeric().Replace(title.ToLowerInvariant(), string.Empty);
    }

    /// <summary>What the disks of one set share: the name without its disk label (smart: the release's fields, flags aside).</summary>
    internal static string SetKey(ProcessItem item, bool smart)
    {
        var p = item.Parsed;
        // The files of one DAT game (a MAME set's ROMs and CHD, a disc's tracks) are one release,
        // and the DAT games of one set's discs are one set.
        if (item.DatGameName is { } game)
            return "dat:" + (item.IsMultiMedia ? DiskLabel().Replace(game, string.Empty) : game).ToLowerInvariant();
        if (!item.IsMultiMedia)
            return DiscFormat(p.Extension) == ".disc"
                ? DiskLabel().Replace(Path.ChangeExtension(SortSelection.GetItemKey(item), ".disc"), string.Empty)
                : item.SourcePath + "|" + item.ArchiveMember;
        // Smart grouping ignores per-disk flags ([cr], [a] …), so disks cracked or dumped
        // separately still make one set.
        return (smart
            ? string.Join("|", p.System, p.Title, p.Version, p.Revision, p.Date, p.Publisher, string.Join(",", p.Countries),
                string.Join(",", p.Languages), p.Video, p.DevStatus, p.DiskTotal, DiscFormat(p.Extension))
            : DiskLabel().Replace(Path.ChangeExtension(NameOf(item), DiscFormat(Path.GetExtension(NameOf(item)))), string.Empty)).ToLowerInvariant();
    }

    // A disc's sheet (cue, gdi, ccd) and its track images are one format, so they make one set.
    private static string DiscFormat(string extension) =>
        extension.ToLowerInvariant() is ".cue" or ".gdi" or ".ccd" or ".bin" or ".img" or ".raw" or ".sub" ? ".disc" : extension;

    /// <summary>Sets IsMultidiskComplete on each multi-disk item: false when a disk of its set is missing.</summary>
    internal static void MarkMultidiskSets(IEnumerable<ProcessItem> items, bool smart)
    {
        foreach (var set in items.Where(i => i.IsMultiMedia).GroupBy(i => SetKey(i, smart)))
        {
            var present = set.Select(i => i.Parsed.DiskNumber ?? 0).ToHashSet();
            // Without an "of n" total the highest disk number stands for it.
            int total = set.Max(i => i.Parsed.DiskTotal ?? i.Parsed.DiskNumber ?? 0);
            bool complete = Enumerable.Range(1, total).All(present.Contains);
            foreach (var item in set)
                item.IsMultidiskComplete = complete;
        }
    }

    private static string? ParentOf(DatCatalog catalog, string name)
    {
        if (catalog.CloneToParent.TryGetValue(name, out var parent))
            return parent;
        foreach (var list in catalog.SoftwareLists?.Values ?? Enumerable.Empty<DatCatalog>())
        {
            if (list.CloneToParent.TryGetValue(name, out parent))
                return parent;
        }
        return null;
    }
}
