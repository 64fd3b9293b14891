using System.Reflection;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Input;
using RomSieve.App.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.App.ViewModels;

/// <summary>
/// Folders, DAT file, path pattern and run options of step 1, kept in the owner's SortSettings. It
/// also writes and reads every SortSettings value under its snake_case name (source_dir, pattern,
/// exclude_demos, tosec_tiebreak_order…), so whatever step 1 sets comes back after a restart.
/// </summary>
public sealed partial class DirectoriesViewModel : ViewModelBase
{
    private static readonly PropertyInfo[] SettingProperties =
        [.. typeof(SortSettings).GetProperties().Where(p => p.CanRead && p.CanWrite)];

    private readonly MainViewModel _owner;

    /// <summary>Creates the step 1 folders and options of <paramref name="owner"/>.</summary>
    public DirectoriesViewModel(MainViewModel owner)
    {
        _owner = owner;
        var loc = owner.Localization;
        var s = owner.Settings;
        Convention = new OptionChoiceViewModel(loc, () => (int)s.NamingConvention,
            v => { s.NamingConvention = (NamingConvention)v; ApplyConvention(); },
            [.. TiebreakOrder.Conventions.Prepend(NamingConvention.Auto).Select(c => ((int)c, "convention." + c.ToConfigString()))]);
        Transfer = new OptionChoiceViewModel(loc, () => (int)s.TransferMode, v => s.TransferMode = (TransferMode)v,
            OptionChoiceViewModel.EnumOptions<TransferMode>("step1.transfer_"));
        Collision = new OptionChoiceViewModel(loc, () => (int)s.CollisionMode, v => s.CollisionMode = (CollisionMode)v,
            OptionChoiceViewModel.EnumOptions<CollisionMode>("step1.collision_"));
        M3uPlacement = new OptionChoiceViewModel(loc, () => (int)s.M3uPlacement, v => s.M3uPlacement = (M3uPlacementMode)v,
            OptionChoiceViewModel.EnumOptions<M3uPlacementMode>("step1.m3u_"));
        Hashing = new OptionChoiceViewModel(loc, () => s.HashingParallelism, v => s.HashingParallelism = v,
            [.. SortSettings.HashingParallelismValues.Select(v => (v, "step1.hashing_" + v))]);
    }

    /// <summary>The folder scanned.</summary>
    public string SourceDir
    {
        get => _owner.Settings.SourceDir;
        set => SetFolder(value, v => _owner.Settings.SourceDir = v);
    }

    /// <summary>The folder sorted into.</summary>
    public string DestinationDir
    {
        get => _owner.Settings.DestinationDir;
        set => SetFolder(value, v => _owner.Settings.DestinationDir = v);
    }

    /// <summary>The DAT file, empty for none; setting it reads the file.</summary>
    public string DatFile
    {
        get => _owner.Settings.DatFile ?? string.Empty;
        set
        {
            _owner.Settings.DatFile = value;
            OnPropertyChanged();
            _ = LoadDatAsync();
        }
    }

    /// <summary>The folder of the MAME CHDs, empty for none.</summary>
    public string ChdDir
    {
        get => _owner.Settings.ChdDir ?? string.Empty;
        set
        {
            _owner.Settings.ChdDir = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The catver.ini file, empty for none; setting it lists its categories.</summary>
    public string CategoryFile
    {
        get => _owner.Settings.MameCategoryFile ?? string.Empty;
        set
        {
            _owner.Settings.MameCategoryFile = value;
            OnPropertyChanged();
            LoadMameLists();
        }
    }

    /// <summary>The ratings file, empty for none; setting it lists its ratings.</summary>
    public string RatingFile
    {
        get => _owner.Settings.MameRatingFile ?? string.Empty;
        set
        {
            _owner.Settings.MameRatingFile = value;
            OnPropertyChanged();
            LoadMameLists();
        }
    }

    /// <summary>The target path pattern.</summary>
    public string Pattern
    {
        get => _owner.Settings.Pattern;
        set
        {
            _owner.Settings.Pattern = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PatternProblem));
        }
    }

    /// <summary>Where the pattern box's caret was; -1 when unknown.</summary>
    public int PatternCaretIndex { get; set; } = -1;

    /// <summary>The variables a pattern may hold ("{title}"…), in the insert list.</summary>
    public IReadOnlyList<string> Variables => PathOrganizerService.Variables;

