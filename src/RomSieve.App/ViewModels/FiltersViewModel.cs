/*
 * Presents one set of filter switches over two section view models, TOSEC and No-Intro, and routes
 * each read and write to the section picked by the shown convention index. ShowConvention sets
 * that index, plus two flags for the MAME and software-list conventions. Those conventions reuse
 * the No-Intro section, and the flags switch its MAME-specific options and localized texts on or
 * off. Most "Keep" properties invert a section's "Exclude" flag. Changes to the index, the
 * convention or either section are re-announced through NotifyShownOptionsChanged or
 * OnSectionPropertyChanged, so bindings re-read the routed values. LocalizedOptionList re-fetches
 * its item labels by key when the language changes.
 */
using RomSieve.Core.Models;
using RomSieve.Core.Abstractions;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace RomSieve.App.ViewModels;

public sealed class FiltersViewModel : ViewModelBase
{
    /// <summary>
    /// Index 0 and 1 are the only values ShownConventionIndex accepts; the MAME and software-list
    /// conventions both use index 1 and are told apart by the flags below.
    /// </summary>
    public const int TosecConventionIndex = 0;
    public const int NoIntroConventionIndex = 1;

    private readonly ILocalizationService _localization;
    private int _shownConventionIndex;
    /// <summary>
    /// Set only by ShowConvention; at most one of the two flags is true at a time, and both stay
    /// false for TOSEC and plain No-Intro.
    /// </summary>
    private bool _isMameConvention;
    private bool _isSoftwareListConvention;
    /// <summary>
    /// Holds the last summary given to ShowMameDat; while it is null the mechanical warning cannot
    /// show.
    /// </summary>
    private MameDatSummary? _mameDat;

    public FiltersViewModel(
        ILocalizationService localization,
        TosecFiltersViewModel tosec,
        NoIntroFiltersViewModel noIntro)
    {
        _localization = localization ?? throw new ArgumentNullException(nameof(localization));
        Tosec = tosec ?? throw new ArgumentNullException(nameof(tosec));
        NoIntro = noIntro ?? throw new ArgumentNullException(nameof(noIntro));
        // The three MAME cards are built here rather than injected, and each receives the same
        // No-Intro section instance this class routes to.
        Cabinet = new MameCabinetFiltersViewModel(localization, noIntro);
        Categories = new MameCategoryFiltersViewModel(localization, noIntro);
        Ratings = new MameRatingFiltersViewModel(localization, noIntro);
        // Subscribing to both sections lets a change made directly on a section reach bindings
        // that read it through this class's wrapper properties.
        Tosec.PropertyChanged += OnSectionPropertyChanged;
        NoIntro.PropertyChanged += OnSectionPropertyChanged;
    }

    public TosecFiltersViewModel Tosec { get; }
    public NoIntroFiltersViewModel NoIntro { get; }
    public MameCabinetFiltersViewModel Cabinet { get; }
    public MameCategoryFiltersViewModel Categories { get; }
    public MameRatingFiltersViewModel Ratings { get; }

