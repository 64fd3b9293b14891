using CommunityToolkit.Mvvm.ComponentModel;

namespace RomSieve.App.ViewModels;

/// <summary>Related files of the selected preview row.</summary>
public sealed partial class RelatedGroupsViewModel : ViewModelBase
{
    /// <summary>Tooltip of the related-files badge.</summary>
    [ObservableProperty]
    private string? _relatedBadgeTooltip;
}
