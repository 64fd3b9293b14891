using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>Applies a run's <see cref="FilterConfig"/>: marks each dropped item Excluded with the reason.</summary>
public interface IRomFilterService
{
    /// <summary>Excludes, with a <c>reason.*</c> StatusReason, each Valid item a rule drops.</summary>
    void Apply(IReadOnlyList<ProcessItem> items, FilterConfig filters, DatCatalog? catalog,
        MameCategories? categories = null, MameRatings? ratings = null);
}
