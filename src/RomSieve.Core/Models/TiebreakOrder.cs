namespace RomSieve.Core.Models;

/// <summary>
/// The tiebreak criteria a convention's resolver evaluates, in priority order — the single home for
/// both each convention's canonical order (the evaluation order its binding resolver uses) and a
/// user's customization.
/// </summary>
public static partial class TiebreakOrder
{
    /// <summary>Every naming convention in UI order — the single source of truth, so a new convention appears everywhere.</summary>
    public static IReadOnlyList<NamingConvention> Conventions { get; } =
    [
        NamingConvention.Tosec, NamingConvention.NoIntro, NamingConvention.Redump,
        NamingConvention.Mame, NamingConvention.MameSoftwareList,
    ];

    /// <summary>
    /// The convention whose canonical order applies — a convention without an order of its own falls
    /// back to TOSEC's.
    /// </summary>
    public static NamingConvention OrderConventionOf(NamingConvention convention) => convention switch
    {
        NamingConvention.NoIntro or NamingConvention.Redump or NamingConvention.Mame or NamingConvention.MameSoftwareList => convention,
        _ => NamingConvention.Tosec,
    };

    /// <summary>Each convention's evaluation order <em>is</em> the default.</summary>
    public static IReadOnlyList<TiebreakCriterion> CriteriaOf(NamingConvention convention) =>
        OrderConventionOf(convention) switch
        {
            NamingConvention.NoIntro => NoIntroOrder,
            NamingConvention.Redump => RedumpOrder,
            NamingConvention.Mame => MameOrder,
            NamingConvention.MameSoftwareList => SoftwareListOrder,
            _ => TosecOrder,
        };

    /// <summary>
    /// A convention's effective pick order for a region mode — exactly its <see cref="CriteriaOf"/>
    /// evaluation order, so <i>the</i> order runs unchanged under <c>LanguageFirst</c>. Only
    /// <c>CountryFirst</c> reshapes it, moving <c>CountryRank</c> to the front; MAME's order stays put.
    /// </summary>
    public static IReadOnlyList<TiebreakCriterion> Default(
        NamingConvention convention,
        RegionPriorityMode mode = RegionPriorityMode.LanguageFirst)
    {
        // Conventions with no order of their own resolve to TOSEC's list here, through
        // OrderConventionOf.
        IReadOnlyList<TiebreakCriterion> canonical = CriteriaOf(convention);
        // CountryFirst moves CountryRank to the very front, not just ahead of LanguageRank. For
        // TOSEC that gives CountryRank, LanguageRank, CompleteMultidiskSet, and so on, with every
        // other criterion keeping its relative order. MAME is exempt, so its default under either
        // mode keeps LanguageRank at index 4, ahead of CountryRank at 5.
        return mode == RegionPriorityMode.CountryFirst && OrderConventionOf(convention) != NamingConvention.Mame
            ? [TiebreakCriterion.CountryRank, .. canonical.Where(c => c != TiebreakCriterion.CountryRank)]
            : canonical;
    }

    /// <summary>Normalizes an order against the convention's default for the region mode.</summary>
    public static IReadOnlyList<TiebreakCriterion> Normalize(
        IEnumerable<TiebreakCriterion> order, NamingConvention convention,
        RegionPriorityMode mode = RegionPriorityMode.LanguageFirst) =>
        Normalize(order, Default(convention, mode));

    /// <summary>
    /// Keeps the order's criteria that the default holds, once each and in the order given, then
    /// appends the default's missing ones in the default's order.
    /// </summary>
    public static IReadOnlyList<TiebreakCriterion> Normalize(
        IEnumerable<TiebreakCriterion> order, IReadOnlyList<TiebreakCriterion> defaultOrder)
    {
        var kept = order.Where(defaultOrder.Contains).Distinct().ToList();
        kept.AddRange(defaultOrder.Where(c => !kept.Contains(c)));
        return kept;
    }

    /// <summary>The region mode an order implies: <c>CountryFirst</c> when CountryRank comes before LanguageRank.</summary>
    public static RegionPriorityMode ImpliedRegionMode(IReadOnlyList<TiebreakCriterion> order)
    {
        // An absent criterion gives -1. If either one is missing, the order counts as
        // LanguageFirst.
        int country = order.IndexOf(TiebreakCriterion.CountryRank);
        int language = order.IndexOf(TiebreakCriterion.LanguageRank);
        // Equal indices cannot occur for two different criteria, so only a strict "country
        // earlier" yields CountryFirst.
        return country >= 0 && language >= 0 && country < language
            ? RegionPriorityMode.CountryFirst
            : RegionPriorityMode.LanguageFirst;
    }

