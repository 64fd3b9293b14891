using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RomSieve.App.ViewModels;

/// <summary>The preview table of step 2: group headers with their files under them.</summary>
public sealed partial class PreviewTableViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;

    /// <summary>Creates the table of <paramref name="owner"/>.</summary>
    public PreviewTableViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>The rows shown, in order.</summary>
    public ObservableCollection<PreviewRowViewModel> Rows { get; } = [];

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

    /// <summary>Sorts by a column; the same column again flips the direction.</summary>
    public void SortPreviewByColumn(int declaredColumnIndex)
    {
        IsSortAscending = declaredColumnIndex != CurrentSortColumn || !IsSortAscending;
        CurrentSortColumn = declaredColumnIndex;
    }

    /// <summary>Expands or collapses a group.</summary>
    public void SetGroupExpanded(PreviewGroupHeaderViewModel group, bool isExpanded) => group.IsExpanded = isExpanded;
}
