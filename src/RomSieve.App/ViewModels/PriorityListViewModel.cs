using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RomSieve.App.ViewModels;

/// <summary>
/// An ordered list of language or country codes (chips), kept in step with the settings list the
/// run reads: every change writes the normalized codes back.
/// </summary>
public sealed partial class PriorityListViewModel : ViewModelBase
{
    private readonly Func<List<string>> _read;
    private readonly Action<List<string>> _write;
    private readonly Func<IEnumerable<string>, List<string>> _normalize;
    private readonly Func<string, string> _label;

    /// <summary>Creates the list over a settings list, its normalizer and the name shown for a code.</summary>
    public PriorityListViewModel(Func<List<string>> read, Action<List<string>> write,
        Func<IEnumerable<string>, List<string>> normalize, Func<string, string> label)
    {
        _read = read;
        _write = write;
        _normalize = normalize;
        _label = label;
    }

    /// <summary>The ranked items.</summary>
    public ObservableCollection<PriorityItemViewModel> PriorityItems { get; } = [];

    /// <summary>The code(s) typed in the add box; commas or spaces separate several.</summary>
    [ObservableProperty]
    private string _newCode = string.Empty;

    /// <summary>Adds an item at the end unless its code is already ranked.</summary>
    public void AddSelected(PriorityItemViewModel item)
    {
        if (PriorityItems.All(i => i.Code != item.Code))
        {
            PriorityItems.Add(item);
            Commit();
        }
    }

    /// <summary>Removes an item.</summary>
    public void RemoveSelected(PriorityItemViewModel item)
    {
        if (PriorityItems.Remove(item))
            Commit();
    }

    /// <summary>Moves an item first.</summary>
    public void MoveToTop(PriorityItemViewModel item) => MovePriorityItem(PriorityItems.IndexOf(item), 0);

    /// <summary>Moves an item one up.</summary>
    public void MoveUp(PriorityItemViewModel item) => MovePriorityItem(PriorityItems.IndexOf(item), PriorityItems.IndexOf(item) - 1);

    /// <summary>Moves an item one down.</summary>
    public void MoveDown(PriorityItemViewModel item) => MovePriorityItem(PriorityItems.IndexOf(item), PriorityItems.IndexOf(item) + 1);

    /// <summary>Moves the item at <paramref name="fromIndex"/> to <paramref name="toIndex"/>.</summary>
    public void MovePriorityItem(int fromIndex, int toIndex)
    {
        if (fromIndex >= 0 && toIndex >= 0 && fromIndex < PriorityItems.Count && toIndex < PriorityItems.Count && fromIndex != toIndex)
        {
            PriorityItems.Move(fromIndex, toIndex);
            Commit();
        }
    }

    /// <summary>Adds the typed codes, normalized, at the end.</summary>
    [RelayCommand]
    private void AddCode()
    {
        foreach (var code in _normalize(NewCode.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)))
            AddSelected(new PriorityItemViewModel(code, _label(code), 0, this));
        NewCode = string.Empty;
    }

    /// <summary>Rebuilds the chips from the settings list (after the settings were read).</summary>
    public void Reload()
    {
        PriorityItems.Clear();
        foreach (var code in _normalize(_read()))
            PriorityItems.Add(new PriorityItemViewModel(code, _label(code), 0, this));
        Commit();
    }

    /// <summary>Renumbers the chips and writes the codes back to the settings.</summary>
    private void Commit()
    {
        for (int i = 0; i < PriorityItems.Count; i++)
        {
            PriorityItems[i].RankIndex = i + 1;
            PriorityItems[i].RefreshPosition();
        }
        _write(_normalize(PriorityItems.Select(i => i.Code)));
    }

    /// <summary>A language code's English name ("fr" → French), the code itself when the system knows none.</summary>
    public static string LanguageName(string code) => NameOf(code, c => CultureInfo.GetCultureInfo(c).EnglishName);

    /// <summary>A country code's English name ("JP" → Japan), the code itself when the system knows none.</summary>
    public static string CountryName(string code) => code switch
    {
        // ROM names use these for regions, not for the countries that own the ISO codes.
        "AS" => "Asia",
        "EU" => "Europe",
        _ => NameOf(code, c => new RegionInfo(c).EnglishName),
    };

    private static string NameOf(string code, Func<string, string> name)
    {
        try
        {
            var text = name(code);
            // An unknown tag comes back as itself or as a placeholder naming it ("Unknown language (xx)").
            return text.Length == 0 || text.Contains("(" + code + ")", StringComparison.OrdinalIgnoreCase) ? code : text;
        }
        catch (ArgumentException)
        {
            return code;
        }
    }
}
