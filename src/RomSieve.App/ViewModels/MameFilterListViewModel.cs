using System.Collections.ObjectModel;
using RomSieve.Core.Abstractions;

namespace RomSieve.App.ViewModels;

/// <summary>
/// A MAME filter shown as option check boxes (a checked box keeps its machines); the kept state
/// lives in the No-Intro section's settings and is re-read whenever that section changes.
/// </summary>
public abstract class MameFilterListViewModel : ViewModelBase
{
    private bool _syncing;

    /// <summary>Creates the list over the No-Intro section.</summary>
    protected MameFilterListViewModel(ILocalizationService localization, NoIntroFiltersViewModel noIntro)
    {
        Localization = localization;
        NoIntro = noIntro;
        noIntro.PropertyChanged += (_, _) => Sync();
    }

    /// <summary>The UI text service.</summary>
    protected ILocalizationService Localization { get; }

    /// <summary>The section holding the settings.</summary>
    protected NoIntroFiltersViewModel NoIntro { get; }

    /// <summary>The check boxes (Label, IsKept).</summary>
    public ObservableCollection<SelectOptionItem<string>> Options { get; } = [];

    /// <summary>Whether the settings keep <paramref name="value"/>.</summary>
    protected abstract bool IsKept(string value);

    /// <summary>Writes a check box's new state into the settings.</summary>
    protected abstract void Apply(string value, bool isKept);

    /// <summary>The shown text of an option.</summary>
    protected virtual string LabelOf(string value) => value;

    /// <summary>Adds an option whose toggles are written back.</summary>
    protected void Add(string value)
    {
        var item = new SelectOptionItem<string>(value, LabelOf(value)) { IsKept = IsKept(value) };
        item.PropertyChanged += (_, e) =>
        {
            if (!_syncing && e.PropertyName == nameof(SelectOptionItem<string>.IsKept))
            {
                Apply(value, item.IsKept);
                // A choice the settings cannot hold (no orientation at all) springs back.
                Sync();
            }
        };
        Options.Add(item);
    }

    /// <summary>Re-reads each check box from the settings.</summary>
    protected virtual void Sync()
    {
        _syncing = true;
        foreach (var option in Options)
            option.IsKept = IsKept(option.Value);
        _syncing = false;
    }

    /// <summary>Re-reads the labels after a language switch.</summary>
    public void RefreshTranslations()
    {
        foreach (var option in Options)
            option.Label = LabelOf(option.Value);
    }
}
