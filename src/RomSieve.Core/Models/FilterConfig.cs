namespace RomSieve.Core.Models;

/// <summary>
/// Post-parse filtering and 1G1R settings of one run, built from <see cref="SortSettings"/>.
/// </summary>
public sealed class FilterConfig
{
    /// <summary>
    /// Snapshot of the settings the filters and the choice read: the Exclude* (TOSEC),
    /// NoIntroExclude* and Mame* rules, the language/country filters and priorities, and the 1G1R
    /// options. Its priority codes are normalised.
    /// </summary>
    public SortSettings Settings { get; init; } = new();

    /// <summary>Item keys (<see cref="SortSelection.GetItemKey"/>) the user pinned as their game's winner.</summary>
    public IReadOnlySet<string> PinnedItemKeys { get; set; } = new HashSet<string>();

    /// <summary>A config over a clone of <paramref name="settings"/>, with normalised priority codes.</summary>
    public static FilterConfig FromSettings(SortSettings settings)
    {
        var snapshot = settings.Clone();
        snapshot.PriorityLanguages = SortSettings.NormalizeLanguageCodes(settings.PriorityLanguages);
        snapshot.PriorityCountries = SortSettings.NormalizeCountryCodes(settings.PriorityCountries);
        return new FilterConfig { Settings = snapshot };
    }

    /// <summary>The user's tie-break order for the convention, normalised and with the region mode applied.</summary>
    public IReadOnlyList<TiebreakCriterion> TiebreakOrderFor(NamingConvention convention)
    {
        var order = TiebreakOrder.OrderConventionOf(convention) switch
        {
            NamingConvention.NoIntro => Settings.NoIntroTiebreakOrder,
            NamingConvention.Redump => Settings.RedumpTiebreakOrder,
            NamingConvention.Mame => Settings.MameTiebreakOrder,
            NamingConvention.MameSoftwareList => Settings.SoftwareListTiebreakOrder,
            _ => Settings.TosecTiebreakOrder,
        };
        return TiebreakOrder.ApplyRegionMode(order, convention, Settings.RegionPriorityMode);
    }
}
