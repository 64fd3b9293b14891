namespace RomSieve.Core.Models;

/// <summary>
/// Outcome of validating a target pattern.
/// Holds unknown variables and a bracket balance flag; <see cref="IsValid"/> is derived from them.
/// </summary>
public sealed record PatternCheck(IReadOnlyList<string> UnknownVariables, bool HasUnbalancedBraces)
{
	/// <summary>
	/// True when the pattern has no unknown variables and balanced braces.
	/// </summary>
	public bool IsValid => UnknownVariables.Count == 0 && !HasUnbalancedBraces;
}
