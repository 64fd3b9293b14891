using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>The preview table of step 2: group headers with their files under them.</summary>
public sealed partial class PreviewTableViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;
    private List<PreviewGroupHeaderViewModel> _groups = [];
    private Dictionary<string, PreviewFileRowViewModel> _byKey = new(StringComparer.Ordinal);
    /// <summary>Status, target and CRC of each file at the previous load (change markers); null before the first.</summary>
    private Dictionary<string, string>? _signatures;
    /// <summary>Item keys the user pinned as their game's winner; kept from one preview to the next.</summary>
    private readonly HashSet<string> _pinned = new(StringComparer.Ordinal);

    /// <summary>A copy of the pinned item keys, for the next run's config.</summary>
    internal IReadOnlySet<string> PinnedKeys => new HashSet<string>(_pinned, StringComparer.Ordinal);
    private SortExecutionResult? _result;
    private SortConfig? _config;

    /// <summary>Creates the table of <paramref name="owner"/>.</summary>
    public PreviewTableViewModel(MainViewModel owner) => _owner = owner;

    [GeneratedRegex(@"\s*\((?:Disk|Disc|Tape|Side|Part)\s[^()]*\)", RegexOptions.IgnoreCase)]
    private static partial Regex DiskLabel();

    [GeneratedRegex(@"^(.*),\s*(The|An|A|Der|Die|Das|Le|La|Les|El|Los|Las|Il|De|Het)$", RegexOptions.IgnoreCase)]
    private static partial Regex TrailingArticle();

    /// <summary>The rows shown, in order: each header, then its files while it is expanded.</summary>
    [ObservableProperty]
    private ObservableCollection<PreviewRowViewModel> _rows = [];

    /// <summary>The row under the cursor.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedGroupHeader))]
    private PreviewRowViewModel? _selectedRow;

    /// <summary>Declared index of the sort column, -1 for none.</summary>
    [ObservableProperty]
    private int _currentSortColumn = -1;

    /// <summary>Sort direction.</summary>
    [ObservableProperty]
    private bool _isSortAscending = true;

    /// <summary>The selected row when it is a group header.</summary>
    public PreviewGroupHeaderViewModel? SelectedGroupHeader => SelectedRow as PreviewGroupHeaderViewModel;

    /// <summary>Every game of the last load, in the table's order.</summary>
    public IReadOnlyList<PreviewGroupHeaderViewModel> Groups => _groups;

    /// <summary>The context menu entries the selected row allows.</summary>
    public IReadOnlyList<PreviewContextMenuAction> ContextMenuActions { get; private set; } = [];

    partial void OnSelectedRowChanged(PreviewRowViewModel? value)
    {
        RefreshActions();
        _owner.RelatedGroups.Show(value, _owner.Localization);
    }

    /// <summary>
    /// Shows a run's items, one header per game. A preview (<paramref name="keepPins"/>) applies the
    /// pins again; a real run's table shows what the run did, and the pins wait for the next preview.
    /// </summary>
    public void Load(SortExecutionResult result, SortConfig config, bool keepPins)
    {
        _result = result;
        _config = config;
        var localization = _owner.Localization;
        _byKey = new(StringComparer.Ordinal);
        _groups = [];
        foreach (var game in result.Items.GroupBy(i => GameKey(i, result.DatCatalog)))
        {
            var header = new PreviewGroupHeaderViewModel(game.Key, this);
            foreach (var item in game)
            {
                var row = new PreviewFileRowViewModel(item, header);
                row.Fill(item, localization, config);
                _byKey[row.Key] = row;
                header.Files.Add(row);
            }
            _groups.Add(header);
        }

        if (keepPins)
        {
            _pinned.RemoveWhere(k => !_byKey.ContainsKey(k));
            // The run already chose with the pins (FilterConfig.PinnedItemKeys): only their badges are left to show.
            foreach (var key in _pinned)
            {
                _byKey[key].IsForcedWinner = true;
            }
        }

        MarkRequiredSets();
        var previous = _signatures;
        _signatures = new(StringComparer.Ordinal);
        foreach (var header in _groups)
        {
            foreach (var row in header.Files)
            {
                var signature = row.Item.Status + "|" + row.TargetPathDisplay + "|" + row.Crc32Text;
                row.Change = previous is null ? PreviewRowChange.None
                    : !previous.TryGetValue(row.Key, out var old) ? PreviewRowChange.Added
                    : old != signature ? PreviewRowChange.Modified : PreviewRowChange.None;
                _signatures[row.Key] = signature;
            }
            header.Change = header.Files.All(f => f.Change == PreviewRowChange.Added) && previous is not null ? PreviewRowChange.Added
                : header.Files.Any(f => f.IsChangedSinceLastRun) ? PreviewRowChange.Modified : PreviewRowChange.None;
            header.Refresh(localization);
        }

        ApplySort();
        SelectedRow = null;
        _owner.PartialSort.SortCheckedCommand.NotifyCanExecuteChanged();
        _owner.Execution.ShowStats(result.Stats);
    }

    /// <summary>Re-reads the rows' texts and the selected row's entries in the current language.</summary>
    public void RefreshTranslations()
    {
        foreach (var header in _groups)
        {
            header.Files.ForEach(f => f.Fill(f.Item, _owner.Localization, _config!));
            header.Refresh(_owner.Localization);
        }
        OnSelectedRowChanged(SelectedRow);
    }

    /// <summary>Shows a file's state as a real run reports it.</summary>
    internal void Update(ProcessItem item, SortConfig config)
    {
        if (_byKey.TryGetValue(SortSelection.GetItemKey(item), out var row))
        {
            row.Fill(item, _owner.Localization, config);
        }
    }

    /// <summary>Sorts by a column; the same column again flips the direction.</summary>
    public void SortPreviewByColumn(int declaredColumnIndex)
    {
        IsSortAscending = declaredColumnIndex != CurrentSortColumn || !IsSortAscending;
        CurrentSortColumn = declaredColumnIndex;
        ApplySort();
    }

    /// <summary>Expands or collapses a group.</summary>
    public void SetGroupExpanded(PreviewGroupHeaderViewModel group, bool isExpanded)
    {
        if (group.IsExpanded == isExpanded)
        {
            return;
        }

        group.IsExpanded = isExpanded;
        var at = Rows.IndexOf(group);
        for (var k = 0; at >= 0 && k < group.Files.Count; k++)
        {
            if (isExpanded)
            {
                Rows.Insert(at + 1 + k, group.Files[k]);
            }
            else
            {
                Rows.RemoveAt(at + 1);
            }
        }
    }

    /// <summary>The game a file belongs to: its DAT parent, else its system and title (articles and punctuation aside).</summary>
    internal static string GameKey(ProcessItem item, DatCatalog? catalog)
    {
        // The disc label goes so that the discs of one release (separate DAT games) make one game.
        if (item.DatGameName is { Length: > 0 } name)
        {
            return "dat:" + DiskLabel().Replace(catalog?.CloneToParent.GetValueOrDefault(name) ?? name, string.Empty).ToLowerInvariant();
        }

        var p = item.Parsed;
        var title = (p.Title.Length > 0 ? p.Title : Path.GetFileNameWithoutExtension(item.DisplayName)).Trim();
        if (TrailingArticle().Match(title) is { Success: true } m)
        {
            title = m.Groups[2].Value + " " + m.Groups[1].Value;
        }
        return "title:" + p.System.ToLowerInvariant() + "|" + string.Concat(title.Where(char.IsLetterOrDigit)).ToLowerInvariant();
    }

    /// <summary>The MAME set a file stands for, else its DAT game.</summary>
    internal static string? SetNameOf(ProcessItem item) => item.MameSet?.GameName ?? item.DatGameName;

    /// <summary>The other sets a file's set needs: its parent, the sets it spans, its BIOS.</summary>
    internal static IEnumerable<string> RequiredSetsOf(ProcessItem item) => item.MameSet is not { } m ? []
        : m.RequiredSets.Append(m.RequiredSet).Append(m.RequiresBios ? m.BiosSet : null).OfType<string>()
            .Where(s => !s.Equals(m.GameName, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>The kept files whose set another kept file needs.</summary>
    private void MarkRequiredSets()
    {
        var needed = _byKey.Values.Where(f => f.GoesToDestination).SelectMany(f => RequiredSetsOf(f.Item)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _byKey.Values)
        {
            row.IsRequiredSet = row.GoesToDestination && SetNameOf(row.Item) is { } set && needed.Contains(set);
        }
    }

    private void ApplySort()
    {
        var column = CurrentSortColumn < 0 ? 0 : CurrentSortColumn;
        List<T> Order<T>(IEnumerable<T> rows) where T : PreviewRowViewModel => IsSortAscending
            ? [.. rows.OrderBy(r => CellText(r, column), StringComparer.CurrentCultureIgnoreCase)]
            : [.. rows.OrderByDescending(r => CellText(r, column), StringComparer.CurrentCultureIgnoreCase)];

        _groups = Order(_groups);
        var rows = new ObservableCollection<PreviewRowViewModel>();
        foreach (var group in _groups)
        {
            var files = Order(group.Files);
            group.Files.Clear();
            group.Files.AddRange(files);
            rows.Add(group);
            if (group.IsExpanded)
            {
                files.ForEach(rows.Add);
            }
        }
        Rows = rows;
    }

    /// <summary>The text a column sorts by (declared column order); counts are padded to sort as numbers.</summary>
    private static string CellText(PreviewRowViewModel row, int column) => column switch
    {
        1 => row.StatusLabel,
        2 => row.SourceName,
        3 => row.Crc32Text,
        4 => row.DiskDisplay.PadLeft(8),
        5 => row.Publisher,
        6 => row.Date,
        7 => row.LanguagesDisplay,
        8 => row.CountriesDisplay,
        9 => row.TargetPathDisplay,
        10 => row.RelatedCountText.PadLeft(8),
        _ => row.TitleDisplay,
    };

    /// <summary>Pins a file as its game's winner, or takes the pin away, and counts again.</summary>
    private void Pin(PreviewFileRowViewModel row, bool pin)
    {
        _pinned.ExceptWith(row.Group.Files.Select(f => f.Key));
        if (pin)
        {
            _pinned.Add(row.Key);
        }

        ApplyPin(row, pin);
        MarkRequiredSets();
        row.Group.Refresh(_owner.Localization);
        _owner.Execution.ShowStats(_owner.SortProcessor.RecomputeStats(_result!.Items, _result.Stats));
        RefreshActions();
    }

    /// <summary>Runs the game's choice again; the Core keeps the one item marked Is1G1RWinner as the winner.</summary>
    private void ApplyPin(PreviewFileRowViewModel row, bool pin)
    {
        var items = row.Group.Files.Select(f => f.Item).ToList();
        items.ForEach(i => i.Is1G1RWinner = false);
        row.Item.Is1G1RWinner = pin;
        _owner.SortProcessor.RecalculateGameItems(items, _config!, _result!.DatCatalog, _result.Items);
        foreach (var file in row.Group.Files)
        {
            var i = file.Item;
            // The plan gave targets to the kept files only: a new winner gets its target here, a new loser loses it.
            i.TargetPath = i.Status switch
            {
                FileStatus.Valid => i.TargetPath ?? Path.GetFullPath(_owner.PathOrganizer.BuildTargetPath(i.Parsed,
                    Path.GetFileName(i.IsWholeArchive || string.IsNullOrEmpty(i.ArchiveMember) ? i.SourcePath : i.ArchiveMember), _config!, i.IsMultiMedia)),
                FileStatus.Unmatched => i.TargetPath,
                _ => null,
            };
            file.IsForcedWinner = pin && file == row;
            file.Fill(i, _owner.Localization, _config!);
        }
    }

    private void RefreshActions()
    {
        var localization = _owner.Localization;
        var actions = new List<PreviewContextMenuAction>();
        var file = SelectedRow as PreviewFileRowViewModel;
        var group = file?.Group ?? SelectedGroupHeader;
        if (file is { IsForcedWinner: false } && file.Group.Files.Count > 1 && file.Item.Status != FileStatus.Error)
        {
            actions.Add(new("pin", localization.Tr("preview.menu_pin"), () => Pin(file, true)));
        }
        if (group?.Files.FirstOrDefault(f => f.IsForcedWinner) is { } pinned)
        {
            actions.Add(new("unpin", localization.Tr("preview.menu_unpin"), () => Pin(pinned, false)));
        }
        if (file is not null && File.Exists(file.Item.SourcePath))
        {
            actions.Add(new("open_file", localization.Tr("preview.menu_open_file"), () => _ = _owner.Dialogs.OpenFileAsync(file.Item.SourcePath)));
        }
        if (Path.GetDirectoryName((file ?? group?.Files.FirstOrDefault())?.Item.SourcePath) is { } folder && Directory.Exists(folder))
        {
            actions.Add(new("open_folder", localization.Tr("preview.menu_open_folder"), () => _ = _owner.Dialogs.OpenFileAsync(folder)));
        }

        ContextMenuActions = actions;
        OnPropertyChanged(nameof(ContextMenuActions));
    }
}
