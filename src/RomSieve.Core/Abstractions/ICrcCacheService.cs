using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>CRC32/SHA1 cache keyed by path, size and modification time, with the archive header cache beside it.</summary>
public interface ICrcCacheService
{
    string CachePath { get; }
    IHeaderCache Headers { get; }
    Task LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CancellationToken cancellationToken = default);
    string? Get(string path);
    string? GetSha1(string path);
    void Set(string path, string crc);
    void SetSha1(string path, string crc, string sha1);
    void Rename(string oldPath, string newPath);
}

/// <summary>Cache of archive central directories, CHD headers and damaged-member checks.</summary>
public interface IHeaderCache
{
    string CachePath { get; }
    IReadOnlyList<ArchiveMember> GetArchiveMembers(string archivePath, IChecksumService checksumService);
    ChdInfo? ReadChdInfo(string path, IChecksumService checksumService);
    IReadOnlyList<DamagedArchiveMember> FindDamagedMembers(string archivePath, IChecksumService checksumService, CancellationToken cancellationToken = default);
    void Reload();
    Task SaveAsync(CancellationToken cancellationToken = default);
}
