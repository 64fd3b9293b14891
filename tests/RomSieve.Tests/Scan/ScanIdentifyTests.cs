/*
 * Runs the scan-then-identify pipeline on real files in a fresh temporary directory. RomScanner
 * lists entries under the source folder, and RomIdentifier hashes them and matches them against an
 * in-memory DAT catalog; the tests then check the resulting ProcessItem list. Each run builds a
 * new CrcCacheService on the same JSON path, so a second run shows whether the checksums and
 * archive listings saved by the first are reused. CountingChecksums wraps the real checksum
 * service and counts the reads a filled cache should spare. The CHD test needs the external chdman
 * tool and returns early without it.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Scan;

public sealed class ScanIdentifyTests : IDisposable
{
    // CRC32 of "123456789" is the standard check value.
    private const string Check = "123456789", CheckCrc = "CBF43926";
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so every test starts
    /// with an empty tree that is deleted recursively at the end.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("rs-scan").FullName;
    private string Src => Path.Combine(_root, "src");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task Folder_IsIdentifiedAgainstDat_AndCachesAreReusedOnSecondScan()
    {
        Write("a.bin", Check);
        Write("copy/a.bin", Check);
        Write("other.bin", "no such rom");
        Write("Named Game.bin", "renamed bytes");
        MakeZip("set.zip", CompressionLevel.Optimal, ("m1.bin", "member one"), ("m2.bin", Check));
        // Game A matches a.bin by size 9 and CRC, and Set matches the zip member m1.bin by its
        // computed CRC. Named Game lists a size-1 ROM that no file here has, so Named Game.bin can
        // be found only by its file name.
        var catalog = new DatCatalog { Games = [Game("Game A", new DatRomEntry("a.bin", 9, CheckCrc)),
            Game("Set", new DatRomEntry("m1.bin", 10, Crc("member one"))), Game("Named Game", new DatRomEntry("x.bin", 1, "00000000"))] };
        var config = new SortConfig { SourceDir = Src, DestinationDir = Path.Combine(_root, "dst"), VerifySha1 = true, HashingParallelism = 0 };

        var counting = new CountingChecksums();
        var items = await Run(counting, config, catalog);

        // While archives are scanned, the zip itself is not an item but its two members are.
        // Ordinal order puts "Named Game.bin" first because 'N' (0x4E) sorts before 'a' (0x61).
        Assert.Equal(["Named Game.bin", "a.bin", "a.bin", "m1.bin", "m2.bin", "other.bin"], items.Select(i => i.DisplayName).Order(StringComparer.Ordinal));
        var a = items.Single(i => i.SourcePath == Path.Combine(Src, "a.bin"));
        Assert.Equal((FileStatus.Valid, CheckCrc, "Game A"), (a.Status, a.Crc32, a.DatGameName));
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(Encoding.ASCII.GetBytes(Check))), a.Sha1);
        // Both a.bin files hold the same bytes; the one under copy/ comes later in path order, so
        // it is the one marked Duplicate.
        Assert.Equal(FileStatus.Duplicate, items.Single(i => i.SourcePath.Contains("copy")).Status);
        var m1 = items.Single(i => i.ArchiveMember == "m1.bin");
        // A member's ArchivePath is the zip's full path joined to the member name with a forward
        // slash.
        Assert.Equal((FileStatus.Valid, "Set", Path.Combine(Src, "set.zip") + "/m1.bin"), (m1.Status, m1.DatGameName, m1.ArchivePath));
        // Members of one archive are linked, so m1 carries m2 as its only related item.
        Assert.Equal("m2.bin", Assert.Single(m1.RelatedItems).ArchiveMember);
        // m2 is a copy of a.bin, found after it in path order.
        Assert.Equal(FileStatus.Duplicate, items.Single(i => i.ArchiveMember == "m2.bin").Status);
        var named = items.Single(i => i.DisplayName == "Named Game.bin");
        Assert.True(named.IsIdentifiedByName);
        Assert.Equal("Named Game", named.DatGameName);
        var other = items.Single(i => i.DisplayName == "other.bin");
        Assert.Equal((FileStatus.Unmatched, "reason.not_in_dat"), (other.Status, other.StatusReason?.Key));
        Assert.True(counting.Reads > 0);

        // A new cache instance on the same files: nothing is hashed or listed again.
        var again = new CountingChecksums();
        var second = await Run(again, config, catalog);
        // Zero counted reads through a new cache object means the first run saved checksums and
        // archive listings to disk and this run loaded them.
        Assert.Equal(0, again.Reads);
        Assert.Equal(items.Select(i => (i.Crc32, i.Sha1, i.Status)), second.Select(i => (i.Crc32, i.Sha1, i.Status)));

        // Without a DAT nothing is unmatched.
        Assert.DoesNotContain(await Run(again, config, null), i => i.Status == FileStatus.Unmatched);

        // With archives not scanned, a zip is one file.
        config.ScanArchives = false;
        Assert.Contains(await Run(again, config, null), i => i.DisplayName == "set.zip" && i.ArchiveMember is null);
    }

    [Fact]
    public async Task DamagedZipMember_IsError_OnlyWhenArchiveContentsAreVerified()
    {
        var zip = MakeZip("bad.zip", CompressionLevel.NoCompression, ("x.bin", Check), ("ok.bin", "fine"));
        var bytes = File.ReadAllBytes(zip);
        // With NoCompression the member bytes are stored verbatim, so this finds x.bin's data in
        // the file. Flipping its first byte leaves the CRC recorded in the zip headers unchanged
        // but no longer true.
        bytes[bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes(Check))] ^= 0xFF;
        File.WriteAllBytes(zip, bytes);
        var config = new SortConfig { SourceDir = Src, DestinationDir = _root };

        // Only x.bin is reported, and its expected CRC is the one the archive recorded, still the
        // check value.
        var damaged = Assert.Single(new ChecksumService().FindDamagedMembers(zip, default));
        Assert.Equal(("x.bin", CheckCrc), (damaged.MemberName, damaged.ExpectedCrc32));

        // Without VerifyArchiveContents the damage goes unseen, and every item is Valid, the
        // damaged member included.
        Assert.All(await Run(new CountingChecksums(), config, null), i => Assert.Equal(FileStatus.Valid, i.Status));
        config.VerifyArchiveContents = true;
        var items = await Run(new CountingChecksums(), config, null);
        var x = items.Single(i => i.ArchiveMember == "x.bin");
        Assert.Equal(FileStatus.Error, x.Status);
        Assert.Equal("reason.archive_crc_mismatch", x.StatusReason?.Key);
        Assert.Equal(FileStatus.Valid, items.Single(i => i.ArchiveMember == "ok.bin").Status);

        // A file that cannot be read is an Error with the system's message.
        var missing = await Identifier(new CountingChecksums(), Cache()).IdentifyAsync([new ScanEntry(Path.Combine(_root, "gone.bin"), 1)], config, null);
        Assert.Equal(FileStatus.Error, missing[0].Status);
        Assert.NotNull(missing[0].StatusReason?.Text);
    }

    [Fact]
    public async Task ChdInChdDir_IsReadWithChdman_AndMatchedBySha1()
    {
        var chdDir = Directory.CreateDirectory(Path.Combine(_root, "chd")).FullName;
        Directory.CreateDirectory(Src);
        // The relative path climbs out of src, so raw.img lands in the temp root and is not
        // scanned. Its 65536 bytes equal the 2 cylinders × 2 heads × 32 sectors × 512 bytes
        // geometry passed to createhd.
        var raw = Write("../raw.img", new string('r', 65536));
        // Forty sectors of 2352 bytes form the cue's single MODE1/2352 track, which ReadChdInfo
        // later reports with a count of 40.
        File.WriteAllBytes(Path.Combine(_root, "track.bin"), new byte[2352 * 40]);
        File.WriteAllText(Path.Combine(_root, "disc.cue"), "FILE \"track.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n");
        // No chdman on this machine: nothing to test.
        if (!Chdman("createhd", "-i", raw, "-o", Path.Combine(chdDir, "hdd.chd"), "-chs", "2,2,32", "-ss", "512")) return;
        Assert.True(Chdman("createcd", "-i", Path.Combine(_root, "disc.cue"), "-o", Path.Combine(chdDir, "disc.chd")));

        var service = new ChecksumService();
        var hd = service.ReadChdInfo(Path.Combine(chdDir, "hdd.chd"))!;
        Assert.Equal((5, 65536L, ChdMediaKind.HardDisk, false), (hd.Version, hd.LogicalBytes, hd.MediaKind, hd.IsDifferential));
        // RawSha1 equals the SHA-1 of raw.img, the data the disk image was built from.
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(raw))), hd.RawSha1);
        var cd = service.ReadChdInfo(Path.Combine(chdDir, "disc.chd"))!;
        Assert.Equal(ChdMediaKind.Cd, cd.MediaKind);
        Assert.Equal(new ChdTrack(1, "MODE1_RAW", 40), Assert.Single(cd.Tracks));
        Assert.Null(service.ReadChdInfo(raw));

        // hdgame is matched by the CHD's Sha1, while cdgame gives no hash, so disc.chd can match
        // it only by name.
        var catalog = new DatCatalog { Games = [Game("hdgame", new DatRomEntry("hdd", 0, "") { Sha1 = hd.Sha1, IsDisk = true }),
            Game("cdgame", new DatRomEntry("disc", 0, "") { IsDisk = true })] };
        // CHDs are picked up from ChdDir even though it lies outside SourceDir.
        var config = new SortConfig { SourceDir = Src, DestinationDir = _root, ChdDir = chdDir, NamingConvention = NamingConvention.Mame };
        var items = await Run(new CountingChecksums(), config, catalog);
        var hdItem = items.Single(i => i.DisplayName == "hdd.chd");
        Assert.Equal((FileStatus.Valid, "hdgame", hd.Sha1), (hdItem.Status, hdItem.DatGameName, hdItem.Sha1));
        Assert.Equal(FileStatus.Unmatched, items.Single(i => i.DisplayName == "disc.chd").Status);

        // MAME disks may be matched by their name.
        config.MatchChdByName = true;
        var byName = (await Run(new CountingChecksums(), config, catalog)).Single(i => i.DisplayName == "disc.chd");
        Assert.Equal((FileStatus.Valid, "cdgame", true), (byName.Status, byName.DatGameName, byName.IsIdentifiedByName));
    }

    private CrcCacheService Cache() => new(Path.Combine(_root, "cache", "crc_cache.json"));

    private static RomIdentifier Identifier(IChecksumService checksums, ICrcCacheService cache) =>
        new(checksums, cache, new RomNameParser(new TosecParser(), new NoIntroRedumpParser(), new MameDescriptionParser()));

    /// <summary>
    /// The scanner and the identifier share one checksum service and one cache, so reads made while
    /// listing and while hashing land in the same counter.
    /// </summary>
    private async Task<List<ProcessItem>> Run(IChecksumService checksums, SortConfig config, DatCatalog? catalog)
    {
        var cache = Cache();
        var entries = await new RomScanner(checksums, cache).ScanAsync(config);
        return await Identifier(checksums, cache).IdentifyAsync(entries, config, catalog);
    }

    private string Write(string relative, string text)
    {
        // GetFullPath resolves ".." so callers can place files beside src as well as inside it.
        var path = Path.GetFullPath(Path.Combine(Src, relative));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private string MakeZip(string name, CompressionLevel level, params (string Name, string Text)[] members)
    {
        var path = Path.Combine(Directory.CreateDirectory(Src).FullName, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (member, text) in members)
        {
            // Each entry stream is disposed before the next CreateEntry, because a ZipArchive in
            // Create mode allows only one open entry at a time.
            using var stream = zip.CreateEntry(member, level).Open();
            stream.Write(Encoding.ASCII.GetBytes(text));
        }
        return path;
    }

    private static string Crc(string text)
    {
        // Expected DAT CRCs come from the same service the scan uses. The temp file is deleted
        // even if hashing throws.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        try { return new ChecksumService().ComputeCrc32Async(path).Result; } finally { File.Delete(path); }
    }

    private static DatGame Game(string name, DatRomEntry rom) => new() { Name = name, Roms = [rom] };

    private static bool Chdman(params string[] args)
    {
        try
        {
            var start = new ProcessStartInfo("chdman", [.. args, "-f"]) { RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start)!;
            // Stderr is drained in the background while stdout is read to the end, so a full,
            // unread pipe cannot block chdman.
            _ = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when chdman cannot be launched, and that counts
            // as having no chdman.
            return false;
        }
    }

    /// <summary>Counts the reads that a filled cache should spare.</summary>
    private sealed class CountingChecksums : IChecksumService
    {
        private readonly ChecksumService _inner = new();
        private int _reads;
        public int Reads => _reads;

        public Task<string> ComputeCrc32Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default)
        {
            // The atomic increment counts calls made on concurrent threads correctly.
            Interlocked.Increment(ref _reads);
            return _inner.ComputeCrc32Async(path, archiveMember, cancellationToken);
        }

        public Task<string> ComputeSha1Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default)
        {
            // Zip members have no cache entry of their own.
            if (archiveMember is null) Interlocked.Increment(ref _reads);
            return _inner.ComputeSha1Async(path, archiveMember, cancellationToken);
        }

        public IReadOnlyList<ArchiveMember> GetArchiveMembers(string archivePath)
        {
            // Listing an archive's members also counts as a read, so a reused listing shows up as
            // zero.
            Interlocked.Increment(ref _reads);
            return _inner.GetArchiveMembers(archivePath);
        }

        public ChdInfo? ReadChdInfo(string path) => _inner.ReadChdInfo(path);

        public IReadOnlyList<DamagedArchiveMember> FindDamagedMembers(string archivePath, CancellationToken cancellationToken) =>
            _inner.FindDamagedMembers(archivePath, cancellationToken);
    }
}
