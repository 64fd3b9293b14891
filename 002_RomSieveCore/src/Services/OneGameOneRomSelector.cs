using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Keeps one release per game (1G1R) by the convention's tie-break order.</summary>
public sealed class OneGameOneRomSelector(IReleaseScoringService scoring)
{
    /// <summary>
    /// Groups the Valid items into families (DAT parent/clone, else title) and picks each winner;
    /// losers become Excluded with EliminatedBy, WinnerReference and EliminationDetail set.
    /// </summary>
    public void Select(IReadOnlyList<ProcessItem> items, SortConfig config, DatCatalog? catalog) =>
        throw new NotImplementedException();

    /// <summary>Re-runs the choice for one family; a winner the user pinned stays the winner.</summary>
    public void SelectFamily(IList<ProcessItem> family, SortConfig config, DatCatalog? catalog, ProcessItem? pinned = null) =>
        throw new NotImplementedException();
}
