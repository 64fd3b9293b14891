/*
 * Runs SortProcessorService end to end over a temp source folder with three TOSEC-named files, two
 * of them a two-disk set, plus a zip. The tests compare dry runs with real runs in every transfer
 * mode and cover DAT audits and exports, MAME sets, cue/track grouping, second-run collisions, the
 * journal, purge, cancellation and selection. The constructor takes the core services from
 * AddRomSieveCore, replaces the CRC cache with one stored under the temp root, and assembles the
 * sorter by hand. _content records the bytes written for each name, so targets, DATs and cache
 * entries can be checked against them. Dispose removes the whole root.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Run;

/// <summary>End-to-end sort runs over a folder of TOSEC-named files and a zip the tests write.</summary>
public sealed class SortRunTests : IDisposable
{
    /// <summary>
    /// Calls the action at once on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// the captured context; this way a list filled from it is complete when the awaited run
    /// returns.
    /// </summary>
    private sealed class Sync<T>(Action<T> act) : IProgress<T>
    {
        public void Report(T value) => act(value);
    }

    private readonly string _root = Directory.CreateTempSubdirectory("rs-run-").FullName;
    private readonly string _src, _dst;
    private readonly ServiceProvider _sp;
    private readonly ICrcCacheService _cache;
    private readonly SortProcessorService _sorter;
    /// <summary>
    /// Keyed by file name or zip entry name; the expected bytes and CRCs for targets and generated
    /// DATs are read from here.
    /// </summary>
    private readonly Dictionary<string, byte[]> _content = [];

    public SortRunTests()
    {
        _src = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
        _dst = Path.Combine(_root, "dst");
        var services = new ServiceCollection().AddRomSieveCore();
        // The cache file lives under the temp root, so tests don't share a cache and the Move test
        // can reopen the same file afterwards.
        services.Replace(ServiceDescriptor.Singleton<ICrcCacheService>(new CrcCacheService(Path.Combine(_root, "crc_cache.json"))));
        _sp = services.BuildServiceProvider();
        var checksums = _sp.GetRequiredService<IChecksumService>();
        _cache = _sp.GetRequiredService<ICrcCacheService>();
        var tosec = _sp.GetRequiredService<ITosecParser>();
        var parser = new RomNameParser(tosec, _sp.GetRequiredService<INoIntroRedumpParser>(), _sp.GetRequiredService<IMameDescriptionParser>());
        // The sorter's parts are built by hand from the registered services, all sharing one
        // checksum service and the one cache.
        _sorter = new SortProcessorService(_sp.GetRequiredService<IDatService>(), checksums, _cache, new RomScanner(checksums, _cache),
            new RomIdentifier(checksums, _cache, parser), parser, _sp.GetRequiredService<IRomFilterService>(),
            new OneGameOneRomSelector(_sp.GetRequiredService<IReleaseScoringService>()), new PathOrganizerService(tosec),
            new OperationJournalService(Path.Combine(_root, "journal"), checksums, _cache));
        Write("Alpha (1990)(Acme).adf");
        Write("Beta (1991)(Acme)(Disk 1 of 2).adf");
        Write("Beta (1991)(Acme)(Disk 2 of 2).adf");
        using var zip = ZipFile.Open(Path.Combine(_src, "Gamma (1992)(Zeta).zip"), ZipArchiveMode.Create);
        using var entry = zip.CreateEntry("Gamma (1992)(Zeta).adf").Open();
        // The entry's bytes are recorded under the entry name, because items inside an archive are
        // reported by that name.
        entry.Write(_content["Gamma (1992)(Zeta).adf"] = Bytes("Gamma (1992)(Zeta).adf"));
    }

    public void Dispose()
    {
        _sp.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Repeating the name 40 times gives each name its own content and CRC, with some length to it.
    /// </summary>
    private static byte[] Bytes(string name) => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(name, 40)));

    /// <summary>
    /// Passing data replaces both the file and its recorded content, which later tests use to
    /// change a file between runs.
    /// </summary>
    private void Write(string name, byte[]? data = null) => File.WriteAllBytes(Path.Combine(_src, name), _content[name] = data ?? Bytes(name));

    /// <summary>
    /// Bitwise reflected CRC-32, computed apart from the product's checksum service and formatted
    /// as eight lower-case hex digits, so the tests have an independent expected value.
    /// </summary>
    private static string Crc(byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            // The mask is all ones when the low bit is 1 and zero otherwise, so the polynomial is
            // XORed in only after shifting out a 1 bit.
            for (var k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1));
        }
        return (~c).ToString("x8");
    }

    /// <summary>
    /// Copies into dst under publisher/title with playlists on; each call returns a new config that
    /// a test may change freely.
    /// </summary>
    private SortConfig Config(TransferMode mode = TransferMode.Copy, string? dat = null) => new()
    {
        SourceDir = _src, DestinationDir = _dst, TransferMode = mode, NamingConvention = NamingConvention.Tosec,
        Pattern = "{publisher}/{title}/", GenerateM3u = true, DatFile = dat,
    };

    /// <summary>A Logiqx DAT of the source files plus a game that is missing.</summary>
    private string WriteDat()
    {
        // Every recorded file becomes a game named after it without extension, with one rom of its
        // real size and CRC. The extra Delta game has a rom that no source file matches.
        string Rom(string n) => $"<rom name=\"{n}\" size=\"{_content[n].Length}\" crc=\"{Crc(_content[n])}\"/>";
        var games = _content.Keys.Select(n => $"<game name=\"{Path.GetFileNameWithoutExtension(n)}\"><description>{Path.GetFileNameWithoutExtension(n)}</description>{Rom(n)}</game>");
        var path = Path.Combine(_root, "set.dat");
        File.WriteAllText(path, $"""
            <?xml version="1.0"?><datafile><header><name>Set</name><description>Set</description></header>
            {string.Concat(games)}
            <game name="Delta (1993)(Acme)"><description>Delta</description><rom name="Delta (1993)(Acme).adf" size="4" crc="12345678"/></game>
            </datafile>
            """);
        return path;
    }

    /// <summary>
    /// MAME -listxml sets in the folder "mame" and their DAT: clone puckman shares pacman.6f with
    /// its parent, neogeo is a BIOS. Returns the DAT's path.
    /// </summary>
    private string WriteMameSets()
    {
        // Every ROM's bytes come from Bytes(name), so the shared pacman.6f is identical in the
        // parent's and the clone's zip.
        var roms = new[] { "pacman.6e", "pacman.6f", "pm1.6e", "sp-s2.sp1" }.ToDictionary(n => n, Bytes);
        (string Name, string Attrs, string Desc, string[] Roms)[] sets =
            [("pacman", "", "Pac-Man", ["pacman.6e", "pacman.6f"]), ("puckman", " cloneof=\"pacman\"", "Puck Man", ["pm1.6e", "pacman.6f"]),
             ("neogeo", " isbios=\"yes\"", "Neo-Geo", ["sp-s2.sp1"])];
        var folder = Directory.CreateDirectory(Path.Combine(_root, "mame")).FullName;
        foreach (var set in sets)
        {
            using var zip = ZipFile.Open(Path.Combine(folder, set.Name + ".zip"), ZipArchiveMode.Create);
            foreach (var rom in set.Roms)
            {
                using var entry = zip.CreateEntry(rom).Open();
                entry.Write(roms[rom]);
            }
        }
        // Every machine gets the same year and manufacturer and each rom's real size and CRC, so
        // the zips written above match the DAT exactly.
        var machines = sets.Select(m => $"<machine name=\"{m.Name}\"{m.Attrs}><description>{m.Desc}</description><year>1980</year><manufacturer>Namco</manufacturer>"
            + string.Concat(m.Roms.Select(r => $"<rom name=\"{r}\" size=\"{roms[r].Length}\" crc=\"{Crc(roms[r])}\"/>")) + "</machine>");
        var path = Path.Combine(_root, "mame.xml");
        File.WriteAllText(path, $"<?xml version=\"1.0\"?><mame build=\"0.260\">{string.Concat(machines)}</mame>");
        return path;
    }

    private byte[] ReadTarget(ProcessItem item)
    {
        // Loose targets are read directly; for a zip target, the entry named like the item is read
        // back.
        if (!item.FinalTargetPath!.EndsWith(".zip")) return File.ReadAllBytes(item.FinalTargetPath);
        using var zip = ZipFile.OpenRead(item.FinalTargetPath);
        using var s = zip.GetEntry(item.DisplayName)!.Open();
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    [Theory]
    [InlineData(TransferMode.Copy)]
    [InlineData(TransferMode.Move)]
    [InlineData(TransferMode.HardLink)]
    [InlineData(TransferMode.SymbolicLink)]
    [InlineData(TransferMode.Zip)]
    public async Task RealRun_PutsEachFileWhereTheDryRunSaid(TransferMode mode)
    {
        // With default arguments the run is a dry run: it plans targets but must not create the
        // destination.
        var plan = await _sorter.ExecuteAsync(Config(mode));
        Assert.False(Directory.Exists(_dst));
        // Four planned targets, three loose files and the zip's entry, keyed so the real run can
        // be matched item by item.
        var planned = plan.Items.Where(i => i.TargetPath is not null).ToDictionary(SortSelection.GetItemKey, i => i.TargetPath);
        Assert.Equal(4, planned.Count);

        var processed = new List<ProcessItem>();
        // false makes the run real, and itemProcessed must fire once per item.
        var run = await _sorter.ExecuteAsync(Config(mode), false, itemProcessed: new Sync<ProcessItem>(processed.Add));
        Assert.Null(run.StopReason);
        Assert.Equal(run.Items.Count, processed.Distinct().Count());
        foreach (var item in run.Items.Where(i => i.TargetPath is not null))
        {
            Assert.Equal(planned[SortSelection.GetItemKey(item)], item.FinalTargetPath);
            Assert.Equal(_content[item.DisplayName], ReadTarget(item));
        }
        Assert.Equal(4, run.Stats.ProcessedCount);
        // Only Move takes the source file away.
        Assert.Equal(mode != TransferMode.Move, File.Exists(Path.Combine(_src, "Alpha (1990)(Acme).adf")));
        var m3u = Directory.GetFiles(_dst, "*.m3u", SearchOption.AllDirectories);
        // Zip mode writes no playlist. Otherwise the two-disk set gets a single M3U whose two
        // lines are paths, relative to its folder, that exist.
        if (mode == TransferMode.Zip) Assert.Empty(m3u);
        else
        {
            var lines = File.ReadAllLines(Assert.Single(m3u));
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(m3u[0])!, l))));
        }
    }

    [Fact]
    public async Task RunWithDat_AuditsIsolatesUnmatchedAndExportsEveryReport()
    {
        var config = Config(dat: WriteDat());
        Write("junk.bin");
        var run = await _sorter.ExecuteAsync(config, false);
        // The DAT has five roms and four are found, so 4 of 5 gives 80 percent, and Delta is the
        // one missing.
        Assert.Equal(5, run.Stats.DatTotalRoms);
        Assert.Equal(4, run.Stats.DatMatchedCount);
        Assert.Equal(80, run.Stats.DatCompletionPct);
        Assert.Equal("Delta (1993)(Acme).adf", Assert.Single(run.MissingRoms).Name);
        var junk = run.Items.Single(i => i.DisplayName == "junk.bin");
        Assert.Equal(FileStatus.Unmatched, junk.Status);
        // A file found in no DAT game goes to UnmatchedFolder under the destination and keeps its
        // name.
        Assert.Equal(Path.Combine(_dst, SortProcessorService.UnmatchedFolder, "junk.bin"), junk.FinalTargetPath);

        var dats = _sp.GetRequiredService<IDatService>();
        // The fix DAT holds only the missing game and its rom, as loading it back shows.
        var fix = await _sorter.ExportFixDatAsync(run.MissingRoms, run.DatCatalog!, Path.Combine(_root, "fix.dat"));
        var fixBack = await dats.LoadAsync(Path.Combine(_root, "fix.dat"));
        Assert.Equal("Delta (1993)(Acme)", Assert.Single(fixBack.Games).Name);
        Assert.Single(fixBack.Games[0].Roms);

        await _sorter.ExportReportToJsonAsync(run.Items, run.Stats, Path.Combine(_root, "r.json"));
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, "r.json")));
        // The JSON report uses camel-case property names and holds all five items.
        Assert.Equal(5, json.RootElement.GetProperty("items").GetArrayLength());
        Assert.Equal(4, json.RootElement.GetProperty("stats").GetProperty("datMatchedCount").GetInt32());
        await _sorter.ExportReportToCsvAsync(run.Items, Path.Combine(_root, "r.csv"));
        // One header line plus one line per item.
        Assert.Equal(6, File.ReadAllLines(Path.Combine(_root, "r.csv")).Length);
        await _sorter.ExportMissListToCsvAsync(run.MissingRoms, run.DatCatalog!, Path.Combine(_root, "m.csv"));
        // Game name, description, rom name, size and CRC in that order.
        Assert.StartsWith("Delta (1993)(Acme),Delta,Delta (1993)(Acme).adf,4,12345678", File.ReadAllLines(Path.Combine(_root, "m.csv"))[1]);
        await _sorter.ExportMissListToTxtAsync(run.MissingRoms, run.DatCatalog!, Path.Combine(_root, "m.txt"));
        // The game on its own line, then each missing rom indented by two spaces.
        Assert.StartsWith("Delta (1993)(Acme)\n  Delta (1993)(Acme).adf", File.ReadAllText(Path.Combine(_root, "m.txt")));
    }

    [Fact]
    public async Task AZipKnownByItsGameNameCountsAsNameMatchedInTheAudit()
    {
        var config = Config(dat: WriteDat());
        // With archive scanning off, the zip is known only by its file name, which equals a DAT
        // game name. It counts as name-matched rather than matched, and Delta stays missing.
        config.ScanArchives = false;
        var run = await _sorter.ExecuteAsync(config);
        Assert.Equal((3, 1, 1), (run.Stats.DatMatchedCount, run.Stats.DatNameMatchedCount, run.Stats.DatMissingCount));
    }

    [Fact]
    public async Task ASetZipLackingARomHasItMissingWhileARomTheCloneSharesWithItsParentIsPresentForBoth()
    {
        var config = Config(dat: WriteMameSets());
        (config.SourceDir, config.NamingConvention) = (Path.Combine(_root, "mame"), NamingConvention.Mame);
        // Removing pacman.6e from the parent's zip leaves exactly that rom missing, while
        // pacman.6f, which the clone shares, is present for both sets.
        using (var zip = ZipFile.Open(Path.Combine(_root, "mame", "pacman.zip"), ZipArchiveMode.Update)) zip.GetEntry("pacman.6e")!.Delete();
        var run = await _sorter.ExecuteAsync(config, isDryRun: true);
        Assert.Equal(("pacman", "pacman.6e"), (run.MissingRoms.Single().GameName, run.MissingRoms.Single().Name));
        Assert.Equal(1, run.Items.Single(i => i.DatGameName == "pacman").MameSet!.MissingRoms);
    }

    [Fact]
    public async Task ACopyRunWritesEachMameSetsZipWhole()
    {
        var config = Config(dat: WriteMameSets());
        (config.SourceDir, config.NamingConvention, config.Pattern) = (Path.Combine(_root, "mame"), NamingConvention.Auto, "{publisher}/{title}/");
        var run = await _sorter.ExecuteAsync(config, isDryRun: false);
        // Each set's zip is copied byte for byte into a publisher/title folder filled from the
        // DAT's manufacturer and description.
        foreach (var (set, title) in new[] { ("pacman", "Pac-Man"), ("puckman", "Puck Man") })
            Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "mame", set + ".zip")), File.ReadAllBytes(Path.Combine(_dst, "Namco", title, set + ".zip")));
        // One item per set zip, not per rom inside it.
        Assert.Equal(3, run.Items.Count);
    }

    [Fact]
    public async Task AutoConventionTakesTheDatsConvention()
    {
        var config = Config(dat: WriteMameSets());
        (config.SourceDir, config.NamingConvention) = (Path.Combine(_root, "mame"), NamingConvention.Auto);
        // The title coming from the DAT description shows that Auto took the DAT's MAME
        // convention, and MameExcludeBios marks every neogeo item Excluded.
        config.Filters = FilterConfig.FromSettings(new SortSettings { MameExcludeBios = true });
        var run = await _sorter.ExecuteAsync(config, isDryRun: true);
        Assert.Equal("Pac-Man", run.Items.First(i => i.DatGameName == "pacman").Parsed.Title);
        Assert.All(run.Items.Where(i => i.DatGameName == "neogeo"), i => Assert.Equal(FileStatus.Excluded, i.Status));
    }

    [Theory]
    [InlineData(DatExportFormat.LogiqxXml)]
    [InlineData(DatExportFormat.ClrMamePro)]
    public async Task ExportDat_IsReadBackByDatService(DatExportFormat format)
    {
        var run = await _sorter.ExecuteAsync(Config(dat: WriteDat()), false);
        var path = Path.Combine(_root, "out.dat");
        // Reading the export back must give the same game names, the four roms, their CRCs and
        // full 40-character SHA-1 values, in both formats.
        var written = await _sorter.ExportDatAsync(run.Items, path, format, run.DatCatalog);
        var back = await _sp.GetRequiredService<IDatService>().LoadAsync(path);
        Assert.Equal(written!.Games.Select(g => g.Name).Order(), back.Games.Select(g => g.Name).Order());
        Assert.Equal(4, back.Games.Sum(g => g.Roms.Count));
        Assert.All(back.Games.SelectMany(g => g.Roms), r => Assert.Equal(Crc(_content[r.Name]), r.Crc, ignoreCase: true));
        Assert.All(back.Games.SelectMany(g => g.Roms), r => Assert.Equal(40, r.Sha1?.Length));

        // The catalog export with Auto is expected to write XML, with as many games as it reports
        // kept.
        var catalog = await _sorter.ExportCatalogDatAsync(Config(dat: WriteDat()), path, DatExportFormat.Auto);
        Assert.StartsWith("<?xml", File.ReadAllText(path));
        Assert.Equal(catalog.KeptCount, (await _sp.GetRequiredService<IDatService>().LoadAsync(path)).Games.Count);
    }

    [Theory]
    [InlineData(CollisionMode.Skip)]
    [InlineData(CollisionMode.Overwrite)]
    [InlineData(CollisionMode.Rename)]
    public async Task SecondRun_NeedsAppendAndHonoursTheCollisionMode(CollisionMode mode)
    {
        // After the first run fills the destination, Alpha's source is changed, so the second run
        // has a differing file at an occupied target.
        var first = await _sorter.ExecuteAsync(Config(), false);
        var alpha = first.Items.Single(i => i.DisplayName.StartsWith("Alpha")).FinalTargetPath!;
        var old = _content["Alpha (1990)(Acme).adf"];
        Write("Alpha (1990)(Acme).adf", Bytes("changed"));

        var config = Config();
        config.CollisionMode = mode;
        // Without AppendToDestination, a non-empty destination stops the run with a reason.
        var refused = await _sorter.ExecuteAsync(config, false);
        Assert.Equal("sort.destination_not_empty", refused.StopReason?.Key);

        config.AppendToDestination = true;
        var second = await _sorter.ExecuteAsync(config, false);
        // The three unchanged files are found already in place, and only Alpha goes through the
        // collision mode. Skip leaves it with no target, Overwrite replaces the old bytes, and
        // Rename writes a (1) copy beside them.
        Assert.Equal(3, second.Stats.AlreadyInDestinationCount);
        var item = second.Items.Single(i => i.DisplayName.StartsWith("Alpha"));
        var renamed = Path.Combine(Path.GetDirectoryName(alpha)!, "Alpha (1990)(Acme) (1).adf");
        Assert.Equal(mode == CollisionMode.Overwrite ? Bytes("changed") : old, File.ReadAllBytes(alpha));
        Assert.Equal(mode switch { CollisionMode.Skip => null, CollisionMode.Rename => renamed, _ => alpha }, item.FinalTargetPath);
        Assert.Equal(mode == CollisionMode.Rename, File.Exists(renamed));
    }

    [Fact]
    public async Task ASecondSymbolicLinkRunFindsItsLinksInPlace()
    {
        var config = Config(TransferMode.SymbolicLink);
        await _sorter.ExecuteAsync(config, false);
        config.AppendToDestination = true;
        var second = await _sorter.ExecuteAsync(config, false);
        // The links left by the first run are found in place, so nothing is processed again.
        Assert.Equal((4, 0), (second.Stats.AlreadyInDestinationCount, second.Stats.ProcessedCount));
    }

    [Fact]
    public async Task ARenamedSetWritesItsOwnPlaylist()
    {
        await _sorter.ExecuteAsync(Config(), false);
        var m3u = Directory.GetFiles(_dst, "*.m3u", SearchOption.AllDirectories).Single();
        var old = File.ReadAllText(m3u);
        // Changing disk 2 makes the set clash on the second run. The set is renamed together and
        // writes its own playlist, while the first playlist keeps its text.
        Write("Beta (1991)(Acme)(Disk 2 of 2).adf", Bytes("changed"));
        var config = Config();
        config.AppendToDestination = true;
        await _sorter.ExecuteAsync(config, false);

        Assert.Equal(old, File.ReadAllText(m3u));
        var renamed = Path.Combine(Path.GetDirectoryName(m3u)!, "Beta (1991)(Acme) (1).m3u");
        Assert.All(File.ReadAllLines(renamed), l => Assert.EndsWith(" (1).adf", l));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ADiscsCueAndTracksStayTogetherAndThePlaylistNamesEachDiscByItsCue(bool withDat)
    {
        // Disc 1 is a cue with two track bins, and disc 2 a cue with one bin.
        string[] files = ["Star Voyage (USA) (Disc 1).cue", "Star Voyage (USA) (Disc 1) (Track 1).bin", "Star Voyage (USA) (Disc 1) (Track 2).bin",
            "Star Voyage (USA) (Disc 2).cue", "Star Voyage (USA) (Disc 2).bin"];
        foreach (var f in files) Write(f);
        var dat = Path.Combine(_root, "redump.dat");
        // Each disc becomes one game by cutting the name at " (Track" after dropping the
        // extension, so a cue and its tracks share a game.
        File.WriteAllText(dat, "<?xml version=\"1.0\"?><datafile><header><name>Redump</name></header>" + string.Concat(files.GroupBy(f => Path.GetFileNameWithoutExtension(f).Split(" (Track")[0])
            .Select(g => $"<game name=\"{g.Key}\"><description>{g.Key}</description>" + string.Concat(g.Select(f => $"<rom name=\"{f}\" size=\"{_content[f].Length}\" crc=\"{Crc(_content[f])}\"/>")) + "</game>")) + "</datafile>");
        var config = Config(dat: withDat ? dat : null);
        (config.NamingConvention, config.Pattern) = (NamingConvention.Redump, "{title}/");
        config.Filters = FilterConfig.FromSettings(new SortSettings { OneGameOneRom = true, NamingConvention = NamingConvention.Redump });
        var run = await _sorter.ExecuteAsync(config, isDryRun: false);

        // All five files must be kept with or without a DAT. The playlist lists only the two cue
        // files, and every file lands in the same folder.
        Assert.All(files, f => Assert.Equal(FileStatus.Valid, run.Items.Single(i => i.DisplayName == f).Status));
        var m3u = Directory.GetFiles(_dst, "Star Voyage*.m3u", SearchOption.AllDirectories);
        Assert.Equal(["Star Voyage (USA) (Disc 1).cue", "Star Voyage (USA) (Disc 2).cue"], File.ReadAllLines(Assert.Single(m3u)).Select(Path.GetFileName));
        Assert.Single(run.Items.Where(i => files.Contains(i.DisplayName)).Select(i => Path.GetDirectoryName(i.FinalTargetPath)).Distinct());
    }

    [Fact]
    public async Task WithoutADatOneGameOneRomKeepsOrDropsADiscsCueAndTracksTogether()
    {
        string[] files = ["Moon Run (USA).cue", "Moon Run (USA) (Track 1).bin", "Moon Run (USA) (Track 2).bin", "Moon Run (Japan).cue", "Moon Run (Japan) (Track 1).bin"];
        foreach (var f in files) Write(f);
        var config = Config();
        (config.NamingConvention, config.Pattern) = (NamingConvention.Redump, "{title}/");
        config.Filters = FilterConfig.FromSettings(new SortSettings { OneGameOneRom = true, NamingConvention = NamingConvention.Redump });
        // Each release's files must share a single status, and exactly one release stays Valid.
        var run = await _sorter.ExecuteAsync(config, isDryRun: true);

        var releases = run.Items.Where(i => i.DisplayName.StartsWith("Moon Run")).GroupBy(i => i.DisplayName.Contains("USA"));
        Assert.All(releases, r => Assert.Single(r.Select(i => i.Status).Distinct()));
        Assert.Single(releases, r => r.First().Status == FileStatus.Valid);
    }

    [Fact]
    public async Task ALoserToAPinnedWinnerIsLoggedWithItsReason()
    {
        Write("Alpha (1990)(Acme)(de).adf");
        var config = Config();
        config.Filters = FilterConfig.FromSettings(new SortSettings { OneGameOneRom = true, NamingConvention = NamingConvention.Tosec });
        // Pinning the (de) copy by its source path makes it the 1G1R winner, so the plain Alpha is
        // logged as skipped with the pinned reason.
        config.Filters.PinnedItemKeys = new HashSet<string> { Path.Combine(_src, "Alpha (1990)(Acme)(de).adf") };
        var logs = new List<LogMessage>();
        await _sorter.ExecuteAsync(config, logProgress: new Sync<LogMessage>(logs.Add));

        // Log arguments are name/value pairs, and the reason argument is itself a
        // LocalizedMessage.
        var line = Assert.Single(logs, l => l.Message.Args.Contains(("name", "Alpha (1990)(Acme).adf")) && l.Level == LogLevel.Skip);
        Assert.Equal("reason.1g1r_pinned", Assert.IsType<LocalizedMessage>(line.Message.Args.Single(a => a.Name == "reason").Value).Key);
    }

    [Fact]
    public async Task Move_IsJournalledAndTheCrcCacheFollowsTheFile()
    {
        var run = await _sorter.ExecuteAsync(Config(TransferMode.Move), false);
        // Each journal line is one JSON record: begin first, end last, with operation records in
        // between.
        var lines = File.ReadAllLines(run.JournalPath!).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal("begin", lines[0].GetProperty("run").GetString());
        Assert.Equal("end", lines[^1].GetProperty("run").GetString());
        var ops = lines.Where(l => l.TryGetProperty("op", out _)).GroupBy(l => l.GetProperty("op").GetString()).ToDictionary(g => g.Key!, g => g.Count());
        // The three loose files are moved, the zip's entry is extracted, and one playlist is
        // written.
        Assert.Equal(3, ops["Move"]);
        Assert.Equal(1, ops["Extract"]);
        Assert.Equal(1, ops["Playlist"]);

        var moved = run.Items.Single(i => i.DisplayName.StartsWith("Alpha"));
        // A new cache reading the same file shows the CRC now keyed by the target path and gone
        // for the old source path.
        var cache = new CrcCacheService(Path.Combine(_root, "crc_cache.json"));
        Assert.Equal(Crc(_content[moved.DisplayName]), cache.Get(moved.FinalTargetPath!), ignoreCase: true);
        Assert.Null(cache.Get(moved.SourcePath));
    }

    [Fact]
    public async Task PurgeDestination_QuarantinesFilesNotPartOfTheRun()
    {
        Directory.CreateDirectory(_dst);
        File.WriteAllText(Path.Combine(_dst, "stray.txt"), "old");
        var config = Config();
        config.PurgeDestination = true;
        var run = await _sorter.ExecuteAsync(config, false);
        // The stray file is moved under the quarantine path and counted once, and the run still
        // processes all four items.
        Assert.Equal(1, run.Quarantine?.PurgeCount);
        Assert.False(File.Exists(Path.Combine(_dst, "stray.txt")));
        Assert.Single(Directory.GetFiles(run.Quarantine!.Path, "stray.txt", SearchOption.AllDirectories));
        Assert.Equal(4, run.Stats.ProcessedCount);
    }

    [Fact]
    public async Task Cancellation_StopsWithAReasonAndAPartialResult()
    {
        using var cts = new CancellationTokenSource();
        // Cancelling after the first item with a target gives the stopped reason. The result still
        // lists all four items, one or two of them processed, and a journal exists.
        var run = await _sorter.ExecuteAsync(Config(), false, cancellationToken: cts.Token,
            itemProcessed: new Sync<ProcessItem>(i => { if (i.FinalTargetPath is not null) cts.Cancel(); }));
        Assert.Equal("sort.stopped", run.StopReason?.Key);
        Assert.Equal(4, run.Items.Count);
        Assert.InRange(run.Stats.ProcessedCount, 1, 2);
        Assert.NotNull(run.JournalPath);

        // A zip cut off by the stop is not left behind.
        using var zipCts = new CancellationTokenSource();
        var zipConfig = Config(TransferMode.Zip);
        // Append lets this run use the destination the first run filled; cancelling at the first
        // transferring message must leave no zip behind.
        zipConfig.AppendToDestination = true;
        var zipped = await _sorter.ExecuteAsync(zipConfig, false, cancellationToken: zipCts.Token,
            progress: new Sync<SortProgress>(p => { if (p.Message.Key == "sort.transferring") zipCts.Cancel(); }));
        Assert.Equal("sort.stopped", zipped.StopReason?.Key);
        Assert.Empty(Directory.GetFiles(_dst, "*.zip", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Selection_TransfersOnlyTheChosenUnitsAndWholeSets()
    {
        var plan = await _sorter.ExecuteAsync(Config());
        // Only Alpha and disk 1 are selected, yet disk 2 is transferred too because a set moves
        // whole, and Gamma is marked outside the selection.
        var keys = plan.Items.Where(i => i.DisplayName.StartsWith("Alpha") || i.DisplayName.Contains("Disk 1"))
            .Select(i => new SortSelectionUnit(SortSelection.GetItemKey(i), i.DisplayName));
        var run = await _sorter.ExecuteAsync(Config(), false, selection: new SortSelection(keys));
        var done = run.Items.Where(i => i.FinalTargetPath is not null).Select(i => i.DisplayName).Order().ToList();
        Assert.Equal(["Alpha (1990)(Acme).adf", "Beta (1991)(Acme)(Disk 1 of 2).adf", "Beta (1991)(Acme)(Disk 2 of 2).adf"], done);
        Assert.True(run.Items.Single(i => i.DisplayName.StartsWith("Gamma")).IsOutsideSelection);
    }

    [Fact]
    public void InspectDestination_TellsTheFolderState()
    {
        // A blank path gives NotSet and an absent folder Missing. Files in the quarantine folder
        // alone still count as Empty, while any other file, hidden ones included, makes it
        // NotEmpty.
        Assert.Equal(DestinationState.NotSet, _sorter.InspectDestination(" "));
        Assert.Equal(DestinationState.Missing, _sorter.InspectDestination(_dst));
        Directory.CreateDirectory(Path.Combine(_dst, SortProcessorService.QuarantineFolder));
        File.WriteAllText(Path.Combine(_dst, SortProcessorService.QuarantineFolder, "old.adf"), "x");
        Assert.Equal(DestinationState.Empty, _sorter.InspectDestination(_dst));
        File.WriteAllText(Path.Combine(_dst, ".hidden"), "x");
        Assert.Equal(DestinationState.NotEmpty, _sorter.InspectDestination(_dst));
    }
}
