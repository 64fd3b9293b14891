using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>
/// Base for every row shown in the Preview panel — group headers AND leaf files
/// share this MVVM shape so they can live in one DataGrid with one Status column.
/// </summary>
public abstract partial class PreviewRowViewModel : ViewModelBase
{
    /// <summary>
    /// Discriminator for the converter that renders one cell as either a
    /// group expander header or just a file name.
    /// </summary>
    public abstract bool IsGroupHeader { get; }

    /// <summary>
    /// True when the related-files badge has text. Drives the Related Files
    /// column's badge highlight.
    /// </summary>
    public bool HasRelatedFiles => RelatedFilesBadge.Length > 0;

    /// <summary>
    /// True when <see cref="Change"/> records any difference from the previous run.
    /// </summary>
    public bool IsChangedSinceLastRun => Change != PreviewRowChange.None;

    /// <summary>
    /// These generated properties raise change notifications only for themselves; any new computed
    /// property that reads one needs its own NotifyPropertyChangedFor, as RelatedFilesBadge and
    /// Change have.
    /// </summary>
    [ObservableProperty] private string _sourceName = string.Empty;
    [ObservableProperty] private string _crc32Text = string.Empty;
    [ObservableProperty] private string _titleDisplay = string.Empty;
    [ObservableProperty] private string _diskDisplay = string.Empty;
    [ObservableProperty] private string _publisher = string.Empty;
    [ObservableProperty] private string _date = string.Empty;
    [ObservableProperty] private string _languagesDisplay = string.Empty;
    [ObservableProperty] private string _countriesDisplay = string.Empty;
    [ObservableProperty] private string _targetPathDisplay = string.Empty;
    /// <summary>
    /// A plain count string, separate from RelatedFilesBadge; only the badge feeds HasRelatedFiles,
    /// so this text alone never turns the highlight on.
    /// </summary>
    [ObservableProperty] private string _relatedCountText = string.Empty;
    /// <summary>
    /// Badge text for the related-files column. Drives both the rendered badge
    /// text and the <see cref="HasRelatedFiles"/> highlight.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRelatedFiles))]
    private string _relatedFilesBadge = string.Empty;
    /// <summary>
    /// The text shown in the Status column, kept apart from the Status enum below so the wording
    /// can change without touching the value.
    /// </summary>
    [ObservableProperty] private string _statusLabel = string.Empty;
    [ObservableProperty] private FileStatus _status;
    [ObservableProperty] private string _tooltipText = string.Empty;
    [ObservableProperty] private bool _isTitleBold;

    /// <summary>
    /// How this row differs from the previous scan. Anything other than
    /// <see cref="PreviewRowChange.None"/> marks the row as changed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangedSinceLastRun))]
    private PreviewRowChange _change;

    /// <summary>
    /// True when the user has pinned this file as the winner for its set.
    /// </summary>
    [ObservableProperty] private bool _isForcedWinner;

    /// <summary>
    /// True when this row's name comes from an enabled Required set.
    /// </summary>
    [ObservableProperty] private bool _isRequiredSet;

    /// <summary>
    /// True when this row is a member of a multi-file group.
    /// </summary>
    [ObservableProperty] private bool _isGroupMember;

    /// <summary>
    /// Sort-check state of the row, whether it can be checked at all, and the
    /// tooltip explaining that state.
    /// </summary>
    [ObservableProperty] private bool _isSortChecked;
    /// <summary>
    /// Only the state pair and the tooltip string are stored here; the rows that fill them keep
    /// IsSortChecked false while CanBeSortChecked is false.
    /// </summary>
    [ObservableProperty] private bool _canBeSortChecked;
    /// <summary>
    /// The only string property here with no initializer, so it stays null until something assigns
    /// it; bindings and callers must handle null.
    /// </summary>
    [ObservableProperty] private string _sortCheckTooltip;

    /// <summary>
    /// Expand/collapse state for group-header rows in the tree-grid.
    /// </summary>
    [ObservableProperty] private bool _isExpanded = true;

    /// <summary>
    /// Display label for a group's child-count badge.
    /// </summary>
    [ObservableProperty] private string _countText = string.Empty;

    /// <summary>Expands or collapses a group header row; none on file rows.</summary>
    public virtual ICommand? ToggleCommand => null;
}
