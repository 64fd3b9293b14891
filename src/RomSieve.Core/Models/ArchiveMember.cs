namespace RomSieve.Core.Models;

/// <summary>
/// An internal archive entry together with its CRC32 from the archive's directory.
/// Lets identification match an entry by hash without reading the compressed entry.
/// <paramref name="Crc32"/> is empty when the container stores none for this entry.
/// </summary>
public sealed record ArchiveMember(string ArchivePath, string MemberName, long Size, string Crc32);
