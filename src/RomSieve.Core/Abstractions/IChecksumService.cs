using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>Checksums of files and zip members, zip central directories and CHD headers.</summary>
public interface IChecksumService
{
    /// <summary>CRC32 (8 upper-case hex) of a file, or of one member when <paramref name="archiveMember"/> is given.</summary>
    Task<string> ComputeCrc32Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default);

    /// <summary>SHA1 (40 lower-case hex) of a file, or of one member when <paramref name="archiveMember"/> is given.</summary>
    Task<string> ComputeSha1Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default);

    /// <summary>The members of a zip with the CRC32 its central directory declares.</summary>
    IReadOnlyList<ArchiveMember> GetArchiveMembers(string archivePath);

    /// <summary>CHD header details, null when the file is not a readable CHD.</summary>
    ChdInfo? ReadChdInfo(string path);

    /// <summary>Members whose bytes do not match their declared CRC32, or that fail to extract.</summary>
    IReadOnlyList<DamagedArchiveMember> FindDamagedMembers(string archivePath, CancellationToken cancellationToken);
}
