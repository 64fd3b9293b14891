/*
 * Checks how file names are split into ParsedRomName fields by the TOSEC, No-Intro/Redump and
 * MAME-description parsers. Some tests call a parser directly; others go through RomNameParser,
 * which uses the convention it is given or, with Auto, is expected to recognise the convention
 * from the name. The shared parser is static because parsing keeps no state between calls. The
 * MAME cases pass a DatGame, whose description, year and manufacturer supply what a bare set name
 * lacks.
 */
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Names;

public class NameParserTests
{
    private static readonly RomNameParser Parser = new(new TosecParser(), new NoIntroRedumpParser(), new MameDescriptionParser());

    [Fact]
    public void TosecNameGivesEveryField()
    {
        // A TOSEC name using nearly every field: a trailing article, version, partial date and
        // publisher, then system, video, countries, languages, dev status and media in
        // parentheses, followed by dump flags in brackets.
        var p = Parser.Parse("Amazing World, The v1.2 (1993-05)(Psygnosis)(AGA)(PAL)(GB-DE)(en-de)(beta)(Disk 1 of 2)(Program Disk)[cr Fairlight][tr de][a2][!].adf",
            NamingConvention.Auto);
        Assert.Equal(NamingConvention.Tosec, p.Convention);
        // The year is taken from the date's first four characters, and the title keeps its
        // trailing article until RestoreTitleArticles is called.
        Assert.Equal(("Amazing World, The", "v1.2", "1993-05", "1993", "Psygnosis"), (p.Title, p.Version, p.Date, p.Year, p.Publisher));
        // The AGA system tag also sets AmigaChipset.
        Assert.Equal(("AGA", AmigaChipset.Aga, "PAL", "beta"), (p.System, p.AmigaChipset, p.Video, p.DevStatus));
        // Hyphen-joined tags are split into lists, with countries in upper case and languages in
        // lower case.
        Assert.Equal(["GB", "DE"], p.Countries);
        Assert.Equal(["en", "de"], p.Languages);
        Assert.Equal(("Disk", 1, 2, "Program Disk", ".adf"), (p.MediaType, p.DiskNumber, p.DiskTotal, p.MediaLabel, p.Extension));
        // [cr ...] sets IsCracked, [tr ...] IsTranslation, [a2] IsAlternate and [!] IsVerified;
        // beta sets both IsBeta and IsDevVersion.
        Assert.True(p.IsMultiMedia && p.IsBeta && p.IsDevVersion && p.IsCracked && p.IsTranslation && p.IsAlternate && p.IsVerified);
        Assert.False(p.IsBadDump || p.IsHack || p.IsTrainer);
        Assert.Equal("The Amazing World", new TosecParser().RestoreTitleArticles(p.Title));
    }

    /// <summary>
    /// First row: (-) is an empty publisher, OCS-AGA a combined chipset, and (Side B) side two with
    /// no total, with each bracket a different dump flag. Second row: (demo) sets IsDemo, 19xx is
    /// an uncertain year, (M3) adds no language, (PD) means public domain, and "Disk 1 of 1" is not
    /// multimedia.
    /// </summary>
    [Theory]
    [InlineData("Game (1990)(-)(OCS-AGA)(Side B)[b2][h Group][t +3][p][o][u][v][f][m].adf", AmigaChipset.OcsAga, 2, null)]
    [InlineData("Game (demo) (19xx)(Pub)(M3)(PD)(Disk 1 of 1).adf", AmigaChipset.Unmarked, 1, 1)]
    public void TosecFlagsMediaAndCopyright(string name, AmigaChipset chipset, int disk, int? total)
    {
        var p = new TosecParser().ParseTosecFilename(name);
        Assert.Equal((chipset, disk, total), (p.AmigaChipset, p.DiskNumber, p.DiskTotal));
        // A total of 1 only occurs in the second row, so each row checks its own flags.
        if (total == 1)
            Assert.True(p.IsDemo && p.IsPublicDomain && !p.IsMultiMedia && p.Publisher == "Pub" && p.Languages.Count == 0);
        else
            Assert.True(p.IsMultiMedia && p.IsBadDump && p.IsHack && p.IsTrainer && p.IsPirate && p.IsOverdump
                && p.IsUnderdump && p.IsVirus && p.IsFixed && p.IsModified && p.IsAnyModification && p.Publisher == "");
    }