    /// <summary>
    /// The mode names which of CountryRank/LanguageRank is earlier, so applying a mode reorders that
    /// pair inside whatever order is current. Everything else is left exactly as customised; the pair
    /// is found wherever it sits.
    /// </summary>
    public static IReadOnlyList<TiebreakCriterion> ApplyRegionMode(
        IReadOnlyList<TiebreakCriterion> order, NamingConvention convention, RegionPriorityMode mode)
    {
        // The order is normalised against the requested mode's default before its implied mode is
        // checked, so the comparison sees the normalised list rather than the raw input.
        IReadOnlyList<TiebreakCriterion> normalized = Normalize(order, convention, mode);
        if (ImpliedRegionMode(normalized) == mode)
        {
            return normalized; // already consistent — the common case
        }

        // If the order was exactly the other mode's canonical default, return this mode's canonical
        // default rather than swapping the pair.
        RegionPriorityMode otherMode = mode == RegionPriorityMode.CountryFirst
            ? RegionPriorityMode.LanguageFirst
            : RegionPriorityMode.CountryFirst;
        // A plain pair swap on a canonical default would scatter the pair. In TOSEC's
        // LanguageFirst default, swapping would leave CountryRank at 0 and LanguageRank at 5.
        // Returning this mode's default keeps them adjacent at 0 and 1 instead.
        if (normalized.SequenceEqual(Default(convention, otherMode)))
        {
            // For MAME both defaults are the same list, so a CountryFirst request on its default
            // lands here and returns the unchanged order. ImpliedRegionMode still reports
            // LanguageFirst for it.
            return Default(convention, mode);
        }

        // Only the two region criteria swap positions; every other entry keeps its index, so a
        // user's customised order survives a mode change.
        List<TiebreakCriterion> reordered = normalized.ToList();
        // Both lookups find the first occurrence only.
        int language = reordered.IndexOf(TiebreakCriterion.LanguageRank);
        int country = reordered.IndexOf(TiebreakCriterion.CountryRank);
        (reordered[language], reordered[country]) = (reordered[country], reordered[language]);
        return reordered;
    }

    /// <summary>
    /// IReadOnlyList has no IndexOf of its own, so this private extension supplies one for the mode
    /// checks. It returns the first matching position, or -1 when the criterion is absent.
    /// </summary>
    private static int IndexOf(this IReadOnlyList<TiebreakCriterion> order, TiebreakCriterion criterion)
    {
        for (int i = 0; i < order.Count; i++)
        {
            if (order[i] == criterion)
            {
                return i;
            }
        }

        return -1;
    }

    // TOSEC puts LanguageRank ahead of CompleteMultidiskSet and the Amiga chipset; country precedes
    // VideoStandard.
    private static readonly TiebreakCriterion[] TosecOrder =
    [
        TiebreakCriterion.LanguageRank,
        TiebreakCriterion.CompleteMultidiskSet,
        TiebreakCriterion.AmigaChipset,
        TiebreakCriterion.GoodDump,
        TiebreakCriterion.OriginalRelease,
        TiebreakCriterion.CountryRank,
        TiebreakCriterion.VideoStandard,
        TiebreakCriterion.PreferredMediaType,
        TiebreakCriterion.MediaFidelity,
        TiebreakCriterion.LanguageCount,
        TiebreakCriterion.RegionAffinity,
        TiebreakCriterion.Version,
        TiebreakCriterion.Revision,
        TiebreakCriterion.Date,
        TiebreakCriterion.Completeness,
    ];

    // No-Intro omits CompleteMultidiskSet, the Amiga chipset, and MediaFidelity, and puts Revision
    // after Version.
    private static readonly TiebreakCriterion[] NoIntroOrder =
    [
        TiebreakCriterion.LanguageRank,
        TiebreakCriterion.GoodDump,
        TiebreakCriterion.OriginalRelease,
        TiebreakCriterion.CountryRank,
        TiebreakCriterion.VideoStandard,
        TiebreakCriterion.LanguageCount,
        TiebreakCriterion.RegionAffinity,
        TiebreakCriterion.Version,
        TiebreakCriterion.Revision,
        TiebreakCriterion.ParentClone,
    ];

    // Redump has no Amiga chipset, GoodDump or PreferredMediaType step; Completeness precedes
    // ParentClone.
    private static readonly TiebreakCriterion[] RedumpOrder =
    [
        TiebreakCriterion.LanguageRank,
        TiebreakCriterion.CompleteMultidiskSet,
        TiebreakCriterion.OriginalRelease,
        TiebreakCriterion.CountryRank,
        TiebreakCriterion.VideoStandard,
        TiebreakCriterion.MediaFidelity,
        TiebreakCriterion.LanguageCount,
        TiebreakCriterion.RegionAffinity,
        TiebreakCriterion.Version,
        TiebreakCriterion.Revision,        // Redump groups Revision after Version.
        TiebreakCriterion.Completeness,
        TiebreakCriterion.ParentClone,
    ];

    // MAME: complete set → original release → driver status → parent/clone ahead of the region ranks.
    private static readonly TiebreakCriterion[] MameOrder =
    [
        TiebreakCriterion.CompleteMultidiskSet,
        TiebreakCriterion.OriginalRelease,
        TiebreakCriterion.DriverStatus,
        TiebreakCriterion.ParentClone,
        TiebreakCriterion.LanguageRank,
        TiebreakCriterion.CountryRank,
        TiebreakCriterion.Version,
        TiebreakCriterion.Revision,
        TiebreakCriterion.Date,
        TiebreakCriterion.RegionAffinity,
    ];

    // Software lists: Language → Region → Version → Revision.
    private static readonly TiebreakCriterion[] SoftwareListOrder =
    [
        TiebreakCriterion.LanguageRank,
        TiebreakCriterion.CompleteMultidiskSet,
        TiebreakCriterion.OriginalRelease,
        TiebreakCriterion.DriverStatus,
        TiebreakCriterion.CountryRank,
        TiebreakCriterion.VideoStandard,
        TiebreakCriterion.LanguageCount,
        TiebreakCriterion.RegionAffinity,
        TiebreakCriterion.Version,
        TiebreakCriterion.Revision,
        TiebreakCriterion.Date,
        TiebreakCriterion.ParentClone,
    ];
}
