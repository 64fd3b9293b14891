/*
 * Tests the one-game-one-rom selector and the filter service directly, without the view model. The
 * Item helper builds a ProcessItem whose parsed name defaults to the title Game on Amiga, so items
 * left on that title form one family that the selector reduces to a single winner. Config turns
 * SortSettings into the SortConfig both services read. Case builds, for each tiebreak criterion, a
 * winner and a loser that tie on everything earlier. Other tests cover DAT games moving together,
 * incomplete multi-disk sets, pins, language fallback, per-convention filters, filtering before
 * selection, and the MAME size budget.
 */
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Choice;

public class OneGameOneRomTests
{
    /// <summary>
    /// The selector and the filter are both built on this one scoring instance.
    /// </summary>
    private static readonly ReleaseScoringService Scoring = new();
    private static readonly OneGameOneRomSelector Selector = new(Scoring);
    private static readonly RomFilterService Filter = new(Scoring);

    /// <summary>
    /// Every field the tiebreaks read stays at its default unless set changes it. The pin test uses
    /// the SourcePath under /roms as the item key, and game fills DatGameName for DAT-based
    /// conventions.
    /// </summary>
    internal static ProcessItem Item(string name, Action<ParsedRomName>? set = null,
        NamingConvention convention = NamingConvention.Tosec, string? game = null)
    {
        var p = new ParsedRomName { FileName = name, Title = "Game", System = "Amiga", Convention = convention, Extension = Path.GetExtension(name) };
        set?.Invoke(p);
        return new ProcessItem { SourcePath = "/roms/" + name, FileSize = 1000, Parsed = p, DatGameName = game };
    }

    /// <summary>
    /// Mutates s, turning on one-game-one-rom and setting its convention before
    /// FilterConfig.FromSettings reads it.
    /// </summary>
    internal static SortConfig Config(SortSettings s, NamingConvention convention = NamingConvention.Tosec)
    {
        s.OneGameOneRom = true;
        s.NamingConvention = convention;
        return new SortConfig { SourceDir = "/roms", DestinationDir = "/out", NamingConvention = convention, Filters = FilterConfig.FromSettings(s) };
    }

    /// <summary>
    /// A multi-disk item: disk number out of total, plus a version and publisher where given.
    /// </summary>
    private static ProcessItem Disk(string name, int number, int total, string version = "", string publisher = "") =>
        Item(name, p => (p.DiskNumber, p.DiskTotal, p.Version, p.Publisher) = (number, total, version, publisher));

    /// <summary>
    /// A catalog in which b is a clone of a; lookups in the map ignore case.
    /// </summary>
    private static DatCatalog Clones(params DatGame[] games) =>
        new() { Games = [.. games], CloneToParent = new(StringComparer.OrdinalIgnoreCase) { ["b"] = "a" } };

