namespace RomSieve.Core.Models;

/// <summary>
/// Scan, install and reporting record. It mutates through every stage of the pipeline —
/// filtering, archive expansion, dedupe winner flags and install results.
/// </summary>
public sealed class ProcessItem
{
	/// <summary>Source path on disk (file or archive; member name recorded separately).</summary>
	public required string SourcePath { get; set; }

	/// <summary>Per-file Selection status.</summary>
	public FileStatus Status { get; set; }

	/// <summary>Release status, when one was determined.</summary>
	public FileStatus? ReleaseStatus { get; set; }

	/// <summary>
	/// Size in bytes of the file or archive member; for a member this is its own size, not the size
	/// of the archive at SourcePath.
	/// </summary>
	public required long FileSize { get; set; }

	/// <summary>Crc32.</summary>
	public string Crc32 { get; set; } = string.Empty;

	/// <summary>The parsed name.</summary>
	public required ParsedRomName Parsed { get; set; }

	/// <summary>True when the set has more than one media member.</summary>
	public bool IsMultiMedia
	{
		// The archive-derived flag, once set, takes precedence over the name parse, so an archive
		// whose members were expanded reports its real member count even when its name carries no
		// disc marker. While IsMultidisk stays null the parsed name decides.
		get => IsMultidisk ?? Parsed.IsMultiMedia;
	}

	/// <summary>Override for multi-media when member files were expanded from an archive index (left null until archive expansion runs).</summary>
	public bool? IsMultidisk { get; set; }

	/// <summary>True when every part of a multi-disc set is present.</summary>
	public bool IsMultidiskComplete { get; set; } = true;

	/// <summary>True when the item was identified by its name.</summary>
	public bool IsIdentifiedByName { get; set; }

	/// <summary>True when the item stands for a whole archive rather than a single member.</summary>
	public bool IsWholeArchive { get; set; }

	/// <summary>
	/// CHD details for the item, null when it is not a CHD image; the name is kept as it stands.
	/// </summary>
	public ChdInfo? Chd { get; set; }

	/// <summary>Full display name: archive member name if inside an archive, otherwise the filename.</summary>
	public string DisplayName => string.IsNullOrEmpty(ArchiveMember)
		? Path.GetFileName(SourcePath)
		: ArchiveMember!;

	/// <summary>Why the file got the status it did.</summary>
	public LocalizedMessage? StatusReason { get; set; }

	/// <summary>Target destination path after copy (null until install runs).</summary>
	public string? TargetPath { get; set; }

	/// <summary>Copy destination for this item; <see cref="TargetPath"/> matches this after install.</summary>
	public string? FinalTargetPath { get; set; }

	/// <summary>Error message (if an error occurred).</summary>
	public string? ErrorMessage { get; set; }

	/// <summary>File name used during installation (may differ from GameName after Rename).</summary>
	public string? TargetFilename { get; set; }

	/// <summary>Matched game name from DAT (for rename/tagging use).</summary>
	public string? DatGameName { get; set; }

	/// <summary>MD5 (filled by a hasher when used).</summary>
	public string? Md5 { get; set; }

	/// <summary>SHA1 (filled by a hasher when used).</summary>
	public string? Sha1 { get; set; }

	/// <summary>Archive path if the file is inside an archive.</summary>
	public string? ArchivePath { get; set; }

	/// <summary>Name of the specific file inside the archive (used to read the entry).</summary>
	public string? ArchiveMember { get; set; }

	/// <summary>Related items, such as siblings found in the same archive.</summary>
	public List<ProcessItem> RelatedItems { get; set; } = [];

	/// <summary>True if the item is outside the user's selection.</summary>
	public bool IsOutsideSelection { get; set; }

	/// <summary>True if the item is not isolated.</summary>
	public bool IsNotIsolated { get; set; }

	/// <summary>True if the item is outside the Size allowance.</summary>
	public bool IsOutsideBudget { get; set; }

	/// <summary>True if the item already exists in the destination folder.</summary>
	public bool IsAlreadyInDestination { get; set; }

	/// <summary>True when this item won the 1G1R dedupe family.</summary>
	public bool Is1G1RWinner { get; set; }

	/// <summary>Source/reference name of the 1G1R winner that eliminated this item.</summary>
	public string? WinnerReference { get; set; }

	/// <summary>Optional extra explanation for the 1G1R report.</summary>
	public LocalizedMessage? EliminationDetail { get; set; }

	/// <summary>1G1R tie-break rule that eliminated this item (for 1G1R family statistics).</summary>
	public TiebreakCriterion EliminatedBy { get; set; }

	/// <summary>The MAME-set verdict for this item, when it was checked against a MAME set.</summary>
	public MameSetInfo? MameSet { get; set; }
}
