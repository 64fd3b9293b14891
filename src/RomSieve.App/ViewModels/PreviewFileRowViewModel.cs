using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>One file of a game in the preview table, under its group header.</summary>
public sealed class PreviewFileRowViewModel : PreviewRowViewModel
{
    /// <summary>Creates the row of <paramref name="item"/> under <paramref name="group"/>.</summary>
    public PreviewFileRowViewModel(ProcessItem item, PreviewGroupHeaderViewModel group)
    {
        Item = item;
        Group = group;
        IsGroupMember = true;
    }

    /// <inheritdoc />
    public override bool IsGroupHeader => false;

    /// <summary>The file as the last run left it.</summary>
    public ProcessItem Item { get; private set; }

    /// <summary>The game this file belongs to.</summary>
    public PreviewGroupHeaderViewModel Group { get; }

    /// <summary>The file's selection key (<see cref="SortSelection.GetItemKey"/>).</summary>
    public string Key => SortSelection.GetItemKey(Item);

    /// <summary>Whether a run writes this file into the destination.</summary>
    public bool GoesToDestination => Item.TargetPath is not null && Item.Status is FileStatus.Valid or FileStatus.Unmatched;

    /// <summary>Shows <paramref name="item"/> (the same file, or its state after a run).</summary>
    internal void Fill(ProcessItem item, ILocalizationService localization, SortConfig config)
    {
        Item = item;
        var p = item.Parsed;
        TitleDisplay = item.DisplayName;
        SourceName = Path.GetRelativePath(config.SourceDir, item.SourcePath);
        Crc32Text = item.Crc32.ToUpperInvariant();
        DiskDisplay = p.DiskNumber is { } n ? (p.DiskTotal is { } t ? $"{n}/{t}" : n.ToString()) : p.MediaLabel;
        Publisher = p.Publisher.Length > 0 ? p.Publisher : p.Manufacturer;
        Date = p.Date;
        LanguagesDisplay = string.Join(", ", p.Languages);
        CountriesDisplay = string.Join(", ", p.Countries);
        var target = item.FinalTargetPath ?? item.TargetPath;
        TargetPathDisplay = target is null ? string.Empty : Path.GetRelativePath(config.DestinationDir, target);
        Status = item.Status;
        StatusLabel = localization.Tr("preview.status_" + item.Status.ToString().ToLowerInvariant());
        TooltipText = item.StatusReason is { } reason ? item.SourcePath + Environment.NewLine + localization.Format(reason) : item.SourcePath;
        var related = item.RelatedItems.Count;
        RelatedCountText = related > 0 ? related.ToString() : string.Empty;
        RelatedFilesBadge = related > 0 ? "+" + related : string.Empty;
        CanBeSortChecked = GoesToDestination;
        IsSortChecked &= CanBeSortChecked;
        SortCheckTooltip = localization.Tr(CanBeSortChecked ? "preview.check_tooltip" : "preview.check_disabled_tooltip");
    }
}
