using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>
/// The tie-break order of the effective naming convention, as the run applies it: the stored order
/// normalized and with the region mode applied. Moves and the region switch write the convention's
/// order list in the owner's settings.
/// </summary>
public sealed partial class TiebreakOrderViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;
    private IReadOnlyList<ProcessItem>? _lastRun;

    /// <summary>Creates the order of <paramref name="owner"/>.</summary>
    public TiebreakOrderViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>UI text by key.</summary>
    public UiStringsIndexer UiStrings => _owner.UiStrings;

    /// <summary>The criteria in the order the run tries them.</summary>
    public ObservableCollection<TiebreakCriterionItemViewModel> Criteria { get; } = [];

    /// <summary>The criteria this convention leaves out, as one line; empty when none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTiebreakLeftOut))]
    private string _tiebreakLeftOutText = string.Empty;

    /// <summary>Whether some criteria are left out.</summary>
    public bool HasTiebreakLeftOut => TiebreakLeftOutText.Length > 0;

    /// <summary>The flyout's title, naming the convention.</summary>
    [ObservableProperty]
    private string _title = string.Empty;

    /// <summary>Country rank before language rank (the region mode).</summary>
    public bool IsCountryFirst
    {
        get => _owner.Settings.RegionPriorityMode == RegionPriorityMode.CountryFirst;
        set => SetRegionMode(value ? RegionPriorityMode.CountryFirst : RegionPriorityMode.LanguageFirst);
    }

    private SortSettings Settings => _owner.Settings;

    private NamingConvention Convention => _owner.Directories.EffectiveConvention;

    /// <summary>Applies a region mode to every convention's order.</summary>
    public void SetRegionMode(RegionPriorityMode mode)
    {
        Settings.RegionPriorityMode = mode;
        foreach (var convention in TiebreakOrder.Conventions)
            SetStoredOrder(convention, TiebreakOrder.ApplyRegionMode(StoredOrder(convention), convention, mode));
        OnPropertyChanged(nameof(IsCountryFirst));
        Rebuild();
    }

    /// <summary>Lists the effective convention's criteria again (convention, DAT or settings changed).</summary>
    public void Rebuild()
    {
        var convention = Convention;
        Criteria.Clear();
        foreach (var criterion in TiebreakOrder.ApplyRegionMode(StoredOrder(convention), convention, Settings.RegionPriorityMode))
            Criteria.Add(new TiebreakCriterionItemViewModel(criterion, convention, PreferenceOf(criterion), ShowDecidedGames));
        RefreshEffects();
        if (_lastRun is not null)
            ShowDecidedCounts(_lastRun);
    }

    /// <summary>Shows, on each criterion, how many games of the last preview it decided.</summary>
    public void ShowDecidedCounts(IReadOnlyList<ProcessItem> items)
    {
        _lastRun = items;
        // One game has one winner: the disks of a set it left out count once.
        foreach (var row in Criteria)
            row.DecidedGames = items.Where(i => i.EliminatedBy == row.Criterion).Select(i => i.WinnerReference).Distinct().Count();
    }

    [RelayCommand]
    private void MoveUp(TiebreakCriterionItemViewModel item) => Move(item, -1);

    [RelayCommand]
    private void MoveDown(TiebreakCriterionItemViewModel item) => Move(item, 1);

    private void Move(TiebreakCriterionItemViewModel item, int step)
    {
        int from = Criteria.IndexOf(item), to = from + step;
        if (from < 0 || to < 0 || to >= Criteria.Count)
            return;
        var before = TiebreakOrder.ImpliedRegionMode([.. Criteria.Select(c => c.Criterion)]);
        Criteria.Move(from, to);
        List<TiebreakCriterion> order = [.. Criteria.Select(c => c.Criterion)];
        SetStoredOrder(Convention, order);
        // Moving country rank across language rank is a region-mode switch; it then applies to
        // every convention, as the switch does.
        var after = TiebreakOrder.ImpliedRegionMode(order);
        if (after != before)
            SetRegionMode(after);
    }

    /// <summary>Re-reads each criterion's no-effect reason (DAT, convention or a preference changed).</summary>
    public void RefreshEffects()
    {
        var relations = _owner.Directories.CloneRelations;
        // "Any" Amiga target says nothing of the chipset, so the chipset rule still counts.
        AmigaTarget? amiga = Settings.AmigaTarget == AmigaTarget.Any ? null : Settings.AmigaTarget;
        foreach (var row in Criteria)
            row.NoEffectReason = TiebreakApplicability.GetNoEffectReason(
                row.Criterion, row.Convention, relations, amiga, Settings.PreferredVideo, Settings.PreferredMediaType);
        RefreshTranslations();
    }

    /// <summary>Re-reads every text in the current language.</summary>
    public void RefreshTranslations()
    {
        var loc = _owner.Localization;
        var convention = Convention;
        foreach (var row in Criteria)
        {
            row.Text = loc.Tr(row.LabelKey);
            row.Description = loc.Tr(row.DescriptionKey);
            row.NoEffectText = row.NoEffectReason is { } reason ? loc.Format(reason) : string.Empty;
            row.ToolTipText = row.NoEffectText.Length > 0 ? row.NoEffectText + Environment.NewLine + row.Description : row.Description;
            row.Preference?.Refresh();
        }
        var conventionName = loc.Tr("convention." + TiebreakOrder.OrderConventionOf(convention).ToConfigString());
        Title = loc.Tr("tiebreak.title", ("convention", conventionName));
        var leftOut = TiebreakOrder.Conventions.SelectMany(TiebreakOrder.CriteriaOf).Distinct()
            .Where(c => !Criteria.Any(row => row.Criterion == c))
            .Select(c => loc.Tr("tiebreak." + c.ToConfigString())).ToList();
        TiebreakLeftOutText = leftOut.Count == 0 ? string.Empty
            : loc.Tr("tiebreak.left_out", ("convention", conventionName), ("criteria", string.Join(", ", leftOut)));
    }

    private TiebreakPreferenceViewModel? PreferenceOf(TiebreakCriterion criterion)
    {
        var loc = _owner.Localization;
        return criterion switch
        {
            TiebreakCriterion.VideoStandard => new(loc, () => (int)Settings.PreferredVideo,
                v => { Settings.PreferredVideo = (VideoPreference)v; RefreshEffects(); },
                OptionChoiceViewModel.EnumOptions<VideoPreference>("tiebreak.pref_")),
            TiebreakCriterion.PreferredMediaType => new(loc, () => (int)Settings.PreferredMediaType,
                v => { Settings.PreferredMediaType = (MediaPreference)v; RefreshEffects(); },
                OptionChoiceViewModel.EnumOptions<MediaPreference>("tiebreak.pref_")),
            TiebreakCriterion.AmigaChipset => new(loc, () => (int)Settings.AmigaTarget,
                v => { Settings.AmigaTarget = (AmigaTarget)v; RefreshEffects(); },
                OptionChoiceViewModel.EnumOptions<AmigaTarget>("tiebreak.pref_amiga_")),
            _ => null,
        };
    }

    /// <summary>Writes the eliminations a criterion made in the last preview to the log.</summary>
    private void ShowDecidedGames(TiebreakCriterion criterion)
    {
        var rule = _owner.Localization.Tr("tiebreak." + criterion.ToConfigString());
        foreach (var item in _lastRun?.Where(i => i.EliminatedBy == criterion) ?? [])
            _owner.Log.Append(LogLevel.Info, LocalizedMessage.Create("sort.eliminated",
                ("name", item.DisplayName), ("winner", item.WinnerReference), ("rule", rule)));
    }

    private List<TiebreakCriterion> StoredOrder(NamingConvention convention) => TiebreakOrder.OrderConventionOf(convention) switch
    {
        NamingConvention.NoIntro => Settings.NoIntroTiebreakOrder,
        NamingConvention.Redump => Settings.RedumpTiebreakOrder,
        NamingConvention.Mame => Settings.MameTiebreakOrder,
        NamingConvention.MameSoftwareList => Settings.SoftwareListTiebreakOrder,
        _ => Settings.TosecTiebreakOrder,
    };

    private void SetStoredOrder(NamingConvention convention, IEnumerable<TiebreakCriterion> order)
    {
        List<TiebreakCriterion> list = [.. order];
        switch (TiebreakOrder.OrderConventionOf(convention))
        {
            case NamingConvention.NoIntro: Settings.NoIntroTiebreakOrder = list; break;
            case NamingConvention.Redump: Settings.RedumpTiebreakOrder = list; break;
            case NamingConvention.Mame: Settings.MameTiebreakOrder = list; break;
            case NamingConvention.MameSoftwareList: Settings.SoftwareListTiebreakOrder = list; break;
            default: Settings.TosecTiebreakOrder = list; break;
        }
    }
}