    /// <summary>What is wrong with the pattern, empty when nothing is.</summary>
    public string PatternProblem
    {
        get
        {
            var check = _owner.PathOrganizer.CheckPattern(Pattern);
            return check.HasUnbalancedBraces ? _owner.Localization.Tr("step1.pattern_braces")
                : check.UnknownVariables.Count > 0
                    ? _owner.Localization.Tr("step1.pattern_unknown", ("names", string.Join(", ", check.UnknownVariables.Select(v => "{" + v + "}"))))
                    : string.Empty;
        }
    }

    /// <summary>Naming convention (Auto takes the DAT's).</summary>
    public OptionChoiceViewModel Convention { get; }
    /// <summary>Copy, move, link or zip.</summary>
    public OptionChoiceViewModel Transfer { get; }
    /// <summary>What to do when a target exists.</summary>
    public OptionChoiceViewModel Collision { get; }
    /// <summary>Where M3U playlists go.</summary>
    public OptionChoiceViewModel M3uPlacement { get; }
    /// <summary>Files hashed at once (0 = one per core).</summary>
    public OptionChoiceViewModel Hashing { get; }

    /// <summary>The convention the loaded DAT names; Auto when none is loaded or it names none.</summary>
    public NamingConvention DetectedConvention { get; private set; }

    /// <summary>The chosen convention, or the DAT's when the choice is Auto.</summary>
    public NamingConvention EffectiveConvention =>
        _owner.Settings.NamingConvention == NamingConvention.Auto ? DetectedConvention : _owner.Settings.NamingConvention;

    /// <summary>Parent/clone relations of the loaded DAT (NoDat when none is loaded).</summary>
    public DatCloneRelations CloneRelations { get; private set; } = DatCloneRelations.NoDat;

    /// <summary>Inserts a variable at the pattern's caret (at the end when unknown); the caret goes after it.</summary>
    [RelayCommand]
    private void InsertVariable(string variable)
    {
        var text = Pattern;
        int at = PatternCaretIndex < 0 || PatternCaretIndex > text.Length ? text.Length : PatternCaretIndex;
        Pattern = text.Insert(at, variable);
        PatternCaretIndex = at + variable.Length;
    }

    [RelayCommand]
    private Task BrowseSourceAsync() => PickAsync(true, "step1.pick_source", SourceDir, v => SourceDir = v);

    [RelayCommand]
    private Task BrowseDestinationAsync() => PickAsync(true, "step1.pick_destination", DestinationDir, v => DestinationDir = v);

    [RelayCommand]
    private Task BrowseChdAsync() => PickAsync(true, "step1.pick_chd", ChdDir, v => ChdDir = v);

    [RelayCommand]
    private Task BrowseCategoryFileAsync() => PickAsync(false, "step1.pick_catver", CategoryFile, v => CategoryFile = v);

    [RelayCommand]
    private Task BrowseRatingFileAsync() => PickAsync(false, "step1.pick_ratings", RatingFile, v => RatingFile = v);

    private async Task PickAsync(bool folder, string titleKey, string current, Action<string> set)
    {
        var title = _owner.Localization.Tr(titleKey);
        var path = folder
            ? await _owner.Dialogs.PickFolderAsync(title, current.Length > 0 ? current : null)
            : await _owner.Dialogs.PickOpenFileAsync(title, [new FileDialogFilter("INI", ["*.ini"])]);
        if (!string.IsNullOrEmpty(path))
            set(path);
    }

    /// <summary>
    /// Reads the DAT file: the convention it names (for Auto), its parent/clone relations (for the
    /// tie-breaks) and, for a MAME DAT, the summary the MAME filters warn from.
    /// </summary>
    public async Task LoadDatAsync()
    {
        var path = DatFile;
        DatCatalog? catalog = null;
        if (File.Exists(path))
        {
            try
            {
                catalog = await Task.Run(() => _owner.DatService.LoadAsync(path));
                _owner.Log.Append(LogLevel.Info, LocalizedMessage.Create("sort.dat_loaded", ("name", catalog.Header.Name), ("games", catalog.Games.Count)));
            }
            catch (Exception e)
            {
                _owner.Log.Append(LogLevel.Warn, e is DatFolderException bad ? bad.Reason
                    : LocalizedMessage.Create("step1.file_unreadable", ("path", path), ("error", e.Message)));
            }
        }

        // A newer choice made while this file was read wins.
        if (path != DatFile)
            return;
        DetectedConvention = catalog?.Header.Convention ?? NamingConvention.Auto;
        CloneRelations = catalog is null ? DatCloneRelations.NoDat : TiebreakApplicability.GetCloneRelations(catalog);
        _owner.Filters.ShowMameDat(catalog?.Header.Convention == NamingConvention.Mame ? MameDatSummary.From(catalog) : null);
        ApplyConvention();
    }