    [Theory]
    [InlineData("Game (1990)(Pub)(PD).adf")]
    [InlineData("Game (1990)(Pub)(FW)(Disk 1 of 2).adf")]
    public void TosecCopyrightRightAfterThePublisherIsNoCountry(string name)
    {
        var p = new TosecParser().ParseTosecFilename(name);
        Assert.Empty(p.Countries);
        Assert.True(p.IsPublicDomain || p.IsFreeware);
    }

    /// <summary>
    /// Each segment between " - " or ":" has its trailing article moved to the front, and an elided
    /// article such as L' is joined without a space. A comma followed by a word that is not an
    /// article is left alone.
    /// </summary>
    [Theory]
    [InlineData("Legend of Zelda, The - Link's Awakening, A", "The Legend of Zelda - A Link's Awakening")]
    [InlineData("Aventure, L': Part 2", "L'Aventure: Part 2")]
    [InlineData("Hello, World", "Hello, World")]
    public void RestoresArticles(string title, string expected) =>
        Assert.Equal(expected, new TosecParser().RestoreTitleArticles(title));

    [Fact]
    public void NoIntroNameGivesRegionsLanguagesAndTags()
    {
        // Auto must detect NoIntro here. Regions are mapped to country codes, languages are
        // lower-cased, and [b] sets IsBadDump.
        var p = Parser.Parse("Final Fantasy VII (USA, Europe) (En,Fr,De) (Rev 1) (v1.1) (Beta 2) (1996-11-02) (Demo) (Unl) (Pirate) (Alt) (Disc 2) [b].chd", NamingConvention.Auto);
        Assert.Equal(NamingConvention.NoIntro, p.Convention);
        // Rev, v, Beta and the date tag each go to their own field rather than being lumped into
        // flags.
        Assert.Equal(("Final Fantasy VII", "Rev 1", "v1.1", "Beta 2", "1996-11-02"), (p.Title, p.Revision, p.Version, p.DevStatus, p.Date));
        Assert.Equal(["USA", "Europe"], p.Regions);
        Assert.Equal(["US", "EU"], p.Countries);
        Assert.Equal(["en", "fr", "de"], p.Languages);
        Assert.True(p.IsBeta && p.IsDemo && p.IsUnlicensed && p.IsPirate && p.IsAlternate && p.IsBadDump && p.IsMultiMedia);
        Assert.Equal(2, p.DiskNumber);

        // A forced Redump convention is kept. World maps to the country WORLD, the rerelease and
        // Proto tags set their flags, and with no Disc tag the name is not multimedia.
        var world = Parser.Parse("Tetris (World) (Virtual Console) (Proto) (Kiosk Edition 1) [!].gb", NamingConvention.Redump);
        Assert.Equal((NamingConvention.Redump, "WORLD"), (world.Convention, world.Countries.Single()));
        Assert.True(world.IsRerelease && world.IsPrototype && world.IsVerified && !world.IsMultiMedia);
    }

    [Fact]
    public void MameDescriptionTakesDatYearAndManufacturer()
    {
        // The title ends at the first parenthesis. Inside it, the six-digit code is expected as a
        // year-month-day Date, "rev. B" as Rev B, "set 2" as SetLabel and US as the country, while
        // the DAT manufacturer fills both Manufacturer and Publisher.
        var game = new DatGame { Name = "sf2ua", Description = "Street Fighter II: The World Warrior (US 910206, rev. B, set 2)", Year = "1991", Manufacturer = "Capcom" };
        var p = Parser.Parse("sf2ua.zip", NamingConvention.Mame, game);
        Assert.Equal(("Street Fighter II: The World Warrior", "1991-02-06", "Capcom", "Capcom", "sf2ua"), (p.Title, p.Date, p.Manufacturer, p.Publisher, p.SetName));
        Assert.Equal(("Rev B", "set 2", "US"), (p.Revision, p.SetLabel, p.Countries.Single()));

        // bootleg sets IsPirate and prototype sets IsPrototype, and an uncertain year with a
        // question mark does not stop parsing.
        var boot = Parser.Parse("pacb.zip", NamingConvention.Mame, new DatGame { Name = "pacb", Description = "Pac-Man (bootleg, prototype)", Year = "198?", Manufacturer = "bootleg" });
        Assert.True(boot.IsPirate && boot.IsPrototype);
        Assert.Equal("pacb", Parser.Parse("pacb.zip", NamingConvention.Mame).Title); // no DAT game: plain name
    }
}
