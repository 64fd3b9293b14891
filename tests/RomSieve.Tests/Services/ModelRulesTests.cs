/*
 * Covers three rule helpers. MameCategoryFile reads both the legacy catver layout and the folder
 * layout into per-machine categories. TiebreakOrder builds, normalises and re-orders tiebreak
 * criteria for a naming convention and a region priority mode. SemanticVersion cleans release tags
 * and decides which of two versions is newer.
 */
using RomSieve.Core.Models;
using RomSieve.Core.Services;
using C = RomSieve.Core.Models.TiebreakCriterion;

namespace RomSieve.Tests.Services;

public class MameCategoryFileTests
{
    [Fact]
    public void Legacy_catver_layout_keeps_the_first_entry()
    {
        // In the legacy layout, only the Category section holds name=category lines. A repeated
        // name keeps its first entry, a trailing Mature mark sets the flag, and the arcade flag
        // stays null.
        var categories = MameCategoryFile.Parse(new StringReader("""
            [FOLDER_SETTINGS]
            RootFolderIcon mame
            [Category]
            1941=Shooter / Flying Vertical * Mature *
            1941=Puzzle
            pacman=Maze
            """));
        Assert.Equal(2, categories.Count);
        Assert.Equal(new MameCategory("Shooter", "Flying Vertical", true, null), categories.Find("1941"));
        // Lookup ignores case: "PACMAN" finds the "pacman" entry.
        Assert.Equal("Maze", categories.Find("PACMAN")?.MainCategory);
    }

    [Fact]
    public void Folder_layout_reads_sections_as_categories_and_arcade_marks_the_rest()
    {
        // In the folder layout, each section header is a category and the lines under it are
        // machine names. An "Arcade:" prefix sets IsArcade to true, while other sections get
        // false. The second 1941 entry is ignored.
        var categories = MameCategoryFile.Parse(new StringReader("""
            [ROOT_FOLDER]
            [Arcade: Shooter / Vertical]
            1941
            [Computer / Home System]
            c64
            [Arcade: Puzzle]
            1941
            """));
        Assert.Equal(new MameCategory("Shooter", "Vertical", false, true), categories.Find("1941"));
        Assert.Equal(false, categories.Find("c64")?.IsArcade);
        Assert.Null(categories.Find("missing"));
    }

    [Fact]
    public void Mature_mark_in_front_leaves_no_separator_in_the_main_category()
    {
        // A leading Mature mark is removed together with its separator, so the main category is
        // "Shooter" and not an empty or slash-prefixed string.
        Assert.Equal(new MameCategory("Shooter", "Vertical", true, null), MameCategoryFile.ParseCategory("* Mature * / Shooter / Vertical"));
        Assert.Equal(new MameCategory("Shooter", null, true, true), MameCategoryFile.ParseCategory("Arcade: * Mature * / Shooter"));
    }
}

public class TiebreakOrderTests
{
    [Fact]
    public void Country_first_on_a_default_gives_the_country_first_default()
    {
        // Applying CountryFirst to the TOSEC default puts CountryRank ahead of LanguageRank and
        // must give the same list as asking for the CountryFirst default directly.
        var order = TiebreakOrder.ApplyRegionMode(TiebreakOrder.Default(NamingConvention.Tosec), NamingConvention.Tosec, RegionPriorityMode.CountryFirst);
        Assert.Equal([C.CountryRank, C.LanguageRank, C.CompleteMultidiskSet], order.Take(3));
        Assert.Equal(TiebreakOrder.Default(NamingConvention.Tosec, RegionPriorityMode.CountryFirst), order);
    }

    [Fact]
    public void A_customised_order_only_swaps_the_region_pair()
    {
        // For a custom order, only the slots of LanguageRank and CountryRank are exchanged:
        // [Version, LanguageRank, GoodDump, CountryRank] becomes [Version, CountryRank, GoodDump,
        // LanguageRank]. ImpliedRegionMode reads the mode back from which of the two comes first.
        var custom = TiebreakOrder.Normalize([C.Version, C.LanguageRank, C.GoodDump, C.CountryRank], NamingConvention.NoIntro);
        var order = TiebreakOrder.ApplyRegionMode(custom, NamingConvention.NoIntro, RegionPriorityMode.CountryFirst);
        Assert.Equal([C.Version, C.CountryRank, C.GoodDump, C.LanguageRank], order.Take(4));
        Assert.Equal(RegionPriorityMode.CountryFirst, TiebreakOrder.ImpliedRegionMode(order));
        Assert.Equal(custom.Count, order.Count);
    }

    [Fact]
    public void Mame_keeps_its_order_in_either_mode()
    {
        // The MAME order comes back unchanged when CountryFirst is applied.
        var mame = TiebreakOrder.Default(NamingConvention.Mame);
        Assert.Equal(mame, TiebreakOrder.ApplyRegionMode(mame, NamingConvention.Mame, RegionPriorityMode.CountryFirst));
    }

    [Fact]
    public void Normalize_drops_foreign_and_repeated_criteria_and_appends_the_missing()
    {
        // The second list is the allowed set. AmigaChipset is dropped because it is not allowed,
        // the second Revision is dropped as a repeat, and the missing Version is appended, giving
        // [Revision, LanguageRank, Version].
        var order = TiebreakOrder.Normalize([C.Revision, C.AmigaChipset, C.Revision, C.LanguageRank], [C.LanguageRank, C.Version, C.Revision]);
        Assert.Equal([C.Revision, C.LanguageRank, C.Version], order);
    }
}

public class SemanticVersionTests
{
    /// <summary>
    /// Clean drops a leading v or V and any +build suffix, pads to three numeric parts, cuts a
    /// fourth part, and keeps the prerelease text. "V-nope" loses only its V.
    /// </summary>
    [Theory]
    [InlineData("v1.2+abc", "1.2.0")]
    [InlineData("1.0-rc-2", "1.0.0-rc-2")]
    [InlineData("1.2.3.4", "1.2.3")]
    [InlineData("V-nope", "-nope")]
    public void Clean_normalises_tags(string tag, string expected) => Assert.Equal(expected, SemanticVersion.Clean(tag));

    /// <summary>
    /// A release beats its prereleases, numeric identifiers compare as numbers (10 beats 2), and a
    /// longer prerelease beats its prefix. Build metadata is ignored, so +b equals +a. An
    /// unparsable candidate is never newer, while an unparsable baseline lets any valid candidate
    /// win. "1." does not parse.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.0-rc.1", true)]
    [InlineData("1.0.0-rc.10", "1.0.0-rc.2", true)]
    [InlineData("1.0.0-alpha.1", "1.0.0-alpha", true)]
    [InlineData("1.0.0+b", "1.0.0+a", false)]
    [InlineData("garbage", "1.0.0", false)]
    [InlineData("0.1", "garbage", true)]
    [InlineData("1.", "0.9", false)]
    public void IsNewer_orders_versions(string candidate, string baseline, bool newer) =>
        Assert.Equal(newer, SemanticVersion.IsNewer(candidate, baseline));

    /// <summary>
    /// A version whose numbers are all zero counts as a development build, whatever its prerelease
    /// tag.
    /// </summary>
    [Fact]
    public void Zero_versions_are_dev_builds() => Assert.True(SemanticVersion.Parse("0.0.0-rc.1").IsDev);
}