    // The winner and loser differ only in what the criterion reads; every earlier criterion ties.
    private static (ProcessItem[] Win, ProcessItem[] Lose, SortSettings S, NamingConvention C, DatCatalog? Dat) Case(TiebreakCriterion c)
    {
        // One settings object is shared by the pair and returned with it, so Config sees whatever
        // each case set.
        var s = new SortSettings();
        (ProcessItem[], ProcessItem[], SortSettings, NamingConvention, DatCatalog?) Pair(Action<ParsedRomName> win, Action<ParsedRomName> lose,
            string winName = "W.adf", string loseName = "L.adf") => ([Item(winName, win)], [Item(loseName, lose)], s, NamingConvention.Tosec, null);
        switch (c)
        {
            case TiebreakCriterion.LanguageRank:
                // The winner can win only if "FR" in the priorities matches its "fr", since the
                // loser's "de" is also listed.
                s.PriorityLanguages = ["FR", "de"];
                return Pair(p => p.Languages = ["fr"], p => p.Languages = ["de"]);
            case TiebreakCriterion.AmigaChipset:
                s.AmigaTarget = AmigaTarget.Aga;
                return Pair(p => p.AmigaChipset = AmigaChipset.Aga, p => p.AmigaChipset = AmigaChipset.Ocs);
            case TiebreakCriterion.GoodDump: return Pair(p => p.IsVerified = true, _ => { });
            case TiebreakCriterion.OriginalRelease: return Pair(_ => { }, p => p.IsCracked = true);
            case TiebreakCriterion.CountryRank:
                // "uk" in the priorities has to match the winner's GB.
                s.PriorityCountries = ["uk"];
                return Pair(p => p.Countries = ["GB"], p => p.Countries = ["DE"]);
            case TiebreakCriterion.VideoStandard:
                s.PreferredVideo = VideoPreference.Pal;
                return Pair(p => p.Video = "PAL", p => p.Video = "NTSC");
            case TiebreakCriterion.PreferredMediaType:
                s.PreferredMediaType = MediaPreference.Tape;
                // The parsed fields are the same, and only the extensions differ.
                return Pair(_ => { }, _ => { }, "W.tap", "L.adf");
            case TiebreakCriterion.MediaFidelity: return Pair(_ => { }, _ => { }, "W.ipf", "L.dms");
            case TiebreakCriterion.LanguageCount:
                s.PriorityLanguages = ["en"];
                // Both releases match English, and the winner has fewer languages.
                return Pair(p => p.Languages = ["en"], p => p.Languages = ["en", "fr"]);
            case TiebreakCriterion.RegionAffinity:
                s.PriorityLanguages = ["en"];
                return Pair(p => (p.Languages, p.Countries) = (["en"], ["US"]), p => (p.Languages, p.Countries) = (["en"], ["DE"]));
            // v1.10 must beat v1.9, which fails if versions compare as text, since "v1.10" sorts
            // before "v1.9" there.
            case TiebreakCriterion.Version: return Pair(p => p.Version = "v1.10", p => p.Version = "v1.9");
            case TiebreakCriterion.Revision: return Pair(p => p.Revision = "Rev B", p => p.Revision = "Rev A");
            // A bare year beats a full date in the previous year.
            case TiebreakCriterion.Date: return Pair(p => p.Date = "1992", p => p.Date = "1991-12-31");
            case TiebreakCriterion.Completeness:
                // The winner holds two of three disks and the loser only one.
                return ([Disk("W (Disk 1 of 3).adf", 1, 3), Disk("W (Disk 2 of 3).adf", 2, 3)], [Disk("L (Disk 1 of 3).adf", 1, 3, publisher: "Other")], s, NamingConvention.Tosec, null);
            case TiebreakCriterion.ParentClone:
                // The winner is DAT game a, the parent, and the loser is b, its clone.
                return ([Item("W.zip", null, NamingConvention.NoIntro, "a")], [Item("L.zip", null, NamingConvention.NoIntro, "b")],
                    s, NamingConvention.NoIntro, Clones());
            case TiebreakCriterion.DriverStatus:
                // Here the winner is the clone b, with a good driver, and the loser is its parent
                // a, with an imperfect one. For this to pass, driver status must be decided before
                // parent/clone.
                return ([Item("W.zip", null, NamingConvention.Mame, "b")], [Item("L.zip", null, NamingConvention.Mame, "a")], s, NamingConvention.Mame,
                    Clones(new DatGame { Name = "a", DriverStatus = MameDriverStatus.Imperfect }, new DatGame { Name = "b", DriverStatus = MameDriverStatus.Good }));
            // Nothing else differs, so A.adf must win over B.adf by name.
            default: return Pair(_ => { }, _ => { }, "A.adf", "B.adf"); // Name
        }
    }

