/*
 * Marks valid ProcessItems as excluded in three passes over the same list, each pass touching only
 * items still valid. The first pass applies per-item rules chosen by naming convention: TosecRule
 * for TOSEC, NoIntroRule for the rest, and MameRule as well for the two MAME conventions. The
 * second pass runs OneGameOneRomSelector.MarkMultidiskSets and drops items left without
 * IsMultidiskComplete. The third groups the survivors into families and filters by language, then
 * by country, through the injected scoring service. Excluding only rewrites Status and
 * StatusReason; no item is removed from the list.
 */
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Drops what the user does not keep: the TOSEC (Exclude*), No-Intro/Redump (NoIntroExclude*) or
/// MAME (Mame*) rules by the item's convention, incomplete multi-disk sets, then the language and
/// country filters.
/// </summary>
public sealed class RomFilterService(IReleaseScoringService scoring) : IRomFilterService
{
    /// <summary>Excludes, with a <c>reason.*</c> StatusReason, each Valid item a rule drops.</summary>
    public void Apply(IReadOnlyList<ProcessItem> items, FilterConfig filters, DatCatalog? catalog,
        MameCategories? categories = null, MameRatings? ratings = null)
    {
        var s = filters.Settings;
        // Only Valid items are checked, so an earlier status such as an error or a prior exclusion
        // is never overwritten.
        foreach (var item in items.Where(i => i.Status == FileStatus.Valid))
        {
            if (Rule(item, s, catalog, categories, ratings) is { } reason)
                Exclude(item, reason);
        }

        // Collected again after the rule pass, so multi-disk marking sees only the survivors.
        var valid = items.Where(i => i.Status == FileStatus.Valid).ToList();
        OneGameOneRomSelector.MarkMultidiskSets(valid, s.SmartMultidiskGrouping);
        foreach (var item in valid.Where(i => !i.IsMultidiskComplete))
        {
            var convention = OneGameOneRomSelector.ConventionOf(item, s.NamingConvention);
            // TOSEC items follow CompleteMultidiskSetsOnly and MAME items are never dropped here.
            // Every other convention, software lists included, follows
            // NoIntroCompleteMultimediaSetsOnly.
            if (convention == NamingConvention.Tosec ? s.CompleteMultidiskSetsOnly
                : convention != NamingConvention.Mame && s.NoIntroCompleteMultimediaSetsOnly)
                Exclude(item, LocalizedMessage.Create("reason.incomplete_set"));
        }

        // The country pass runs after the language pass and regroups only items still valid. Its
        // fallback therefore looks only at releases that kept their language.
        if (s.FilterLanguages && s.PriorityLanguages.Count > 0)
            ByPriority(items, catalog, i => scoring.GetLanguagePriorityRank(i.Parsed, s.PriorityLanguages) is not null,
                s.FallbackUnmatchedLanguages, "reason.language");
        if (s.FilterCountries && s.PriorityCountries.Count > 0)
            ByPriority(items, catalog, i => scoring.GetCountryPriorityRank(i.Parsed, s.PriorityCountries) is not null,
                s.FallbackUnmatchedCountries, "reason.country");
    }

    // Drops the releases outside the priority list; with the fallback, a game none of whose
    // releases matches keeps them all (the 1G1R choice then picks among them).
    private static void ByPriority(IReadOnlyList<ProcessItem> items, DatCatalog? catalog, Func<ProcessItem, bool> matches,
        bool fallback, string key)
    {
        // Example with fallback on and English as the only priority language: a family whose
        // releases are all Japanese keeps them all, while a family with one English release keeps
        // just that one. With fallback off, both families lose every non-matching release.
        foreach (var family in items.Where(i => i.Status == FileStatus.Valid).GroupBy(i => OneGameOneRomSelector.FamilyKey(i, catalog)))
        {
            var releases = family.ToList();
            if (fallback && !releases.Any(matches))
                continue;
            foreach (var item in releases.Where(i => !matches(i)))
                Exclude(item, LocalizedMessage.Create(key));
        }
    }

    private static void Exclude(ProcessItem item, LocalizedMessage reason)
    {
        item.Status = FileStatus.Excluded;
        item.StatusReason = reason;
    }

