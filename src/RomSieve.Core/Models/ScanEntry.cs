namespace RomSieve.Core.Models;

/// <summary>
/// A single file discovered during scanning: path, size and an optional archive pseudo-path.
///
/// If <see cref="ArchivePath"/> is provided, this entry is a member INSIDE an archive
/// (e.g. rom.bin inside file.zip). <see cref="SourcePath"/> points to the real file
/// on disk (the archive itself).
/// </summary>
/// <param name="SourcePath">Absolute path to the real file on disk (for regular files: the file; for archive members: the archive).</param>
/// <param name="FileSize">Uncompressed file size in bytes.</param>
/// <param name="ArchivePath">When set, the file path inside the archive (pseudo-path for display).</param>
/// <param name="ArchiveMember">When set, the archive member name (used for reading).</param>
/// <param name="PrecomputedCrc">CRC32 from the archive central directory (8 hex) — avoids reading the entry.</param>
/// <param name="RelatedEntries">Sibling members of the same archive.</param>
public sealed record ScanEntry(string SourcePath, long FileSize, string? ArchivePath = null, string? ArchiveMember = null, string? PrecomputedCrc = null, IReadOnlyList<ScanEntry>? RelatedEntries = null)
{
	/// <summary>Display name (filename or member name).</summary>
	public string DisplayName => string.IsNullOrEmpty(ArchiveMember)
		? Path.GetFileName(SourcePath)
		: ArchiveMember!;

	/// <summary>
	/// Sibling members of the same archive; empty when none were supplied.
	/// </summary>
	public IReadOnlyList<ScanEntry> RelatedEntries { get; init; } = RelatedEntries ?? [];
}
