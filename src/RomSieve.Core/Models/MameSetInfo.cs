namespace RomSieve.Core.Models;

/// <summary>
/// The verdict of a MAME-set check: what the set lacks, which set it requires and,
/// for <see cref="RequiresBios"/> sets, which BIOS set (<see cref="BiosSet"/>).
/// </summary>
/// <param name="GameName">The DAT game or <c>&lt;software&gt;</c> name matched.</param>
/// <param name="MissingRoms">ROMs the set does not have.</param>
/// <param name="MissingDisks">CHD entries the set does not have.</param>
/// <param name="UnknownMembers">Internal files the DAT does not know.</param>
/// <param name="RequiredSet">The set the file actually lives in, when it differs from the game itself.</param>
public sealed record MameSetInfo(string GameName, int MissingRoms, int MissingDisks, int UnknownMembers, string? RequiredSet = null)
{
	/// <summary>Clones the set carries.</summary>
	public IReadOnlyList<string> HeldClones { get; init; } = [];

	/// <summary>How many clones the set still carries.</summary>
	public int ClonesHeld => HeldClones.Count;

	/// <summary>Whether the set holds every ROM, disc and device the DAT lists for the game.</summary>
	public bool IsComplete => MissingRoms == 0 && MissingDisks == 0 && MissingDevices.Count == 0;

	/// <summary>The distinct required sets the game spans.</summary>
	public IReadOnlyList<string> RequiredSets { get; init; } = [];

	/// <summary>Devices the set needs that are missing.</summary>
	public IReadOnlyList<string> MissingDevices { get; init; } = [];

	/// <summary>Whether the game can only run with a BIOS set.</summary>
	public bool RequiresBios { get; init; }

	/// <summary>The BIOS set name (only meaningful when <see cref="RequiresBios"/>).</summary>
	public string? BiosSet { get; init; }

	/// <summary>The software-list short name, <c>null</c> for an arcade entry.</summary>
	public string? SoftwareList { get; init; }

	/// <summary>Cache/export key: <c>&lt;list&gt;/&lt;software&gt;</c> for a list, otherwise the game name.</summary>
	public string SetKey => SetKeyOf(SoftwareList, GameName);

	/// <summary>Builds a set key: <c>&lt;list&gt;/&lt;software&gt;</c> for a list, otherwise the game name.</summary>
	public static string SetKeyOf(string? softwareList, string gameName) =>
		softwareList is not null ? softwareList + "/" + gameName : gameName;

	/// <summary>Whether the set requires another set that is not a BIOS.</summary>
	public bool IsSplit => RequiredSet is not null && !RequiresBios;

	/// <summary>Whether the set carries its clones (its own ROMs plus theirs).</summary>
	public bool IsMerged => ClonesHeld > 0;

	/// <summary>
	/// Record equality is overridden so the list properties compare by content; the generated
	/// record equality would compare HeldClones, RequiredSets and MissingDevices by reference.
	/// SoftwareList is compared so an arcade game and a list entry with the same name stay
	/// distinct. The element order of each list matters, so two verdicts holding the same clones in
	/// a different order are unequal.
	/// </summary>
	public bool Equals(MameSetInfo? other)
	{
		return other is not null
		       && GameName == other.GameName
		       && SoftwareList == other.SoftwareList
		       && MissingRoms == other.MissingRoms
		       && MissingDisks == other.MissingDisks
		       && UnknownMembers == other.UnknownMembers
		       && RequiredSet == other.RequiredSet
		       && RequiresBios == other.RequiresBios
		       && BiosSet == other.BiosSet
		       && HeldClones.SequenceEqual(other.HeldClones)
		       && RequiredSets.SequenceEqual(other.RequiredSets)
		       && MissingDevices.SequenceEqual(other.MissingDevices);
	}

	/// <summary>
	/// Hashes SetKey, which already folds in SoftwareList and GameName, and ClonesHeld rather than
	/// the clone names, so equal instances always hash alike. Verdicts that differ only in the
	/// contents of RequiredSets, MissingDevices or HeldClones share a hash and are told apart by
	/// Equals.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(
		SetKey, MissingRoms, MissingDisks, UnknownMembers, RequiredSet, ClonesHeld, RequiresBios, BiosSet);
}
