using System.Globalization;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>
/// The MAME rating filter list: one box per rating the ratings file gives, plus unrated sets. The
/// kept ratings are always the top ones (from the minimum rating up), so checking a rating keeps it
/// and every higher one, and unchecking drops it and every lower one.
/// </summary>
public sealed class MameRatingFiltersViewModel : MameFilterListViewModel
{
    private const string Unrated = "unrated";

    /// <summary>Creates the list over the No-Intro section.</summary>
    public MameRatingFiltersViewModel(ILocalizationService localization, NoIntroFiltersViewModel noIntro)
        : base(localization, noIntro)
    {
    }

    /// <summary>True when a ratings file gave ratings.</summary>
    public bool HasRatings => Options.Count > 0;

    /// <summary>Lists the ratings of a ratings file (none for null).</summary>
    public void Load(MameRatings? ratings)
    {
        Options.Clear();
        if (ratings is not null)
        {
            foreach (var rating in ratings.Values)
                Add(rating.ToString(CultureInfo.InvariantCulture));
            Add(Unrated);
        }
        OnPropertyChanged(nameof(HasRatings));
    }

    /// <inheritdoc />
    protected override string LabelOf(string value) => value == Unrated ? Localization.Tr("filters.rating_unrated") : value;

    /// <inheritdoc />
    protected override bool IsKept(string value) =>
        value == Unrated ? !NoIntro.ExcludeMameUnrated : int.Parse(value, CultureInfo.InvariantCulture) >= NoIntro.MameMinimumRating;

    /// <inheritdoc />
    protected override void Apply(string value, bool isKept)
    {
        if (value == Unrated)
        {
            NoIntro.ExcludeMameUnrated = !isKept;
            return;
        }
        int rating = int.Parse(value, CultureInfo.InvariantCulture);
        NoIntro.MameMinimumRating = isKept ? rating : rating + 1;
    }
}
