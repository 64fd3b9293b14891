using CommunityToolkit.Mvvm.Input;

namespace RomSieve.App.ViewModels;

/// <summary>Preview rows checked for a partial sort.</summary>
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
        }
    }

    [RelayCommand]
    private void ToggleSortSelection(PreviewRowViewModel? row)
    {
    }
}
