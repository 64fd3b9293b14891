using CommunityToolkit.Mvvm.Input;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>Preview rows checked for a partial sort, and the run on them alone.</summary>
public sealed partial class PartialSortViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;
    private List<PreviewRowViewModel> _gridSelection = [];

    /// <summary>Creates the partial sort of <paramref name="owner"/>.</summary>
    public PartialSortViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>The rows selected in the grid (the window pushes them).</summary>
    public void SetGridSelection(IEnumerable<PreviewRowViewModel> rows) => _gridSelection = rows.ToList();

    /// <summary>Checks the selected rows, or unchecks them when all are checked (Space).</summary>
    public void ToggleGridSelection()
    {
        var check = _gridSelection.Any(r => r.CanBeSortChecked && !r.IsSortChecked);
        foreach (var row in _gridSelection.Where(r => r.CanBeSortChecked))
        {
            row.IsSortChecked = check;
            ToggleSortSelection(row);
        }
    }

    /// <summary>Whether any row is checked.</summary>
    public bool HasChecked => _owner.PreviewTable.Groups.Any(g => g.Files.Any(f => f.IsSortChecked));

    /// <summary>After a row's box changed: a header passes its state to its files, a file updates its header.</summary>
    [RelayCommand]
    private void ToggleSortSelection(PreviewRowViewModel? row)
    {
        if (row is PreviewGroupHeaderViewModel header)
        {
            header.Files.Where(f => f.CanBeSortChecked).ToList().ForEach(f => f.IsSortChecked = header.IsSortChecked);
        }
        else if (row is PreviewFileRowViewModel file)
        {
            file.Group.RefreshCheck();
        }
        SortCheckedCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The checked files as a selection, one unit per game, plus one unit per set a checked file
    /// needs (BIOS, parent, devices) that is not checked itself, so it goes with what needs it.
    /// Null when nothing is checked.
    /// </summary>
    public PartialSortRequest? BuildRequest()
    {
        var all = _owner.PreviewTable.Groups.SelectMany(g => g.Files).Where(f => f.CanBeSortChecked).ToList();
        var chosen = all.Where(f => f.IsSortChecked).ToList();
        if (chosen.Count == 0)
        {
            return null;
        }

        var units = chosen.GroupBy(f => f.Group)
            .Select(g => new SortSelectionUnit(g.Key.Key, g.Key.TitleDisplay, g.Select(f => f.Key).ToHashSet(StringComparer.Ordinal)))
            .ToList();
        var needs = chosen.SelectMany(f => PreviewTableViewModel.RequiredSetsOf(f.Item).Select(set => (Set: set, By: f.Group.TitleDisplay)));
        foreach (var need in needs.GroupBy(n => n.Set, StringComparer.OrdinalIgnoreCase))
        {
            var files = all.Where(f => !f.IsSortChecked && string.Equals(PreviewTableViewModel.SetNameOf(f.Item), need.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (files.Count > 0)
            {
                units.Add(new SortSelectionUnit("required:" + need.Key, need.Key, files.Select(f => f.Key).ToHashSet(StringComparer.Ordinal),
                    [.. need.Select(n => n.By).Distinct()]));
            }
        }

        var required = units.Where(u => u.IsRequiredSet).ToList();
        var summary = _owner.Localization.Tr("partial.summary", ("games", units.Count - required.Count), ("files", chosen.Count));
        if (required.Count > 0)
        {
            summary += Environment.NewLine + _owner.Localization.Tr("partial.summary_required", ("names", string.Join(", ", required.Select(u => u.Label))));
        }
        return new PartialSortRequest(new SortSelection(units), summary);
    }

    /// <summary>Asks with the selection's summary, then runs the real sort on that selection only.</summary>
    [RelayCommand(CanExecute = nameof(HasChecked))]
    private async Task SortCheckedAsync()
    {
        if (BuildRequest() is not { } request
            || !await _owner.Dialogs.ShowConfirmationAsync(_owner.Localization.Tr("partial.confirm_title"), request.SummaryText))
        {
            return;
        }
        await _owner.Execution.RunAsync(false, request.Selection);
    }
}
