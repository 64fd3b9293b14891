/*
 * Tests the two on-disk caches. CrcCacheService keeps a CRC and SHA-1 per file path, and
 * HeaderCacheService keeps each archive's member listing and damage result. Both drop an entry
 * once the file changes, both survive a save and reload, and both must ignore a corrupt cache file
 * rather than fail. Fake checksum services count calls to show when a cached answer replaced real
 * work.
 */
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Services;

public class CrcCacheServiceTests
{
    [Fact]
    public async Task Checksums_hit_go_stale_on_change_and_survive_a_save()
    {
        using var dir = new TempDir();
        var rom = dir.File("game.bin");
        File.WriteAllText(rom, "abc");
        var cache = new CrcCacheService(dir.File("crc_cache.json"));
        // SetSha1 stores the CRC and the SHA-1 together, and Get answers with the CRC.
        cache.SetSha1(rom, "352441C2", "a9d6c8324dd7c13bf798e82164c14c0bfe27f39f");
        Assert.Equal("352441C2", cache.Get(rom));

        await cache.SaveAsync();
        // The new instance sees the saved values without an explicit LoadAsync, so its constructor
        // reads the file.
        var reloaded = new CrcCacheService(dir.File("crc_cache.json"));
        Assert.Equal("352441C2", reloaded.Get(rom));
        Assert.Equal("a9d6c8324dd7c13bf798e82164c14c0bfe27f39f", reloaded.GetSha1(rom));

        var moved = dir.File("moved.bin");
        File.Move(rom, moved);
        // Rename carries the entry to the new path, and since the content is unchanged it stays
        // valid there.
        reloaded.Rename(rom, moved);
        Assert.Equal("352441C2", reloaded.Get(moved));

        File.WriteAllText(moved, "abcd");
        // The file grew from 3 to 4 bytes, so its entry is stale and Get returns null.
        Assert.Null(reloaded.Get(moved));
    }

    [Fact]
    public async Task A_corrupt_cache_file_is_dropped()
    {
        using var dir = new TempDir();
        var rom = dir.File("game.bin");
        File.WriteAllText(rom, "abc");
        var path = dir.File("crc_cache.json");
        // In a $$ raw string, {{...}} interpolates and single braces stay literal JSON.
        // Backslashes are doubled so a Windows path remains a valid JSON string, and the size
        // field holds text, which the loader must reject.
        File.WriteAllText(path, $$"""{ "{{rom.Replace("\\", "\\\\")}}": [1, "not a size", "X"] }""");
        var cache = new CrcCacheService(path);
        Assert.Null(cache.Get(rom));
        File.WriteAllText(path, "garbage");
        // Reloading from unparseable text neither throws nor brings anything back.
        await cache.LoadAsync();
        Assert.Null(cache.Get(rom));
    }
}

public class HeaderCacheServiceTests
{
    /// <summary>Answers one member per archive and counts how often it was asked.</summary>
    private sealed class CountingChecksums : IChecksumService
    {
        public int MemberCalls, DamageCalls;
        /// <summary>
        /// The hashing members throw, so any attempt by the cache to hash fails the test.
        /// </summary>
        public Task<string> ComputeCrc32Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<string> ComputeSha1Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IReadOnlyList<ArchiveMember> GetArchiveMembers(string archivePath)
        {
            MemberCalls++;
            return [new ArchiveMember(archivePath, "a.rom", 3, "352441C2")];
        }
        public ChdInfo? ReadChdInfo(string path) => null;
        public IReadOnlyList<DamagedArchiveMember> FindDamagedMembers(string archivePath, CancellationToken cancellationToken)
        {
            DamageCalls++;
            return [];
        }
    }

    [Fact]
    public async Task Members_hit_go_stale_on_change_and_are_read_back_after_a_save()
    {
        using var dir = new TempDir();
        var zip = dir.File("set.zip");
        File.WriteAllText(zip, "zip1");
        var fake = new CountingChecksums();
        var cache = new HeaderCacheService(dir.File(HeaderCacheService.FileName));

        Assert.Equal("a.rom", cache.GetArchiveMembers(zip, fake).Single().MemberName);
        cache.GetArchiveMembers(zip, fake);
        Assert.Empty(cache.FindDamagedMembers(zip, fake));
        cache.FindDamagedMembers(zip, fake);
        // The second calls are served from memory, so there is one listing and one damage scan in
        // total; an empty damage result is cached too.
        Assert.Equal((1, 1), (fake.MemberCalls, fake.DamageCalls));

        await cache.SaveAsync();
        var fresh = new CountingChecksums();
        var reloaded = new HeaderCacheService(dir.File(HeaderCacheService.FileName));
        Assert.Equal("352441C2", reloaded.GetArchiveMembers(zip, fresh).Single().Crc32);
        reloaded.FindDamagedMembers(zip, fresh);
        // The reloaded cache answers both questions from the file with zero calls.
        Assert.Equal((0, 0), (fresh.MemberCalls, fresh.DamageCalls));

        File.WriteAllText(zip, "zip 2");
        // "zip 2" is 5 bytes against 4 before, so the listing is stale and is read again.
        reloaded.GetArchiveMembers(zip, fresh);
        Assert.Equal(1, fresh.MemberCalls);
    }

    [Fact]
    public void A_corrupt_cache_file_is_dropped()
    {
        using var dir = new TempDir();
        var zip = dir.File("set.zip");
        File.WriteAllText(zip, "zip1");
        File.WriteAllText(dir.File(HeaderCacheService.FileName), """{ "format": 1, "archives": { "x": [1] } }""");
        var fake = new CountingChecksums();
        // A malformed archive entry in the file must not stop construction, and the listing still
        // comes from the fake.
        new HeaderCacheService(dir.File(HeaderCacheService.FileName)).GetArchiveMembers(zip, fake);
        Assert.Equal(1, fake.MemberCalls);
    }
}