    [Theory]
    [InlineData(TiebreakCriterion.LanguageRank)]
    [InlineData(TiebreakCriterion.AmigaChipset)]
    [InlineData(TiebreakCriterion.GoodDump)]
    [InlineData(TiebreakCriterion.OriginalRelease)]
    [InlineData(TiebreakCriterion.CountryRank)]
    [InlineData(TiebreakCriterion.VideoStandard)]
    [InlineData(TiebreakCriterion.PreferredMediaType)]
    [InlineData(TiebreakCriterion.MediaFidelity)]
    [InlineData(TiebreakCriterion.LanguageCount)]
    [InlineData(TiebreakCriterion.RegionAffinity)]
    [InlineData(TiebreakCriterion.Version)]
    [InlineData(TiebreakCriterion.Revision)]
    [InlineData(TiebreakCriterion.Date)]
    [InlineData(TiebreakCriterion.Completeness)]
    [InlineData(TiebreakCriterion.ParentClone)]
    [InlineData(TiebreakCriterion.DriverStatus)]
    [InlineData(TiebreakCriterion.Name)]
    public void EachCriterionDecidesAFamilyOnItsOwn(TiebreakCriterion criterion)
    {
        var (win, lose, settings, convention, dat) = Case(criterion);

        // Losers are passed first, so input order cannot be what picks the winner.
        Selector.Select([.. lose, .. win], Config(settings, convention), dat);

        Assert.All(win, i => Assert.True(i.Is1G1RWinner && i.Status == FileStatus.Valid));
        Assert.All(lose, i =>
        {
            // Every loser is excluded by this very criterion and points at the first winner file's
            // name.
            Assert.Equal((FileStatus.Excluded, criterion, win[0].Parsed.FileName), (i.Status, i.EliminatedBy, i.WinnerReference));
            Assert.Equal("reason.1g1r_lost", i.EliminationDetail?.Key);
        });
    }

    [Fact]
    public void TheFilesOfOneDatGameWinOrLoseTogether()
    {
        // Redump files of one release share its DAT game name, so the English set of three must
        // win as a whole over the Japanese set.
        ProcessItem Track(string name, string game, string lang) => Item(name, p => p.Languages = [lang], NamingConvention.Redump, game);
        ProcessItem[] us = [Track("U.cue", "u", "en"), Track("U (Track 1).bin", "u", "en"), Track("U (Track 2).bin", "u", "en")];
        ProcessItem[] jp = [Track("J.cue", "j", "ja"), Track("J (Track 1).bin", "j", "ja")];

        Selector.Select([.. jp, .. us], Config(new SortSettings { PriorityLanguages = ["en"] }, NamingConvention.Redump), null);

        Assert.All(us, i => Assert.True(i.Is1G1RWinner && i.Status == FileStatus.Valid));
        Assert.All(jp, i => Assert.Equal((FileStatus.Excluded, TiebreakCriterion.LanguageRank), (i.Status, i.EliminatedBy)));
    }

    [Fact]
    public void ASetMissingADiskLosesAndIsDroppedWhenCompleteSetsOnly()
    {
        ProcessItem[] full = [Disk("Game (Disk 1 of 2).adf", 1, 2, "v1.0"), Disk("Game (Disk 2 of 2).adf", 2, 2, "v1.0")];
        // v1.1 would win on version, but it has only disk 1 of 2.
        var partial = Disk("Game v1.1 (Disk 1 of 2).adf", 1, 2, "v1.1");

        Selector.Select([partial, .. full], Config(new SortSettings()), null);

        Assert.False(partial.IsMultidiskComplete);
        // Set completeness is decided before version.
        Assert.Equal(TiebreakCriterion.CompleteMultidiskSet, partial.EliminatedBy);
        Assert.All(full, i => Assert.True(i.IsMultidiskComplete && i.Is1G1RWinner));

        // These are fresh items, since the selector has already changed the first ones.
        var again = Disk("Game v1.1 (Disk 1 of 2).adf", 1, 2, "v1.1");
        Filter.Apply([again, .. full.Select(f => Disk(f.Parsed.FileName, f.Parsed.DiskNumber!.Value, 2))],
            FilterConfig.FromSettings(new SortSettings { CompleteMultidiskSetsOnly = true }), null);
        Assert.Equal("reason.incomplete_set", again.StatusReason?.Key);

        // A disc's cue and tracks (one DAT game each disc) are that disc, not copies competing.
        ProcessItem Track(string file, int disc) => Item(file, p => p.DiskNumber = disc, NamingConvention.Redump, $"Game (Disc {disc})");
        // Each disc is its own DAT game, so both discs stay valid and count as complete.
        ProcessItem[] discs = [Track("Game (Disc 1).cue", 1), Track("Game (Disc 1) (Track 1).bin", 1), Track("Game (Disc 2).cue", 2), Track("Game (Disc 2) (Track 1).bin", 2)];
        Selector.Select(discs, Config(new SortSettings(), NamingConvention.Redump), null);
        Assert.All(discs, i => Assert.True(i.Status == FileStatus.Valid && i.IsMultidiskComplete));
    }