    private static LocalizedMessage? Rule(ProcessItem item, SortSettings s, DatCatalog? catalog,
        MameCategories? categories, MameRatings? ratings)
    {
        var convention = OneGameOneRomSelector.ConventionOf(item, s.NamingConvention);
        // Every non-TOSEC convention, MAME included, runs NoIntroRule first. A returned key
        // becomes "reason." + key, and MameRule is consulted only when no key came back.
        var key = convention == NamingConvention.Tosec ? TosecRule(item.Parsed, s) : NoIntroRule(item.Parsed, s, convention);
        if (key is not null)
            return LocalizedMessage.Create("reason." + key);
        return convention is NamingConvention.Mame or NamingConvention.MameSoftwareList
            ? MameRule(item, s, convention, catalog, categories, ratings)
            : null;
    }

    private static bool IsModification(ParsedRomName p) => p.IsCracked || p.IsFixed || p.IsHack || p.IsModified || p.IsTrainer;

    /// <summary>
    /// Conditions are checked top to bottom and the first hit names the reason. An item that is
    /// both a bad dump and a translation is therefore reported as bad_dump.
    /// </summary>
    private static string? TosecRule(ParsedRomName p, SortSettings s) =>
        s.ExcludeBadDumps && p.IsBadDump ? "bad_dump"
        : s.ExcludeOverUnder && (p.IsOverdump || p.IsUnderdump) ? "over_under_dump"
        : s.ExcludeVirus && p.IsVirus ? "virus"
        : s.DumpsVerifiedOnly && !p.IsVerified ? "not_verified"
        : s.ExcludeModifications && IsModification(p) ? "modification"
        : s.ExcludeTranslations && p.IsTranslation ? "translation"
        : s.ExcludeAlternate && p.IsAlternate ? "alternate"
        : s.ExcludeDevVersions && p.IsDevVersion ? "dev_version"
        : s.ExcludeFreePd && (p.IsPublicDomain || p.IsFreeware) ? "free_pd"
        : s.ExcludeDemos && p.IsDemo ? "demo"
        : null;

    // MAME takes only the hack, pirate, development and demo rules of this section (its sets
    // have their own alternate rule); software lists take no dump, unlicensed or rerelease rule.
    private static string? NoIntroRule(ParsedRomName p, SortSettings s, NamingConvention convention)
    {
        // Example: a software-list item marked as a bad dump passes the bad-dump rule because disc
        // is false. A MAME set marked as a translation passes because mame is true.
        bool mame = convention == NamingConvention.Mame;
        bool disc = !mame && convention != NamingConvention.MameSoftwareList;
        return disc && s.NoIntroExcludeBadDumps && p.IsBadDump ? "bad_dump"
            : !mame && s.NoIntroExcludeAlternate && p.IsAlternate ? "alternate"
            : !mame && s.NoIntroExcludeTranslations && p.IsTranslation ? "translation"
            : s.NoIntroExcludeDevVersions && p.IsDevVersion ? "dev_version"
            : disc && s.NoIntroExcludeUnlicensed && p.IsUnlicensed ? "unlicensed"
            : s.NoIntroExcludePirate && p.IsPirate ? "pirate"
            : s.NoIntroExcludeDemos && p.IsDemo ? "demo"
            : s.NoIntroExcludeHack && IsModification(p) ? "hack"
            : disc && s.NoIntroExcludeRereleases && p.IsRerelease ? "rerelease"
            : null;
    }

