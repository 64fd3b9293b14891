using RomSieve.Core.Abstractions;

namespace RomSieve.App.ViewModels;

/// <summary>The MAME cabinet filter list.</summary>
public sealed class MameCabinetFiltersViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly NoIntroFiltersViewModel _noIntro;

    /// <summary>Creates the list over the No-Intro section.</summary>
    public MameCabinetFiltersViewModel(ILocalizationService localization, NoIntroFiltersViewModel noIntro)
    {
        _localization = localization;
        _noIntro = noIntro;
    }

    /// <summary>Re-reads the labels after a language switch.</summary>
    public void RefreshTranslations()
    {
    }
}
