using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RomSieve.App.Abstractions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.App.ViewModels;

/// <summary>
/// The window's view model: the three steps, the log, the updates bar, the preferences and the
/// settings file. Each part reads and writes its own config.json keys (WriteTo/ReadFrom).
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>Config key of the UI theme (light, dark, system).</summary>
    public const string UiThemeKey = "ui_theme";
    /// <summary>Config key of the UI language code.</summary>
    public const string UiLanguageKey = "ui_language";
    /// <summary>Config key of the window width.</summary>
    public const string WindowWidthKey = "window_width";
    /// <summary>Config key of the window height.</summary>
    public const string WindowHeightKey = "window_height";
    /// <summary>Config key of simple mode.</summary>
    public const string SimpleModeKey = "simple_mode";
    /// <summary>Config key of the session log file switch.</summary>
    public const string SessionLogKey = "session_log_enabled";

    private readonly IConfigurationService _configuration;

    /// <summary>The file as read, so keys no view model owns survive a save.</summary>
    private Dictionary<string, object?> _loadedConfig = new(StringComparer.Ordinal);

    /// <summary>Builds the view model and reads config.json (<paramref name="configFilePath"/>, else the default path).</summary>
    public MainViewModel(
        ISortProcessorService sortProcessor,
        IDatService datService,
        IRomFilterService romFilter,
        INoIntroRedumpParser noIntroParser,
        IPathOrganizerService pathOrganizer,
        IMameDescriptionParser mameParser,
        IConfigurationService configuration,
        ILocalizationService localization,
        IOperationJournalService journal,
        IUpdateCheckService updateCheck,
        IDialogService dialogs,
        string? configFilePath = null)
    {
        SortProcessor = sortProcessor;
        DatService = datService;
        RomFilter = romFilter;
        NoIntroParser = noIntroParser;
        PathOrganizer = pathOrganizer;
        MameParser = mameParser;
        Journal = journal;
        Dialogs = dialogs;
        _configuration = configuration;
        Localization = localization;
        ConfigFilePath = string.IsNullOrEmpty(configFilePath) ? configuration.GetDefaultConfigPath() : configFilePath;

        UiStrings = new UiStringsIndexer(localization);
        Log = new LogViewModel(localization);
        Updates = new UpdateCheckerViewModel(updateCheck, dialogs, localization, SaveConfigurationAsync);
        Navigation = new NavigationViewModel(this);
        Execution = new ExecutionViewModel(this);
        Directories = new DirectoriesViewModel(this);
        Filters = new FiltersViewModel(localization, new TosecFiltersViewModel(Settings), new NoIntroFiltersViewModel(Settings));
        LanguagePriorities = new PriorityListViewModel(() => Settings.PriorityLanguages, v => Settings.PriorityLanguages = v,
            SortSettings.NormalizeLanguageCodes, PriorityListViewModel.LanguageName);
        CountryPriorities = new PriorityListViewModel(() => Settings.PriorityCountries, v => Settings.PriorityCountries = v,
            SortSettings.NormalizeCountryCodes, PriorityListViewModel.CountryName);
        Tiebreaks = new TiebreakOrderViewModel(this);
        PreviewTable = new PreviewTableViewModel(this);
        PartialSort = new PartialSortViewModel(this);
        RelatedGroups = new RelatedGroupsViewModel();
        // The window listens for the sort names on this object only (MainWindow.axaml.cs).
        PreviewTable.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PreviewTableViewModel.CurrentSortColumn) or nameof(PreviewTableViewModel.IsSortAscending))
            {
                OnPropertyChanged(e.PropertyName);
            }
        };

        LoadConfiguration();
        Navigation.RefreshIndicators();
    }

    internal ISortProcessorService SortProcessor { get; }
    internal IDatService DatService { get; }
    internal IRomFilterService RomFilter { get; }
    internal INoIntroRedumpParser NoIntroParser { get; }
    internal IPathOrganizerService PathOrganizer { get; }
    internal IMameDescriptionParser MameParser { get; }
    internal IOperationJournalService Journal { get; }
    internal IDialogService Dialogs { get; }

    /// <summary>The config.json this instance reads and writes.</summary>
    public string ConfigFilePath { get; }

    /// <summary>The session log file, beside config.json.</summary>
    public string SessionLogPath => RunLogFile.GetDefaultPath(ConfigFilePath);

    /// <summary>The UI text service.</summary>
    public ILocalizationService Localization { get; }

    /// <summary>UI text by key for the views: <c>UiStrings[some.key]</c>.</summary>
    public UiStringsIndexer UiStrings { get; }

    /// <summary>The settings the next run snapshots.</summary>
    public SortSettings Settings { get; } = new();

    /// <summary>The log panel.</summary>
    public LogViewModel Log { get; }

    /// <summary>The updates bar.</summary>
    public UpdateCheckerViewModel Updates { get; }

    /// <summary>Step buttons and their indicators.</summary>
    public NavigationViewModel Navigation { get; }

    /// <summary>Folders, DAT and pattern of step 1.</summary>
    public DirectoriesViewModel Directories { get; }

    /// <summary>The filters of step 1.</summary>
    public FiltersViewModel Filters { get; }

    /// <summary>Language priorities of step 1.</summary>
    public PriorityListViewModel LanguagePriorities { get; }

    /// <summary>Country priorities of step 1.</summary>
    public PriorityListViewModel CountryPriorities { get; }

    /// <summary>Tie-break order of step 1.</summary>
    public TiebreakOrderViewModel Tiebreaks { get; }

    /// <summary>The preview table of step 2.</summary>
    public PreviewTableViewModel PreviewTable { get; }

    /// <summary>Rows checked for a partial sort.</summary>
    public PartialSortViewModel PartialSort { get; }

    /// <summary>The real run of step 3.</summary>
    public ExecutionViewModel Execution { get; }

    /// <summary>Related files of the selected preview row.</summary>
    public RelatedGroupsViewModel RelatedGroups { get; }

    /// <summary>Whether the preview context menu has entries for the selected row.</summary>
    public bool CanOpenPreviewContextMenu => PreviewTable.ContextMenuActions.Count > 0;

    /// <summary>Light, dark or the system's; the window applies it.</summary>
    [ObservableProperty]
    private UiTheme _uiTheme = UiTheme.System;

    /// <summary>Window width, written by the window when it closes.</summary>
    [ObservableProperty]
    private int _windowWidth = 1280;

    /// <summary>Window height, written by the window when it closes.</summary>
    [ObservableProperty]
    private int _windowHeight = 820;

    /// <summary>Simple mode hides each step's advanced options.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdvancedShown))]
    private bool _isSimpleMode;

    /// <summary>Whether every log line is also written to <see cref="SessionLogPath"/>.</summary>
    [ObservableProperty]
    private bool _keepSessionLog;

    /// <summary>Advanced options are shown outside simple mode.</summary>
    public bool IsAdvancedShown => !IsSimpleMode;

    /// <summary>The UI language; a switch re-renders every text, the log included.</summary>
    public string Language
    {
        get => Localization.Language;
        set
        {
            if (string.IsNullOrEmpty(value) || value == Localization.Language)
            {
                return;
            }

            Localization.SetLanguage(value);
            RefreshTranslations();
            OnPropertyChanged();
        }
    }

    partial void OnKeepSessionLogChanged(bool value) => Log.RunFile = value ? new RunLogFile(SessionLogPath) : null;

    /// <summary>Re-reads every shown text in the current language.</summary>
    public void RefreshTranslations()
    {
        UiStrings.NotifyUpdated();
        Log.RefreshTranslations();
        Updates.RefreshTranslations();
        Filters.RefreshTranslations();
        Directories.RefreshTranslations();
        Tiebreaks.RefreshTranslations();
        PreviewTable.RefreshTranslations();
        Execution.RefreshTranslations();
        Navigation.RefreshIndicators();
    }

    /// <summary>A run's configuration, from a snapshot of <see cref="Settings"/>; empty paths are none.</summary>
    internal SortConfig BuildSortConfig()
    {
        var s = Settings.Clone();
        static string? PathOrNull(string? path) => string.IsNullOrWhiteSpace(path) ? null : path;
        var config = new SortConfig
        {
            SourceDir = s.SourceDir,
            DestinationDir = s.DestinationDir,
            Recursive = s.Recursive,
            ScanArchives = s.ScanArchives,
            TransferMode = s.TransferMode,
            CollisionMode = s.CollisionMode,
            GenerateM3u = s.GenerateM3u,
            M3uPlacement = s.M3uPlacement,
            AppendToDestination = s.AppendToDestination,
            DatFile = PathOrNull(s.DatFile),
            ChdDir = PathOrNull(s.ChdDir),
            MameCategoryFile = PathOrNull(s.MameCategoryFile),
            MameRatingFile = PathOrNull(s.MameRatingFile),
            NamingConvention = s.NamingConvention,
            // A flat destination puts every file straight into it: no pattern folders, no disk subfolders.
            Pattern = s.FlatDestination ? string.Empty : s.Pattern,
            RestoreArticles = s.RestoreArticles,
            SubfolderMultidisk = s.SubfolderMultidisk && !s.FlatDestination,
            Filters = FilterConfig.FromSettings(s),
            VerifyCopies = s.VerifyCopies,
            VerifySha1 = s.VerifySha1,
            VerifyArchiveContents = s.VerifyArchiveContents,
            MatchChdByName = s.MatchChdByName,
            IsolateUnmatched = s.IsolateUnmatched,
            HashingParallelism = s.HashingParallelism,
        };
        // The pins reach the run, so a real run keeps the winners the table showed.
        config.Filters.PinnedItemKeys = PreviewTable.PinnedKeys;
        return config;
    }

    /// <summary>Sets the DAT file (the Browse button of step 1).</summary>
    public void LoadDatFilePath(string path) => Directories.DatFile = path;

    [RelayCommand]
    private void ToggleSimpleMode() => IsSimpleMode = !IsSimpleMode;

    /// <summary>Shows the current step's help text.</summary>
    [RelayCommand]
    private Task ShowHelpAsync() =>
        Dialogs.ShowInfoAsync(Localization.Tr("help.title"), Localization.Tr("help." + Navigation.CurrentStep));

    /// <summary>Opens the preferences dialog (changes apply live) and saves them when it closes.</summary>
    [RelayCommand]
    private async Task ShowPreferencesAsync()
    {
        await Dialogs.ShowPreferencesAsync(new PreferencesViewModel(this));
        await SaveConfigurationAsync();
    }

    /// <summary>Writes this view model's keys and every part's.</summary>
    public void WriteTo(IDictionary<string, object?> data)
    {
        data[UiThemeKey] = UiTheme.ToString().ToLowerInvariant();
        data[UiLanguageKey] = Localization.Language;
        data[WindowWidthKey] = WindowWidth;
        data[WindowHeightKey] = WindowHeight;
        data[SimpleModeKey] = IsSimpleMode;
        data[SessionLogKey] = KeepSessionLog;
        Updates.WriteTo(data);
        Directories.WriteTo(data);
    }

    /// <summary>Reads this view model's keys and every part's; a missing key keeps the default.</summary>
    public void ReadFrom(IReadOnlyDictionary<string, object?> data)
    {
        if (ConfigDictionaryReader.TryGetString(data, UiThemeKey, out var theme) && Enum.TryParse<UiTheme>(theme, true, out var uiTheme))
        {
            UiTheme = uiTheme;
        }

        if (ConfigDictionaryReader.TryGetString(data, UiLanguageKey, out var language))
        {
            Language = language;
        }

        // A zero or negative size is not a size: the default stays.
        if (ConfigDictionaryReader.TryGetInt(data, WindowWidthKey, out var width) && width > 0)
        {
            WindowWidth = width;
        }

        if (ConfigDictionaryReader.TryGetInt(data, WindowHeightKey, out var height) && height > 0)
        {
            WindowHeight = height;
        }

        if (ConfigDictionaryReader.TryGetBool(data, SimpleModeKey, out var simple))
        {
            IsSimpleMode = simple;
        }

        if (ConfigDictionaryReader.TryGetBool(data, SessionLogKey, out var sessionLog))
        {
            KeepSessionLog = sessionLog;
        }

        Updates.ReadFrom(data);
        Directories.ReadFrom(data);
    }

    /// <summary>Writes config.json; a file a newer version wrote stays as it is.</summary>
    public async Task SaveConfigurationAsync()
    {
        var data = new Dictionary<string, object?>(_loadedConfig, StringComparer.Ordinal);
        WriteTo(data);
        data.TryAdd(ConfigSchema.VersionKey, ConfigSchema.CurrentVersion);
        // Off the UI thread: the window's closing handler blocks on this task.
        await Task.Run(() => _configuration.SaveAsync(ConfigFilePath, data)).ConfigureAwait(false);
    }

    private void LoadConfiguration()
    {
        // Synchronous because the constructor has to finish with the settings in place; run on the
        // pool so no UI context can deadlock it.
        var (data, warning) = Task.Run(() => _configuration.LoadAsync(ConfigFilePath)).GetAwaiter().GetResult();
        _loadedConfig = data;
        ReadFrom(data);
        if (warning is not null)
        {
            Log.Append(LogLevel.Warn, warning);
        }
    }
}
