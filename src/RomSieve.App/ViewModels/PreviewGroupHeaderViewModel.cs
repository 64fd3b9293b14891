using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using RomSieve.Core.Abstractions;

namespace RomSieve.App.ViewModels;

/// <summary>One game's header row in the preview table.</summary>
public sealed partial class PreviewGroupHeaderViewModel : PreviewRowViewModel
{
    /// <summary>Creates the header of the game <paramref name="key"/> in <paramref name="table"/>.</summary>
    public PreviewGroupHeaderViewModel(string key, PreviewTableViewModel table)
    {
        Key = key;
        ToggleCommand = new RelayCommand(() => table.SetGroupExpanded(this, !IsExpanded));
    }

    /// <inheritdoc />
    public override bool IsGroupHeader => true;

    /// <inheritdoc />
    public override ICommand? ToggleCommand { get; }

    /// <summary>The game's grouping key.</summary>
    public string Key { get; }

    /// <summary>The game's files, in the table's order.</summary>
    public List<PreviewFileRowViewModel> Files { get; } = [];

    /// <summary>
    /// Shows the game through its lead file (the pinned or chosen one, else the first kept, else the
    /// first): its game-level cells, under the game's title, with the file count and each file's status.
    /// </summary>
    internal void Refresh(ILocalizationService localization)
    {
        var lead = Files.FirstOrDefault(f => f.IsForcedWinner) ?? Files.FirstOrDefault(f => f.Item.Is1G1RWinner)
            ?? Files.FirstOrDefault(f => f.GoesToDestination) ?? Files[0];
        var p = lead.Item.Parsed;
        TitleDisplay = lead.Item.DatGameName is { Length: > 0 } game ? game
            : p.Title.Length > 0 ? p.Title : Path.GetFileNameWithoutExtension(lead.Item.DisplayName);
        Publisher = lead.Publisher;
        Date = lead.Date;
        LanguagesDisplay = lead.LanguagesDisplay;
        CountriesDisplay = lead.CountriesDisplay;
        Status = lead.Status;
        StatusLabel = lead.StatusLabel;
        IsForcedWinner = lead.IsForcedWinner;
        IsRequiredSet = Files.Any(f => f.IsRequiredSet);
        var related = Files.Sum(f => f.Item.RelatedItems.Count);
        RelatedCountText = related > 0 ? related.ToString() : string.Empty;
        CountText = localization.Tr("preview.file_count", ("count", Files.Count));
        TooltipText = string.Join(Environment.NewLine, Files.Select(f => f.TitleDisplay + " — " + f.StatusLabel));
        CanBeSortChecked = Files.Any(f => f.CanBeSortChecked);
        SortCheckTooltip = localization.Tr(CanBeSortChecked ? "preview.check_tooltip" : "preview.check_disabled_tooltip");
        RefreshCheck();
    }

    /// <summary>Checked when every file that can be checked is.</summary>
    internal void RefreshCheck() => IsSortChecked = CanBeSortChecked && Files.Where(f => f.CanBeSortChecked).All(f => f.IsSortChecked);
}
