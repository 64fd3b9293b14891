/*
 * A list-row view model for one tiebreak criterion. It derives localization keys from the
 * criterion and naming convention, and shows whether the criterion can take effect and how many
 * games it decided. It optionally carries a preference. A caller-supplied callback opens the
 * decided games, gated by a command that re-evaluates whenever the decided count changes.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

public sealed partial class TiebreakCriterionItemViewModel : ViewModelBase
{
    /// <summary>
    /// Invoked with this row's criterion. When null, the show-decided-games command can never
    /// execute.
    /// </summary>
    private readonly Action<TiebreakCriterion>? _showDecidedGames;

    /// <summary>
    /// Nonnull when this criterion has no possible effect.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoEffect))]
    private LocalizedMessage? _noEffectReason;

    [ObservableProperty]
    private string _noEffectText;

    /// <summary>
    /// Null means no count is known, so HasDecisions is false. Zero means the criterion decided no
    /// games. Changes re-raise both flags and the command's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDecisions), nameof(DecidedNothing))]
    [NotifyCanExecuteChangedFor(nameof(ShowDecidedGamesCommand))]
    private int? _decidedGames;

    [ObservableProperty]
    private string _toolTipText;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _text = string.Empty;

    public TiebreakCriterion Criterion { get; }
    public NamingConvention Convention { get; }
    public TiebreakPreferenceViewModel? Preference { get; }
    public bool HasPreference => Preference is not null;

    public string LabelKey => "tiebreak." + Criterion.ToConfigString();

    public string DescriptionKey
    {
        get
        {
            // Path criteria always get a convention-specific tooltip key. DatName gets one only
            // under Redump, with the convention's config string appended after an underscore.
            if (Criterion is TiebreakCriterion.DatFilePath or TiebreakCriterion.DrdPath
                || (Criterion is TiebreakCriterion.DatName && Convention == NamingConvention.Redump))
            {
                return "tiebreak.tooltip_" + Criterion.ToConfigString() + "_" + Convention.ToConfigString();
            }
            return "tiebreak.tooltip_" + Criterion.ToConfigString();
        }
    }

    public bool HasNoEffect => NoEffectReason is not null;

    /// <summary>
    /// Requires a strictly positive count: null or 0 both disable the command.
    /// </summary>
    private bool CanShowDecidedGames =>
        DecidedGames is > 0 && _showDecidedGames is not null;

    [RelayCommand(CanExecute = nameof(CanShowDecidedGames))]
    private void ShowDecidedGames() => _showDecidedGames?.Invoke(Criterion);

    public bool HasDecisions => DecidedGames.HasValue;

    public bool DecidedNothing => DecidedGames is 0;

    /// <summary>
    /// The convention defaults to Goodtools, so DescriptionKey picks the Goodtools variant for path
    /// criteria when none is given.
    /// </summary>
    public TiebreakCriterionItemViewModel(TiebreakCriterion criterion, NamingConvention convention = NamingConvention.Goodtools, TiebreakPreferenceViewModel? preference = null, Action<TiebreakCriterion>? showDecidedGames = null)
    {
        Criterion = criterion;
        Convention = convention;
        Preference = preference;
        _showDecidedGames = showDecidedGames;
    }
}