    public int ShownConventionIndex
    {
        get => _shownConventionIndex;
        set
        {
            // Out-of-range values and repeats are dropped silently, so setting 2, or setting 1
            // again while it is shown, raises no notification.
            if (value is < TosecConventionIndex or > NoIntroConventionIndex || value == _shownConventionIndex)
                return;

            _shownConventionIndex = value;
            // The index and every property derived from it are announced, then all routed options,
            // because their getters now read the other section.
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsTosecShown));
            OnPropertyChanged(nameof(IsNoIntroShown));
            OnPropertyChanged(nameof(AreMameOptionsShown));
            OnPropertyChanged(nameof(IsMultidiskGroupShown));
            NotifyShownOptionsChanged();
        }
    }

    // RadioButton toggles raise two property changes while switching between its group members.
    // The bound index remains the single source of truth and both derived properties update from it.
    public bool IsTosecShown
    {
        get => ShownConventionIndex == TosecConventionIndex;
        set
        {
            // A false write is dropped; only the newly checked button's true write moves the
            // index, so the unchecking step cannot undo the switch.
            if (value)
                ShownConventionIndex = TosecConventionIndex;
        }
    }

    public bool IsNoIntroShown
    {
        get => ShownConventionIndex == NoIntroConventionIndex;
        set
        {
            if (value)
                ShownConventionIndex = NoIntroConventionIndex;
        }
    }

    public void ShowConvention(NamingConvention convention)
    {
        // Tosec maps to 0 and conventions whose UsesNoIntroSettings is true map to 1; any other
        // convention leaves the index as it is but still updates the MAME flags below.
        if (convention == NamingConvention.Tosec)
            ShownConventionIndex = TosecConventionIndex;
        else if (convention.UsesNoIntroSettings())
            ShownConventionIndex = NoIntroConventionIndex;

        // Notifications fire only when a flag actually changes; switching from Mame to
        // MameSoftwareList flips both flags and re-announces once.
        if (_isMameConvention != (convention == NamingConvention.Mame)
            || _isSoftwareListConvention != (convention == NamingConvention.MameSoftwareList))
        {
            _isMameConvention = convention == NamingConvention.Mame;
            _isSoftwareListConvention = convention == NamingConvention.MameSoftwareList;
            OnPropertyChanged(nameof(AreMameOptionsShown));
            OnPropertyChanged(nameof(IsMultidiskGroupShown));
            OnPropertyChanged(nameof(NoIntroConventionLabel));
            NotifyShownOptionsChanged();
        }
    }

    /// <summary>
    /// The MAME and software-list conventions both get the MAME wording for the No-Intro radio
    /// label.
    /// </summary>
    public string NoIntroConventionLabel =>
        _localization.Tr(_isMameConvention || _isSoftwareListConvention ? "filters.convention_nointro_mame" : "filters.convention_nointro");
    /// <summary>
    /// Software-list options need both the software-list convention and index 1; with that
    /// convention but the TOSEC view shown, this is false.
    /// </summary>
    public bool AreSoftwareListOptionsShown => _isSoftwareListConvention && IsNoIntroShown;
    /// <summary>
    /// Example: Mame convention with the TOSEC view shown gives AreMameOptionsShown false, so the
    /// multidisk group and translations stay available.
    /// </summary>
    public bool IsMultidiskGroupShown => !AreMameOptionsShown;
    public bool AreTranslationsApplicable => !AreMameOptionsShown;
    /// <summary>
    /// Dump quality and the No-Intro-only options are hidden for both MAME and software lists,
    /// while translations are hidden only for MAME.
    /// </summary>
    public bool IsDumpQualityApplicable => !AreMameOptionsShown && !AreSoftwareListOptionsShown;
    public bool AreNoIntroOnlyOptionsApplicable => !AreMameOptionsShown && !AreSoftwareListOptionsShown;
    public bool AreMameOptionsShown => _isMameConvention && IsNoIntroShown;
    /// <summary>
    /// Card visibility follows the index alone; whether its options are active is conveyed by
    /// MameCardHint instead.
    /// </summary>
    public bool IsMameCardShown => IsNoIntroShown;

    /// <summary>
    /// The inactive hint covers plain No-Intro, the only case where the card is shown without MAME
    /// or software-list options.
    /// </summary>
    public string MameCardHint => _localization.Tr(
        AreMameOptionsShown ? "filters.mame_card_hint" :
        AreSoftwareListOptionsShown ? "filters.mame_card_softlist_hint" : "filters.mame_card_inactive_hint");

    /// <summary>
    /// These wrappers invert an Exclude flag and raise no notification of their own; bindings
    /// refresh through OnSectionPropertyChanged when the section reports the change.
    /// </summary>
    public bool KeepMameBios
    {
        get => !NoIntro.ExcludeMameBios;
        set => NoIntro.ExcludeMameBios = !value;
    }

    public bool KeepMameDevices
    {
        get => !NoIntro.ExcludeMameDevices;
        set => NoIntro.ExcludeMameDevices = !value;
    }

    public bool KeepMameMechanical
    {
        get => !NoIntro.ExcludeMameMechanical;
        set => NoIntro.ExcludeMameMechanical = !value;
    }

    public bool KeepMameRequiresArtwork
    {
        get => !NoIntro.ExcludeMameRequiresArtwork;
        set => NoIntro.ExcludeMameRequiresArtwork = !value;
    }

    public bool KeepMameNothingToDump
    {
        get => !NoIntro.ExcludeMameNothingToDump;
        set => NoIntro.ExcludeMameNothingToDump = !value;
    }

    /// <summary>
    /// Driver statuses share one flags value, and each checkbox reads or writes a single bit of it.
    /// </summary>
    public bool KeepMameDriverGood
    {
        get => NoIntro.MameDriverStatuses.HasFlag(MameDriverStatuses.Good);
        set => SetDriverStatus(MameDriverStatuses.Good, value);
    }

    public bool KeepMameDriverImperfect
    {
        get => NoIntro.MameDriverStatuses.HasFlag(MameDriverStatuses.Imperfect);
        set => SetDriverStatus(MameDriverStatuses.Imperfect, value);
    }

    public bool KeepMameDriverPreliminary
    {
        get => NoIntro.MameDriverStatuses.HasFlag(MameDriverStatuses.Preliminary);
        set => SetDriverStatus(MameDriverStatuses.Preliminary, value);
    }

    public bool MameKeepPlayable
    {
        get => NoIntro.MameKeepPlayable;
        set => NoIntro.MameKeepPlayable = value;
    }

    /// <summary>
    /// Applicable unless all three statuses are kept: Good|Imperfect leaves it applicable,
    /// Good|Imperfect|Preliminary does not.
    /// </summary>
    public bool IsMameKeepPlayableApplicable =>
        NoIntro.MameDriverStatuses != (MameDriverStatuses.Good | MameDriverStatuses.Imperfect | MameDriverStatuses.Preliminary);

    private void SetDriverStatus(MameDriverStatuses status, bool isKept)
    {
        // Keeping ORs the bit in and dropping ANDs its complement, so other bits survive;
        // Good|Imperfect with Imperfect dropped becomes Good.
        NoIntro.MameDriverStatuses = isKept
            ? NoIntro.MameDriverStatuses | status
            : NoIntro.MameDriverStatuses & ~status;
    }

    public void ShowMameDat(MameDatSummary? summary)
    {
        // Only the properties that read the summary are re-announced; a null summary is accepted
        // and clears the mechanical warning.
        _mameDat = summary;
        OnPropertyChanged(nameof(IsMechanicalNoneKeptShown));
        OnPropertyChanged(nameof(EmulationWarningText));
        OnPropertyChanged(nameof(EmulationWarningTooltip));
        OnPropertyChanged(nameof(HasEmulationWarning));
    }

    /// <summary>
    /// Needs mechanical machines kept and a summary; the summary then decides whether the current
    /// statuses and playable choice keep none of them.
    /// </summary>
    public bool IsMechanicalNoneKeptShown =>
        KeepMameMechanical && _mameDat is { } dat
        && dat.KeepsNoMechanicalMachine(NoIntro.MameDriverStatuses, NoIntro.MameKeepPlayable);

    /// <summary>
    /// True only when no status bit is set and MameKeepPlayable is also off.
    /// </summary>
    public bool IsNoDriverStatusKept =>
        NoIntro.MameDriverStatuses == MameDriverStatuses.None && !NoIntro.MameKeepPlayable;

    /// <summary>
    /// The no-status warning takes priority over the mechanical one; when neither applies the text
    /// is empty, which HasEmulationWarning tests.
    /// </summary>
    public string EmulationWarningText => IsNoDriverStatusKept
        ? _localization.Tr("filters.mame_no_driver_status_kept")
        : IsMechanicalNoneKeptShown
            ? _localization.Tr("filters.mame_mechanical_none_kept")
            : string.Empty;

    public string? EmulationWarningTooltip => IsNoDriverStatusKept
        ? _localization.Tr("filters.tooltip_mame_no_driver_status_kept")
        : IsMechanicalNoneKeptShown
            ? _localization.Tr("filters.tooltip_mame_mechanical_none_kept")
            : null;

    public bool HasEmulationWarning => EmulationWarningText.Length > 0;

    public bool KeepMameUnemulatedSound
    {
        get => !NoIntro.ExcludeMameUnemulatedSound;
        set => NoIntro.ExcludeMameUnemulatedSound = !value;
    }

    public bool KeepMameAlternateSets
    {
        get => !NoIntro.ExcludeMameAlternateSets;
        set => NoIntro.ExcludeMameAlternateSets = !value;
    }

    /// <summary>
    /// Index 0 reads the TOSEC section; index 1 reads the No-Intro section, including under the
    /// MAME and software-list conventions.
    /// </summary>
    public DumpQualityLevel DumpLevel
    {
        get => IsTosecShown ? Tosec.DumpLevel : NoIntro.DumpLevel;
        set
        {
            if (IsTosecShown)
                Tosec.DumpLevel = value;
            else
                NoIntro.DumpLevel = value;
        }
    }

    public bool IsDumpLevelAll
    {
        get => DumpLevel == DumpQualityLevel.All;
        // Radio-style: an unchecking write is ignored, and only the checked level is stored.
        set => ChooseDumpLevel(value, DumpQualityLevel.All);
    }

    public bool IsDumpLevelNoBadDumps
    {
        get => DumpLevel == DumpQualityLevel.NoBadDumps;
        set => ChooseDumpLevel(value, DumpQualityLevel.NoBadDumps);
    }

    public bool IsDumpLevelVerifiedOnly
    {
        get => DumpLevel == DumpQualityLevel.VerifiedOnly;
        set => ChooseDumpLevel(value, DumpQualityLevel.VerifiedOnly);
    }

    public bool IsDumpLevelCustom => DumpLevel == DumpQualityLevel.Custom;
    /// <summary>
    /// VerifiedOnly is offered only while the TOSEC view is shown.
    /// </summary>
    public bool IsDumpLevelVerifiedOnlyShown => IsTosecShown;

    public bool KeepModifications
    {
        get => IsTosecShown ? !Tosec.ExcludeModifications : !NoIntro.ExcludeHack;
        set
        {
            if (IsTosecShown)
                Tosec.ExcludeModifications = !value;
            else
                NoIntro.ExcludeHack = !value;
        }
    }

    public bool KeepTranslations
    {
        get => IsTosecShown ? !Tosec.ExcludeTranslations : !NoIntro.ExcludeTranslations;
        set
        {
            if (IsTosecShown)
                Tosec.ExcludeTranslations = !value;
            else
                NoIntro.ExcludeTranslations = !value;
        }
    }

    public bool KeepDevVersions
    {
        get => IsTosecShown ? !Tosec.ExcludeDevVersions : !NoIntro.ExcludeDevVersions;
        set
        {
            if (IsTosecShown)
                Tosec.ExcludeDevVersions = !value;
            else
                NoIntro.ExcludeDevVersions = !value;
        }
    }

    public bool KeepDemos
    {
        get => IsTosecShown ? !Tosec.ExcludeDemos : !NoIntro.ExcludeDemos;
        set
        {
            if (IsTosecShown)
                Tosec.ExcludeDemos = !value;
            else
                NoIntro.ExcludeDemos = !value;
        }
    }

    /// <summary>
    /// Unlike the routed options above, this and the next three always read one fixed section,
    /// whatever the index; OnSectionPropertyChanged therefore announces them even when that section
    /// is hidden.
    /// </summary>
    public bool KeepPublicDomain
    {
        get => !Tosec.ExcludeFreePd;
        set => Tosec.ExcludeFreePd = !value;
    }

    public bool KeepPirate
    {
        get => !NoIntro.ExcludePirate;
        set => NoIntro.ExcludePirate = !value;
    }

    public bool KeepUnlicensed
    {
        get => !NoIntro.ExcludeUnlicensed;
        set => NoIntro.ExcludeUnlicensed = !value;
    }

    public bool KeepRereleases
    {
        get => !NoIntro.ExcludeRereleases;
        set => NoIntro.ExcludeRereleases = !value;
    }

    /// <summary>
    /// TOSEC stores a multidisk flag and No-Intro a multimedia flag; both are surfaced as one
    /// checkbox.
    /// </summary>
    public bool CompleteSetsOnly
    {
        get => IsTosecShown ? Tosec.CompleteMultidiskSetsOnly : NoIntro.CompleteMultimediaSetsOnly;
        set
        {
            if (IsTosecShown)
                Tosec.CompleteMultidiskSetsOnly = value;
            else
                NoIntro.CompleteMultimediaSetsOnly = value;
        }
    }

    public string ModificationsTag => ShownText("filters.tag_tosec_modifications", "filters.tag_nointro_modifications", "filters.tag_mame_modifications");

    /// <summary>
    /// TOSEC has no pirate option, so the TOSEC slot repeats the No-Intro key.
    /// </summary>
    public string PirateTag => ShownText("filters.tag_nointro_pirate", "filters.tag_nointro_pirate", "filters.tag_mame_pirate");

    /// <summary>
    /// With no MAME or software-list key given, those conventions fall back to the No-Intro text.
    /// </summary>
    public string TranslationsTag => ShownText("filters.tag_tosec_translations", "filters.tag_nointro_translations");

    public string DevVersionsTag => ShownText("filters.tag_tosec_dev", "filters.tag_nointro_dev", "filters.tag_mame_dev");

    public string DemosTag => ShownText("filters.tag_tosec_demos", "filters.tag_nointro_demos", "filters.tag_mame_demos");

    public string ModificationsTooltip => ShownText("filters.tooltip_keep_tosec_modifications", "filters.tooltip_keep_nointro_modifications", "filters.tooltip_keep_mame_modifications");

    public string PirateTooltip => ShownText("filters.tooltip_keep_nointro_pirate", "filters.tooltip_keep_nointro_pirate", "filters.tooltip_keep_mame_pirate");

    public string TranslationsTooltip => ShownText("filters.tooltip_keep_tosec_translations", "filters.tooltip_keep_nointro_translations", "filters.tooltip_no_effect_mame_category");

    public string UnlicensedTooltip => ShownText(
        "filters.tooltip_keep_nointro_unl", "filters.tooltip_keep_nointro_unl",
        "filters.tooltip_no_effect_mame_category", "filters.tooltip_no_effect_softlist_category");

    public string RereleasesTooltip => ShownText(
        "filters.tooltip_keep_nointro_rereleases", "filters.tooltip_keep_nointro_rereleases",
        "filters.tooltip_no_effect_mame_category", "filters.tooltip_no_effect_softlist_category");

    /// <summary>
    /// Every case falls back to the MAME text except the software-list case; the view shows this
    /// only while dump quality does not apply.
    /// </summary>
    public string DumpsNoEffectText => ShownText(
        "filters.dumps_no_effect_mame",
        "filters.dumps_no_effect_mame",
        "filters.dumps_no_effect_mame",
        "filters.dumps_no_effect_softlist");

    public string DevVersionsTooltip => ShownText("filters.tooltip_keep_tosec_dev", "filters.tooltip_keep_nointro_dev", "filters.tooltip_keep_mame_dev");

    public string DemosTooltip => ShownText("filters.tooltip_keep_tosec_demos", "filters.tooltip_keep_nointro_demos", "filters.tooltip_keep_mame_demos");

    public string CompleteSetsTooltip => ShownText("filters.tooltip_complete_sets_tosec", "filters.tooltip_complete_sets_nointro");

    /// <summary>
    /// Re-announces every localized text after a language change and then has each MAME card
    /// refresh its own labels.
    /// </summary>
    public void RefreshTranslations()
    {
        OnPropertyChanged(nameof(NoIntroConventionLabel));
        NotifyShownOptionsChanged();
        OnPropertyChanged(nameof(EmulationWarningText));
        OnPropertyChanged(nameof(EmulationWarningTooltip));
        Cabinet.RefreshTranslations();
        Categories.RefreshTranslations();
        Ratings.RefreshTranslations();
    }

    private void ChooseDumpLevel(bool isChecked, DumpQualityLevel level)
    {
        if (isChecked)
            DumpLevel = level;
    }

    /// <summary>
    /// Order of choice: the TOSEC view wins, then MAME if a key is given, then software list if a
    /// key is given, else No-Intro; TranslationsTag under the software-list convention yields the
    /// No-Intro key.
    /// </summary>
    private string ShownText(string tosecKey, string noIntroKey, string? mameKey = null, string? softwareListKey = null) => _localization.Tr(
        IsTosecShown ? tosecKey :
        AreMameOptionsShown && mameKey is not null ? mameKey :
        AreSoftwareListOptionsShown && softwareListKey is not null ? softwareListKey : noIntroKey);

    private void OnSectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Shown-options notifications fire only for the section currently on screen; of the hidden
        // section, only the options that always read it change what is bound.
        if (ReferenceEquals(sender, IsTosecShown ? Tosec : NoIntro))
            NotifyShownOptionsChanged();
        // When Tosec is shown, NotifyShownOptionsChanged already covered this; the line handles
        // the hidden case.
        if (sender == Tosec)
            OnPropertyChanged(nameof(KeepPublicDomain));
        if (sender == NoIntro)
        {
            OnPropertyChanged(nameof(KeepMameBios));
            OnPropertyChanged(nameof(KeepMameDevices));
            OnPropertyChanged(nameof(KeepMameMechanical));
            OnPropertyChanged(nameof(KeepMameRequiresArtwork));
            OnPropertyChanged(nameof(KeepMameNothingToDump));
            OnPropertyChanged(nameof(KeepMameDriverGood));
            OnPropertyChanged(nameof(KeepMameDriverImperfect));
            OnPropertyChanged(nameof(KeepMameDriverPreliminary));
            OnPropertyChanged(nameof(MameKeepPlayable));
            OnPropertyChanged(nameof(IsMameKeepPlayableApplicable));
            OnPropertyChanged(nameof(IsMechanicalNoneKeptShown));
            OnPropertyChanged(nameof(IsNoDriverStatusKept));
            OnPropertyChanged(nameof(EmulationWarningText));
            OnPropertyChanged(nameof(EmulationWarningTooltip));
            OnPropertyChanged(nameof(HasEmulationWarning));
            OnPropertyChanged(nameof(KeepMameUnemulatedSound));
            OnPropertyChanged(nameof(KeepMameAlternateSets));
            OnPropertyChanged(nameof(KeepPirate));
            OnPropertyChanged(nameof(KeepUnlicensed));
            OnPropertyChanged(nameof(KeepRereleases));
        }
    }

    /// <summary>
    /// Lists each property whose value depends on the index, the convention flags or the shown
    /// section; a new routed property must be added here or its bindings go stale.
    /// </summary>
    private void NotifyShownOptionsChanged()
    {
        OnPropertyChanged(nameof(DumpLevel));
        OnPropertyChanged(nameof(IsDumpLevelAll));
        OnPropertyChanged(nameof(IsDumpLevelNoBadDumps));
        OnPropertyChanged(nameof(IsDumpLevelVerifiedOnly));
        OnPropertyChanged(nameof(IsDumpLevelCustom));
        OnPropertyChanged(nameof(IsDumpLevelVerifiedOnlyShown));
        OnPropertyChanged(nameof(KeepModifications));
        OnPropertyChanged(nameof(KeepTranslations));
        OnPropertyChanged(nameof(KeepDevVersions));
        OnPropertyChanged(nameof(KeepDemos));
        OnPropertyChanged(nameof(KeepPublicDomain));
        OnPropertyChanged(nameof(KeepPirate));
        OnPropertyChanged(nameof(KeepUnlicensed));
        OnPropertyChanged(nameof(KeepRereleases));
        OnPropertyChanged(nameof(CompleteSetsOnly));
        OnPropertyChanged(nameof(IsMameCardShown));
        OnPropertyChanged(nameof(AreSoftwareListOptionsShown));
        OnPropertyChanged(nameof(MameCardHint));
        OnPropertyChanged(nameof(AreTranslationsApplicable));
        OnPropertyChanged(nameof(IsDumpQualityApplicable));
        OnPropertyChanged(nameof(AreNoIntroOnlyOptionsApplicable));
        OnPropertyChanged(nameof(UnlicensedTooltip));
        OnPropertyChanged(nameof(RereleasesTooltip));
        OnPropertyChanged(nameof(DumpsNoEffectText));
        OnPropertyChanged(nameof(ModificationsTag));
        OnPropertyChanged(nameof(PirateTag));
        OnPropertyChanged(nameof(TranslationsTag));
        OnPropertyChanged(nameof(DevVersionsTag));
        OnPropertyChanged(nameof(DemosTag));
        OnPropertyChanged(nameof(ModificationsTooltip));
        OnPropertyChanged(nameof(PirateTooltip));
        OnPropertyChanged(nameof(TranslationsTooltip));
        OnPropertyChanged(nameof(DevVersionsTooltip));
        OnPropertyChanged(nameof(DemosTooltip));
        OnPropertyChanged(nameof(CompleteSetsTooltip));
    }
}

/// <summary>An ordered option list whose labels follow the current UI language.</summary>
public sealed class LocalizedOptionList<T> : ObservableCollection<SelectOptionItem<T>>
{
    private readonly ILocalizationService _localization;
    private readonly (T Value, string Key)[] _options;

    /// <summary>
    /// Items are added in the order given, each labelled once with the translation of its key.
    /// </summary>
    public LocalizedOptionList(ILocalizationService localization, params (T Value, string Key)[] options)
    {
        _localization = localization;
        _options = options;
        foreach (var (value, key) in options)
            Add(new(value, localization.Tr(key)));
    }

    /// <summary>
    /// Relies on the collection still holding the construction items in their original order, since
    /// item i is relabelled from _options[i].
    /// </summary>
    public void RefreshTranslations()
    {
        for (var i = 0; i < _options.Length; i++)
            this[i].Label = _localization.Tr(_options[i].Key);
    }
}