    /// <summary>Shows the effective convention's filters and tie-breaks.</summary>
    private void ApplyConvention()
    {
        _owner.Filters.ShowConvention(EffectiveConvention);
        _owner.Tiebreaks.Rebuild();
    }

    private void LoadMameLists()
    {
        _owner.Filters.Categories.Load(ReadOptional(CategoryFile, MameCategoryFile.Read));
        _owner.Filters.Ratings.Load(ReadOptional(RatingFile, MameRatingFile.Read));
    }

    private T? ReadOptional<T>(string path, Func<string, T> read) where T : class
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return read(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _owner.Log.Append(LogLevel.Warn, LocalizedMessage.Create("step1.file_unreadable", ("path", path), ("error", e.Message)));
            return null;
        }
    }

    private void SetFolder(string value, Action<string> set, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        set(value ?? string.Empty);
        OnPropertyChanged(name);
        _owner.Navigation.RefreshIndicators();
    }

    /// <summary>Re-reads the option labels after a language switch.</summary>
    public void RefreshTranslations()
    {
        foreach (var choice in new[] { Convention, Transfer, Collision, M3uPlacement, Hashing })
            choice.Refresh();
        OnPropertyChanged(nameof(PatternProblem));
    }

    /// <summary>Writes every SortSettings value under its snake_case key.</summary>
    public void WriteTo(IDictionary<string, object?> data)
    {
        foreach (var p in SettingProperties)
        {
            data[KeyOf(p)] = p.GetValue(_owner.Settings) switch
            {
                Enum e => e.ToString(),
                IEnumerable<TiebreakCriterion> order => order.Select(c => c.ToString()).ToList(),
                IEnumerable<string> list => list.ToList(),
                var v => v,
            };
        }
    }

    /// <summary>Reads the SortSettings keys (a missing or unreadable one keeps its default) and shows them.</summary>
    public void ReadFrom(IReadOnlyDictionary<string, object?> data)
    {
        foreach (var p in SettingProperties)
        {
            if (ReadValue(data, KeyOf(p), p.PropertyType) is { } value
                && !(value is "" && p.Name == nameof(SortSettings.Pattern)))
                p.SetValue(_owner.Settings, value);
        }

        OnPropertyChanged(string.Empty);
        RefreshTranslations();
        _owner.Filters.Tosec.Refresh();
        _owner.Filters.NoIntro.Refresh();
        _owner.LanguagePriorities.Reload();
        _owner.CountryPriorities.Reload();
        LoadMameLists();
        ApplyConvention();
        _ = LoadDatAsync();
    }

    private static object? ReadValue(IReadOnlyDictionary<string, object?> data, string key, Type type)
    {
        if (type == typeof(bool))
            return ConfigDictionaryReader.TryGetBool(data, key, out var b) ? b : null;
        if (type == typeof(int))
            return ConfigDictionaryReader.TryGetInt(data, key, out var i) ? i : null;
        if (type == typeof(double))
            return ConfigDictionaryReader.TryGetDouble(data, key, out var d) ? d : null;
        if (type.IsEnum)
            return ConfigDictionaryReader.TryGetString(data, key, out var text) && Enum.TryParse(type, text, true, out var e) ? e : null;
        if (type == typeof(List<TiebreakCriterion>))
            return ConfigDictionaryReader.TryGetStringList(data, key, out var names)
                ? names.Select(n => Enum.TryParse<TiebreakCriterion>(n, true, out var c) ? c : TiebreakCriterion.None)
                    .Where(c => c != TiebreakCriterion.None).ToList()
                : null;
        if (type == typeof(List<string>))
            return ConfigDictionaryReader.TryGetStringList(data, key, out var list) ? list : null;
        return type == typeof(string) && ConfigDictionaryReader.TryGetString(data, key, out var s) ? s : null;
    }

    /// <summary>"HashingParallelism" → "hashing_parallelism".</summary>
    private static string KeyOf(PropertyInfo p) => SnakeCaseRegex().Replace(p.Name, "_$1").ToLowerInvariant();

    [GeneratedRegex("(?<=.)([A-Z])")]
    private static partial Regex SnakeCaseRegex();
}
