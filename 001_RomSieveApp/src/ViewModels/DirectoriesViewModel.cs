using RomSieve.Core.Services;

namespace RomSieve.App.ViewModels;

/// <summary>Folders, DAT file and path pattern of step 1, kept in the owner's SortSettings.</summary>
public sealed class DirectoriesViewModel : ViewModelBase
{
    private const string SourceDirKey = "source_dir";
    private const string DestinationDirKey = "destination_dir";
    private const string DatFileKey = "dat_file";
    private const string PatternKey = "pattern";

    private readonly MainViewModel _owner;

    /// <summary>Creates the folders of <paramref name="owner"/>.</summary>
    public DirectoriesViewModel(MainViewModel owner) => _owner = owner;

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

    /// <summary>The DAT file, empty for none.</summary>
    public string DatFile
    {
        get => _owner.Settings.DatFile ?? string.Empty;
        set
        {
            _owner.Settings.DatFile = value;
            OnPropertyChanged();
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
        }
    }

    /// <summary>Where the pattern box's caret was; -1 when unknown.</summary>
    public int PatternCaretIndex { get; set; } = -1;

    private void SetFolder(string value, Action<string> set, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        set(value ?? string.Empty);
        OnPropertyChanged(name);
        _owner.Navigation.RefreshIndicators();
    }

    /// <summary>Writes the folder keys.</summary>
    public void WriteTo(IDictionary<string, object?> data)
    {
        data[SourceDirKey] = SourceDir;
        data[DestinationDirKey] = DestinationDir;
        data[DatFileKey] = DatFile;
        data[PatternKey] = Pattern;
    }

    /// <summary>Reads the folder keys.</summary>
    public void ReadFrom(IReadOnlyDictionary<string, object?> data)
    {
        if (ConfigDictionaryReader.TryGetString(data, SourceDirKey, out var source)) SourceDir = source;
        if (ConfigDictionaryReader.TryGetString(data, DestinationDirKey, out var destination)) DestinationDir = destination;
        if (ConfigDictionaryReader.TryGetString(data, DatFileKey, out var dat)) DatFile = dat;
        if (ConfigDictionaryReader.TryGetString(data, PatternKey, out var pattern) && pattern.Length > 0) Pattern = pattern;
    }
}
