using CommunityToolkit.Mvvm.ComponentModel;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>Related files of the selected preview row: the other files of its archive.</summary>
public sealed partial class RelatedGroupsViewModel : ViewModelBase
{
    /// <summary>Tooltip of the related-files badge.</summary>
    [ObservableProperty]
    private string? _relatedBadgeTooltip;

    /// <summary>The related files shown under the table (the related-file block is their item template).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFiles))]
    private IReadOnlyList<RelatedFileViewModel> _files = [];

    /// <summary>Whether the selected row has related files.</summary>
    public bool HasFiles => Files.Count > 0;

    /// <summary>Shows the related files of <paramref name="row"/> (a header shows none).</summary>
    public void Show(PreviewRowViewModel? row, ILocalizationService localization)
    {
        var item = (row as PreviewFileRowViewModel)?.Item;
        Files = item is null ? [] : [.. item.RelatedItems.Select(r => new RelatedFileViewModel(r))];
        RelatedBadgeTooltip = item is null || Files.Count == 0 ? null
            : localization.Tr("preview.related_tooltip", ("count", Files.Count), ("archive", Path.GetFileName(item.SourcePath)));
    }
}

/// <summary>One related file as the related-file block shows it: name and size, target, CHD details.</summary>
public sealed class RelatedFileViewModel(ProcessItem item)
{
    /// <summary>The file's name (its member name inside an archive).</summary>
    public string RelatedFileName => item.DisplayName;

    /// <summary>The size, after the name.</summary>
    public string SizeSuffix => "  " + ExecutionViewModel.FormatSize(item.FileSize);

    /// <summary>Where the run puts it.</summary>
    public string TargetText => item.FinalTargetPath ?? item.TargetPath ?? string.Empty;

    /// <summary>Whether it has a target.</summary>
    public bool HasTarget => TargetText.Length > 0;

    /// <summary>CHD version and size, empty for other files.</summary>
    public string ChdText => item.Chd is { } chd ? $"CHD v{chd.Version}, {chd.MediaKind}, {ExecutionViewModel.FormatSize(chd.LogicalBytes)}" : string.Empty;

    /// <summary>Whether it is a CHD.</summary>
    public bool HasChdText => item.Chd is not null;
}
