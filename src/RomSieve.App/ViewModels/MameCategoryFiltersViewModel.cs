using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>The MAME category filter list: catver.ini's main categories kept, mature sets, arcade only.</summary>
public sealed class MameCategoryFiltersViewModel : MameFilterListViewModel
{
    /// <summary>Creates the list over the No-Intro section.</summary>
    public MameCategoryFiltersViewModel(ILocalizationService localization, NoIntroFiltersViewModel noIntro)
        : base(localization, noIntro)
    {
    }

    /// <summary>Keep sets catver.ini marks mature.</summary>
    public bool KeepMature
    {
        get => !NoIntro.ExcludeMameMature;
        set => NoIntro.ExcludeMameMature = !value;
    }

    /// <summary>Keep only arcade sets.</summary>
    public bool ArcadeOnly
    {
        get => NoIntro.MameArcadeOnly;
        set => NoIntro.MameArcadeOnly = value;
    }

    /// <summary>True when a catver.ini file gave categories.</summary>
    public bool HasCategories => Options.Count > 0;

    /// <summary>Lists the categories of a catver.ini file (none for null).</summary>
    public void Load(MameCategories? categories)
    {
        Options.Clear();
        foreach (var category in categories?.MainCategories ?? [])
            Add(category);
        OnPropertyChanged(nameof(HasCategories));
    }

    /// <inheritdoc />
    protected override bool IsKept(string value) => !NoIntro.MameExcludedGenres.Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    protected override void Apply(string value, bool isKept) =>
        NoIntro.MameExcludedGenres = isKept
            ? NoIntro.MameExcludedGenres.Where(g => !g.Equals(value, StringComparison.OrdinalIgnoreCase)).ToList()
            : [.. NoIntro.MameExcludedGenres, value];

    /// <inheritdoc />
    protected override void Sync()
    {
        base.Sync();
        OnPropertyChanged(nameof(KeepMature));
        OnPropertyChanged(nameof(ArcadeOnly));
    }
}