    [Fact]
    public void APinnedWinnerStaysTheWinnerUntilUnpinned()
    {
        var old = Item("Game v1.0.adf", p => p.Version = "v1.0");
        var newer = Item("Game v1.1.adf", p => p.Version = "v1.1");
        var config = Config(new SortSettings());
        Selector.Select([old, newer], config, null);
        Assert.True(newer.Is1G1RWinner);

        // Pinning the older release makes it win. The newer one is excluded with the pinned reason
        // and points at it.
        Selector.SelectFamily([old, newer], config, null, pinned: old);

        Assert.True(old.Is1G1RWinner && old.Status == FileStatus.Valid);
        Assert.Equal((FileStatus.Excluded, "Game v1.0.adf", "reason.1g1r_pinned"), (newer.Status, newer.WinnerReference, newer.EliminationDetail?.Key));

        // Without the pin, version decides again and the newer release wins.
        Selector.SelectFamily([old, newer], config, null);
        Assert.True(newer.Is1G1RWinner && newer.Status == FileStatus.Valid);
        Assert.Equal(TiebreakCriterion.Version, old.EliminatedBy);

        // A run given the pin forces it in too, even a release a filter had dropped.
        old.Status = FileStatus.Excluded;
        // A run looks pins up by SourcePath.
        config.Filters.PinnedItemKeys = new HashSet<string> { old.SourcePath };
        Selector.Select([old, newer], config, null);
        Assert.True(old.Is1G1RWinner && old.Status == FileStatus.Valid && newer.Status == FileStatus.Excluded);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AGameWithNoReleaseInAPriorityLanguageFallsBackToItsReleases(bool fallback)
    {
        var french = Item("Game (fr).adf", p => p.Languages = ["fr"]);
        var german = Item("Game (de).adf", p => p.Languages = ["de"]);
        // A different title puts this release in a family of its own, with no French release.
        var other = Item("Other (de).adf", p => (p.Title, p.Languages) = ("Other", ["de"]));

        Filter.Apply([french, german, other], FilterConfig.FromSettings(new SortSettings
        {
            FilterLanguages = true, PriorityLanguages = ["fr"], FallbackUnmatchedLanguages = fallback,
        }), null);

        Assert.Equal(FileStatus.Valid, french.Status);
        Assert.Equal("reason.language", german.StatusReason?.Key);
        // With fallback, the unmatched game keeps its German release. Without it, the game is
        // dropped.
        Assert.Equal(fallback ? FileStatus.Valid : FileStatus.Excluded, other.Status);
    }

    [Fact]
    public void EachSectionAppliesItsOwnRules()
    {
        var tosecBad = Item("Game [b].adf", p => p.IsBadDump = true);
        var tosecUnl = Item("Game (Unl).adf", p => p.IsUnlicensed = true); // a No-Intro rule
        var noIntroUnl = Item("Game (USA) (Unl).zip", p => p.IsUnlicensed = true, NamingConvention.NoIntro);
        var mamePrelim = Item("prelim.zip", null, NamingConvention.Mame, "prelim");
        var mamePlayable = Item("playable.zip", null, NamingConvention.Mame, "playable");
        var rom = new DatRomEntry("x.bin", 1, "00000000");
        var dat = new DatCatalog
        {
            Games =
            [
                new DatGame { Name = "prelim", DriverStatus = MameDriverStatus.Preliminary, Roms = [rom] },
                new DatGame { Name = "playable", DriverStatus = MameDriverStatus.Imperfect, EmulationStatus = MameDriverStatus.Good, Roms = [rom] },
            ],
        };

        // The No-Intro unlicensed rule and the MAME driver-status rules must touch only items of
        // those conventions.
        Filter.Apply([tosecBad, tosecUnl, noIntroUnl, mamePrelim, mamePlayable], FilterConfig.FromSettings(new SortSettings
        {
            NoIntroExcludeUnlicensed = true, MameDriverStatuses = MameDriverStatuses.Good, MameKeepPlayable = true,
        }), dat);

        Assert.Equal("reason.bad_dump", tosecBad.StatusReason?.Key);
        Assert.Equal(FileStatus.Valid, tosecUnl.Status);
        Assert.Equal("reason.unlicensed", noIntroUnl.StatusReason?.Key);
        Assert.Equal("reason.driver_status", mamePrelim.StatusReason?.Key);
        // An imperfect driver with good emulation is kept because MameKeepPlayable is on.
        Assert.Equal(FileStatus.Valid, mamePlayable.Status);
    }
    [Fact]
    public void ReleasesAreFilteredThenReducedToOneWinner()
    {
        ProcessItem NoIntro(string name, Action<ParsedRomName> set) =>
            Item(name, p => { p.Title = "Tetris"; p.System = "Game Boy"; set(p); }, NamingConvention.NoIntro);
        var rev1 = NoIntro("Tetris (World) (Rev 1).gb", p => p.Revision = "Rev 1");
        var rev0 = NoIntro("Tetris (World).gb", _ => { });
        var beta = NoIntro("Tetris (Japan) (Beta).gb", p => (p.Countries, p.IsBeta) = (["JP"], true));
        var hack = NoIntro("Tetris (World) (Hack).gb", p => p.IsHack = true);
        ProcessItem[] items = [rev0, beta, hack, rev1];
        var config = Config(new SortSettings { NoIntroExcludeDevVersions = true }, NamingConvention.NoIntro);

        Filter.Apply(items, config.Filters, null);
        Selector.Select(items, config, null);

        // The beta goes by the dev-version setting, and the hack goes by the default settings.
        Assert.Equal(["reason.dev_version", "reason.hack"], new[] { beta, hack }.Select(i => i.StatusReason?.Key));
        Assert.True(rev1.Is1G1RWinner);
        // Rev 1 beats the release with no revision.
        Assert.Equal((FileStatus.Excluded, TiebreakCriterion.Revision), (rev0.Status, rev0.EliminatedBy));
    }

    [Fact]
    public void MameSetsBeyondTheSizeBudgetAreFlaggedAndASmallerOneStillFits()
    {
        // A budget of 1500 bytes expressed in GiB, that is, 1500 divided by 1024 cubed.
        var config = Config(new SortSettings { MameSizeBudgetGb = 1500 / (1024.0 * 1024 * 1024) }, NamingConvention.Mame);
        // Three MAME sets a, b and c, each with its own title, so each forms its own family. Their
        // sizes are 1000, 1000 and 400.
        ProcessItem[] items = [.. "abc".Select(c => Item(c + ".zip", p => p.Title = c.ToString(), NamingConvention.Mame))];
        items[2].FileSize = 400;
        Selector.Select(items, config, null);
        // Taken in order, a uses 1000 of the 1500 bytes, b would bring the total to 2000 and is
        // flagged, and c brings it to 1400, which still fits.
        Assert.Equal([false, true, false], items.Select(i => i.IsOutsideBudget));
    }
}
