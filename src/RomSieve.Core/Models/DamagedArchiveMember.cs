namespace RomSieve.Core.Models;

/// <summary>
/// An archive entry found damaged: the container's declared CRC-32 disagrees with a
/// recomputation, or extraction of the entry failed. <see cref="Error"/> carries the
/// error text when present.
/// </summary>
/// <param name="ExpectedCrc32">The archive's declared CRC-32 (empty when unavailable).</param>
/// <param name="ActualCrc32">Recomputed over the bytes that actually came back (empty when extraction failed).</param>
/// <param name="Error">Surfaced error text, when present.</param>
public sealed record DamagedArchiveMember(string MemberName, string ExpectedCrc32, string ActualCrc32, string? Error)
{
	/// <summary>
	/// The evidence line for this damage: the error text verbatim when one is on record,
	/// otherwise the CRC-mismatch message with both hashes slotted in.
	/// </summary>
	public LocalizedMessage Describe() => Error is { } message
		? LocalizedMessage.Verbatim(message)
		: LocalizedMessage.Create("reason.archive_crc_mismatch",
			("expected", ExpectedCrc32), ("actual", ActualCrc32));
}
