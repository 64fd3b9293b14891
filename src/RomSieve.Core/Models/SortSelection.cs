/*
 * Holds the units a user picked for a sort run, indexed by key, and builds the string key that
 * identifies a single scanned item.
 */
namespace RomSieve.Core.Models;

/// <summary>
/// One selectable unit of a sort run.
/// </summary>
public sealed record SortSelectionUnit(
    string Key,
    string Label,
    IReadOnlySet<string>? ExpectedItemKeys = null,
    IReadOnlyList<string>? RequiredBy = null)
{
    /// <summary>
    /// Any non-null RequiredBy, even an empty list, marks the unit as a required set.
    /// </summary>
    public bool IsRequiredSet => RequiredBy is not null;
}

/// <summary>
/// A subset of sort selection units chosen by the user before copy.
/// </summary>
public sealed class SortSelection
{
    private readonly Dictionary<string, SortSelectionUnit> _units;

    public SortSelection(IEnumerable<SortSelectionUnit> units)
    {
        _units = new Dictionary<string, SortSelectionUnit>(StringComparer.Ordinal);
        // When keys repeat, the first unit wins and later ones are skipped. Keys compare
        // ordinally, so case matters.
        foreach (var unit in units)
            _units.TryAdd(unit.Key, unit);
    }

    public IReadOnlyCollection<SortSelectionUnit> Units => _units.Values;

    public int Count => _units.Count;

    public bool Contains(string unitKey) => _units.ContainsKey(unitKey);

    public bool TryGetUnit(string unitKey, out SortSelectionUnit unit) =>
        _units.TryGetValue(unitKey, out unit!);

    /// <summary>
    /// Plain files are keyed by path alone and archive members by "path|member", so members of the
    /// same archive get distinct keys.
    /// </summary>
    public static string GetItemKey(ProcessItem item) =>
        string.IsNullOrEmpty(item.ArchiveMember)
            ? item.SourcePath
            : item.SourcePath + "|" + item.ArchiveMember;
}
