/*
 * Checks that the DAT loader recognises Logiqx XML, clrmamepro text and MAME -listxml input, and
 * that it rejects files that are not DATs. For each accepted format it checks the header, games,
 * clone map and lookups of the resulting catalog. Every test writes its text into a fresh temp
 * folder through LoadAsync, and Dispose deletes that folder. The MAME test also writes a software
 * list under a "hash" folder beside the DAT, and the catalog is expected to expose it. A last test
 * parses the rating-file format from in-memory text.
 */
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Names;

public sealed class DatServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own folder; Dispose
    /// removes it recursively with everything the test wrote.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("names-dat").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A new DatService is made for every load, so format detection has only the file's content and
    /// name to go on.
    /// </summary>
    private Task<DatCatalog> LoadAsync(string name, string text)
    {
        File.WriteAllText(Path.Combine(_dir, name), text);
        return new DatService().LoadAsync(Path.Combine(_dir, name));
    }

    [Fact]
    public async Task LogiqxDatGivesHeaderGamesClonesAndLookups()
    {
        var dat = await LoadAsync("nes.dat", """
            <?xml version="1.0"?>
            <!DOCTYPE datafile PUBLIC "-//Logiqx//DTD ROM Management Datafile//EN" "http://www.logiqx.com/Dats/datafile.dtd">
            <datafile><header><name>Nintendo - NES</name><description>Nintendo - NES (20240101)</description><homepage>No-Intro</homepage></header>
            <game name="Tetris (USA)" id="0001"><description>Tetris (USA)</description><rom name="Tetris (USA).nes" size="49168" crc="1394F57E" sha1="aa11"/></game>
            <game name="Tetris (Japan)" cloneofid="0001"><rom name="Tetris (Japan).nes" size="40976" crc="ABCD0001" status="baddump"/></game>
            </datafile>
            """);
        // Both games are counted even though only the first has an id, and this header is expected
        // to give the NoIntro convention.
        Assert.Equal((NamingConvention.NoIntro, "Nintendo - NES", 2), (dat.Header.Convention, dat.Header.Name, dat.Games.Count));
        // The Japan game names its parent only through cloneofid, so the loader must resolve that
        // id to the game carrying id 0001 before filling CloneToParent.
        Assert.Equal("Tetris (USA)", dat.CloneToParent["Tetris (Japan)"]);
        // CRC lookup ignores case but also needs the size to match: the same CRC asked with size 1
        // finds nothing.
        Assert.Equal("Tetris (USA)", dat.FindByCrc("1394f57e", 49168).Single().Game.Name);
        Assert.Empty(dat.FindByCrc("1394F57E", 1));
        // ROM-name lookup ignores case, and status="baddump" maps to DatRomStatus.BadDump.
        Assert.Equal(DatRomStatus.BadDump, dat.FindByRomName("tetris (japan).NES").Single().Rom.Status);
        Assert.Single(dat.FindBySha1("AA11"));
        // FindGame matches without regard to case and returns the same object held in Games, not a
        // copy.
        Assert.Same(dat.Games[1], dat.FindGame("tetris (japan)"));
        // A DAT with no software lists leaves SoftwareLists null rather than empty.
        Assert.Null(dat.SoftwareLists);
    }

    [Fact]
    public async Task ClrMameProDatIsRead()
    {
        var dat = await LoadAsync("amiga.dat", """
            clrmamepro (
                name "Commodore Amiga - Games - [ADF] (TOSEC-v2021)"
                version 2021
            )
            game (
                name "Game (1990)(Pub)(Disk 1 of 2)"
                description "Game (1990)(Pub)(Disk 1 of 2)"
                rom ( name "Game (1990)(Pub)(Disk 1 of 2).adf" size 901120 crc 12345678 sha1 ABCDEF )
            )
            resource ( name neogeo rom ( name sp-s2.sp1 size 131072 crc 9036d879 flags baddump ) )
            """);
        Assert.Equal((NamingConvention.Tosec, "2021"), (dat.Header.Convention, dat.Header.Version));
        var game = dat.FindGame("Game (1990)(Pub)(Disk 1 of 2)")!;
        // The "(Disk 1 of 2)" in the game name is what marks it multidisk.
        Assert.True(game.IsMultidisk);
        // Values in the text format may be unquoted tokens: size is parsed to a long, while crc
        // and sha1 keep their text exactly as written.
        Assert.Equal((901120L, "12345678", "ABCDEF"), (game.Roms[0].Size, game.Roms[0].Crc, game.Roms[0].Sha1));
        // A resource block becomes a game flagged as BIOS, and "flags baddump" on its rom gives
        // BadDump.
        Assert.True(dat.FindGame("neogeo")!.IsBios);
        Assert.Equal(DatRomStatus.BadDump, dat.FindGame("neogeo")!.Roms[0].Status);
    }

    [Fact]
    public async Task MameListXmlAndItsSoftwareListAreRead()
    {
        // The software list sits in a "hash" folder next to the listxml, where the loader is
        // expected to find the list named by the nes machine's softwarelist element.
        Directory.CreateDirectory(Path.Combine(_dir, "hash"));
        File.WriteAllText(Path.Combine(_dir, "hash", "nes.xml"), """
            <softwarelist name="nes" description="NES cartridges">
              <software name="smb" supported="partial"><description>Super Mario Bros.</description><year>1985</year><publisher>Nintendo</publisher>
                <part name="cart" interface="nes_cart"><dataarea name="prg" size="32768"><rom name="smb.prg" size="32768" crc="5cf548d3"/><rom size="1" loadflag="continue"/></dataarea></part></software>
              <software name="smbj" cloneof="smb"><description>Super Mario Bros. (Japan)</description></software>
            </softwarelist>
            """);
        var dat = await LoadAsync("mame.xml", """
            <?xml version="1.0"?>
            <!DOCTYPE mame [ <!ELEMENT mame (machine+)> ]>
            <mame build="0.260">
              <machine name="sf2" romof="cps1"><description>Street Fighter II (World 910522)</description><year>1991</year><manufacturer>Capcom</manufacturer>
                <rom name="sf2.bin" size="4" crc="00000001"/><disk name="sf2cd" sha1="d1sk"/><device_ref name="z80"/>
                <display type="raster" rotate="270"/><input players="2"><control type="joy" buttons="6"/><control type="dial"/></input>
                <driver status="imperfect" emulation="good"/><feature type="sound" status="unemulated"/><feature type="graphics" status="imperfect"/></machine>
              <machine name="sf2ua" cloneof="sf2"><description>Street Fighter II (US)</description><driver status="preliminary" emulation="preliminary"/></machine>
              <machine name="pinball" ismechanical="yes" runnable="no"><driver status="preliminary" emulation="imperfect"/></machine>
              <machine name="z80" isdevice="yes"/>
              <machine name="nes"><softwarelist tag="cart" name="nes" status="original"/></machine>
            </mame>
            """);
        // The build attribute becomes the header version, and cloneof fills CloneToParent as
        // cloneofid does in Logiqx.
        Assert.Equal((NamingConvention.Mame, "0.260", "sf2"), (dat.Header.Convention, dat.Header.Version, dat.CloneToParent["sf2ua"]));
        var sf2 = dat.FindGame("sf2")!;
        // Status and emulation come from the driver element; only a feature whose status is
        // unemulated counts in UnemulatedFeatures, so the imperfect graphics feature is left out.
        // romof is kept as written.
        Assert.Equal((MameDriverStatus.Imperfect, MameDriverStatus.Good, MameFeatures.Sound, "cps1"), (sf2.DriverStatus, sf2.EmulationStatus, sf2.UnemulatedFeatures, sf2.RomOf));
        // Rotate 270 gives a vertical cabinet, players come from input, buttons from the control
        // that has them, and the joy and dial controls combine as Joystick | Spinner.
        Assert.Equal(new MameCabinet(MameOrientation.Vertical, MameScreenType.Raster, 2, 6, MameControls.Joystick | MameControls.Spinner), sf2.Cabinet);
        Assert.Equal(["z80"], sf2.DeviceRefs);
        // A disk element becomes a ROM flagged IsDisk, and SHA-1 lookup ignores case.
        Assert.True(dat.FindBySha1("D1SK").Single().Rom.IsDisk);
        // isdevice="yes" sets IsDevice and runnable="no" clears IsRunnable.
        Assert.True(dat.FindGame("z80")!.IsDevice && !dat.FindGame("pinball")!.IsRunnable);

        // Only pinball is mechanical, and its driver is preliminary: the expected answers are
        // false at Preliminary, true at Good, and false again at Good when the second argument is
        // true.
        var summary = MameDatSummary.From(dat);
        Assert.False(summary.KeepsNoMechanicalMachine(MameDriverStatuses.Preliminary, false));
        Assert.True(summary.KeepsNoMechanicalMachine(MameDriverStatuses.Good, false));
        Assert.False(summary.KeepsNoMechanicalMachine(MameDriverStatuses.Good, true));

        // Software lists are keyed by list name and each carries its own catalog, with a
        // MameSoftwareList header and its own clone map.
        var nes = dat.SoftwareLists!["nes"];
        Assert.Equal((NamingConvention.MameSoftwareList, "smb"), (nes.Header.Convention, nes.CloneToParent["smbj"]));
        var smb = nes.FindGame("smb")!;
        // supported="partial" gives Imperfect; the nameless rom with loadflag continue is not
        // counted, so one ROM remains.
        Assert.Equal(("Nintendo", "nes", MameDriverStatus.Imperfect, 1), (smb.Publisher, smb.SoftwareList, smb.DriverStatus, smb.Roms.Count));
    }

    /// <summary>
    /// Plain text, XML with a different root and cut-off XML must all fail the same way.
    /// </summary>
    [Theory]
    [InlineData("readme.txt", "Just some notes (not a DAT).")]
    [InlineData("page.xml", "<html><body/></html>")]
    [InlineData("broken.dat", "<datafile><game name=\"x\">")]
    public async Task FileThatIsNotADatIsRejected(string name, string text)
    {
        var ex = await Assert.ThrowsAsync<DatFolderException>(() => LoadAsync(name, text));
        // Only the reason key and its single argument, the file name, are compared, never the
        // rendered message text.
        Assert.Equal(("reason.not_a_dat", name), (ex.Reason.Key, ex.Reason.Args.Single().Value));
    }

    [Fact]
    public void RatingFileReadsSectionsAndValues()
    {
        // Names under a range section take that section's rating (sf2 10, bad 1), a name=value
        // line under ROOT_FOLDER gives its value (pacman 7), and the later sf2=1 does not replace
        // the earlier rating. Lookup ignores case, and FOLDER_SETTINGS adds no names, so the count
        // is three.
        var ratings = MameRatingFile.Parse(new StringReader("[FOLDER_SETTINGS]\nRootFolderIcon mame\n[90 to 100 (Best Games)]\nsf2\n[0 to 10 (Worst)]\nbad\n[ROOT_FOLDER]\npacman=7\nsf2=1\n"));
        Assert.Equal((10, 1, 7, 3), (ratings.Find("SF2"), ratings.Find("bad"), ratings.Find("pacman"), ratings.Count));
    }
}