    private static LocalizedMessage? MameRule(ProcessItem item, SortSettings s, NamingConvention convention,
        DatCatalog? catalog, MameCategories? categories, MameRatings? ratings)
    {
        static LocalizedMessage R(string rule) => LocalizedMessage.Create("reason." + rule);
        // This runs before the name lookup, so it applies even to an item with no set name.
        if (s.MameExcludeAlternateSets && item.Parsed.IsAlternate)
            return R("alternate_set");
        // With no usable name, every catalog, category and rating rule is skipped and the item is
        // kept.
        if ((item.DatGameName ?? item.Parsed.SetName) is not { Length: > 0 } name)
            return null;
        if (catalog?.FindGame(name) is { } g)
        {
            // All is true for an empty list, so a game with no ROM entries counts as having
            // nothing to dump.
            if (s.MameExcludeNothingToDump && g.Roms.All(r => r.Status == DatRomStatus.NoDump))
                return R("nothing_to_dump");
            if (s.MameExcludeBios && g.IsBios)
                return R("bios");
            // A game that is not runnable is treated as a device even when IsDevice is false.
            if (s.MameExcludeDevices && (g.IsDevice || !g.IsRunnable))
                return R("device");
            if (s.MameExcludeMechanical && g.IsMechanical)
                return R("mechanical");
            // The reason carries the driver status's name as its parameter.
            if (!KeepsDriver(g, s))
                return LocalizedMessage.Create("reason.driver_status", ("status", g.DriverStatus.ToString()));
            if (s.MameExcludeRequiresArtwork && g.RequiresArtwork)
                return R("artwork");
            if (s.MameExcludeUnemulatedSound && g.UnemulatedFeatures.HasFlag(MameFeatures.Sound))
                return R("unemulated_sound");
            if (g.Cabinet is { } c)
            {
                // An unknown orientation passes either requirement.
                if ((s.MameOrientation, c.Orientation) is (MameOrientationRequirement.Horizontal, MameOrientation.Vertical)
                    or (MameOrientationRequirement.Vertical, MameOrientation.Horizontal))
                    return R("orientation");
                if (s.MameExcludeVector && c.ScreenType == MameScreenType.Vector)
                    return R("vector");
                if (s.MameExcludeLcd && c.ScreenType == MameScreenType.Lcd)
                    return R("lcd");
                // Zero turns the check off. Otherwise, with a minimum of 2, a one-player cabinet
                // is dropped.
                if (s.MameMinimumPlayers > 0 && c.Players < s.MameMinimumPlayers)
                    return R("players");
                // Zero turns the check off. Otherwise, with a maximum of 4, a six-button cabinet
                // is dropped.
                if (s.MameMaximumButtons > 0 && c.Buttons > s.MameMaximumButtons)
                    return R("buttons");
                // Any overlap between the cabinet's control flags and the excluded set drops the
                // game, even when it also has allowed controls.
                if ((c.Controls & s.MameExcludedControls) != 0)
                    return R("controls");
            }
        }

        // catver.ini and ratings files name arcade sets, not software-list entries.
        if (convention != NamingConvention.Mame)
            return null;
        // Example: an excluded-genre entry "Shooter / Flying" matches a game whose main category
        // is Shooter and whose genre is Flying. The reason quotes the first matching entry as the
        // user wrote it.
        if (categories?.Find(name) is { } cat)
        {
            // A genre entry may name the main category, the genre, or both as "Main / Genre".
            if (s.MameExcludedGenres.FirstOrDefault(x => x.Equals(cat.MainCategory, StringComparison.OrdinalIgnoreCase)
                    || x.Equals(cat.Genre, StringComparison.OrdinalIgnoreCase)
                    || x.Equals(cat.MainCategory + " / " + cat.Genre, StringComparison.OrdinalIgnoreCase)) is { } genre)
                return LocalizedMessage.Create("reason.genre", ("genre", genre));
            if (s.MameExcludeMature && cat.IsMature)
                return R("mature");
            // IsArcade is compared with false, so a game whose arcade flag is unknown (null) still
            // passes.
            if (s.MameArcadeOnly && cat.IsArcade == false)
                return R("not_arcade");
        }
        if (ratings is not null)
        {
            var rating = ratings.Find(name);
            if (rating is null && s.MameExcludeUnrated)
                return R("unrated");
            // A missing rating makes this comparison false, so without MameExcludeUnrated an
            // unrated set passes the minimum.
            if (rating < s.MameMinimumRating)
                return LocalizedMessage.Create("reason.rating", ("rating", rating), ("minimum", s.MameMinimumRating));
        }
        return null;
    }

    // A status the user unticked is still kept, with MameKeepPlayable, when the machine's core
    // emulation is good; an unknown status is kept.
    private static bool KeepsDriver(DatGame g, SortSettings s)
    {
        // Any other driver status, unknown included, maps to None, which the return line always
        // keeps.
        var flag = g.DriverStatus switch
        {
            MameDriverStatus.Good => MameDriverStatuses.Good,
            MameDriverStatus.Imperfect => MameDriverStatuses.Imperfect,
            MameDriverStatus.Preliminary => MameDriverStatuses.Preliminary,
            _ => MameDriverStatuses.None,
        };
        // Example: an Imperfect driver with only Good ticked is dropped, unless MameKeepPlayable
        // is on and the emulation status is Good.
        return flag == MameDriverStatuses.None || s.MameDriverStatuses.HasFlag(flag)
            || (s.MameKeepPlayable && g.EmulationStatus == MameDriverStatus.Good);
    }
}
