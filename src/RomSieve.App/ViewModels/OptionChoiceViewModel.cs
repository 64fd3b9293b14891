using RomSieve.Core.Abstractions;

namespace RomSieve.App.ViewModels;

/// <summary>A combo box's choice among localized options, read from and written to a setting.</summary>
public class OptionChoiceViewModel : ViewModelBase
{
    private readonly Func<int> _read;
    private readonly Action<int> _write;

    /// <summary>Creates the choice over a setting (enums pass their numeric value).</summary>
    public OptionChoiceViewModel(ILocalizationService localization, Func<int> read, Action<int> write, params (int Value, string Key)[] options)
    {
        _read = read;
        _write = write;
        Options = new LocalizedOptionList<int>(localization, options);
    }

    /// <summary>The options offered.</summary>
    public LocalizedOptionList<int> Options { get; }

    /// <summary>The option the setting holds.</summary>
    public SelectOptionItem<int>? Selected
    {
        get => Options.FirstOrDefault(o => o.Value == _read());
        set
        {
            if (value is not null && value.Value != _read())
            {
                _write(value.Value);
                OnPropertyChanged();
            }
        }
    }

    /// <summary>Re-reads the setting and the labels.</summary>
    public void Refresh()
    {
        Options.RefreshTranslations();
        OnPropertyChanged(nameof(Selected));
    }

    /// <summary>One option per enum value, keyed <c>prefix + lowercase name</c>.</summary>
    public static (int Value, string Key)[] EnumOptions<TEnum>(string prefix, IEnumerable<TEnum>? values = null) where TEnum : struct, Enum =>
        (values ?? Enum.GetValues<TEnum>()).Select(v => (Convert.ToInt32(v), prefix + v.ToString().ToLowerInvariant())).ToArray();
}
