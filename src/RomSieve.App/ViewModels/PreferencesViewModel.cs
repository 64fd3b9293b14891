using System.Globalization;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>
/// What the preferences dialog edits: theme, UI language, update check at start and the session log
/// file. Every change applies at once to the window's view model.
/// </summary>
public sealed class PreferencesViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;

    /// <summary>Creates the preferences of <paramref name="owner"/>.</summary>
    public PreferencesViewModel(MainViewModel owner)
    {
        _owner = owner;
        Themes = new LocalizedOptionList<UiTheme>(owner.Localization,
            (UiTheme.System, "prefs.theme_system"), (UiTheme.Light, "prefs.theme_light"), (UiTheme.Dark, "prefs.theme_dark"));
        // Each language is named in itself, so the list reads the same in every UI language.
        Languages = owner.Localization.Languages
            .Select(code => new SelectOptionItem<string>(code, NativeName(code)))
            .ToList();
    }

    private static string NativeName(string code)
    {
        var name = CultureInfo.GetCultureInfo(code).NativeName;
        return name.Length == 0 ? code : char.ToUpper(name[0], CultureInfo.GetCultureInfo(code)) + name[1..];
    }

    /// <summary>UI text by key.</summary>
    public UiStringsIndexer UiStrings => _owner.UiStrings;

    /// <summary>The update checker (manual check).</summary>
    public UpdateCheckerViewModel Updates => _owner.Updates;

    /// <summary>The themes offered.</summary>
    public LocalizedOptionList<UiTheme> Themes { get; }

    /// <summary>The languages offered.</summary>
    public IReadOnlyList<SelectOptionItem<string>> Languages { get; }

    /// <summary>The chosen theme.</summary>
    public SelectOptionItem<UiTheme>? SelectedTheme
    {
        get => Themes.FirstOrDefault(t => t.Value == _owner.UiTheme);
        set
        {
            if (value is not null)
            {
                _owner.UiTheme = value.Value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>The chosen UI language.</summary>
    public SelectOptionItem<string>? SelectedLanguage
    {
        get => Languages.FirstOrDefault(l => l.Value == _owner.Language);
        set
        {
            if (value is not null && value.Value != _owner.Language)
            {
                _owner.Language = value.Value;
                Themes.RefreshTranslations();
                OnPropertyChanged();
            }
        }
    }

    /// <summary>Check for updates when the program starts.</summary>
    public bool CheckUpdatesOnStart
    {
        get => _owner.Updates.CheckOnStartup;
        set
        {
            _owner.Updates.CheckOnStartup = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Write every log line to the session log file too.</summary>
    public bool KeepSessionLog
    {
        get => _owner.KeepSessionLog;
        set
        {
            _owner.KeepSessionLog = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Where the session log file is.</summary>
    public string SessionLogPath => _owner.SessionLogPath;
}
