using CommunityToolkit.Mvvm.ComponentModel;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>The No-Intro/Redump filter section, which also holds the MAME options.</summary>
public sealed partial class NoIntroFiltersViewModel : ViewModelBase
{
    /// <summary>Drop BIOS sets.</summary>
    [ObservableProperty] private bool _excludeMameBios;
    /// <summary>Drop device sets.</summary>
    [ObservableProperty] private bool _excludeMameDevices;
    /// <summary>Drop mechanical machines.</summary>
    [ObservableProperty] private bool _excludeMameMechanical;
    /// <summary>Drop machines that need artwork.</summary>
    [ObservableProperty] private bool _excludeMameRequiresArtwork;
    /// <summary>Drop machines with nothing to dump.</summary>
    [ObservableProperty] private bool _excludeMameNothingToDump;
    /// <summary>Driver statuses kept.</summary>
    [ObservableProperty] private MameDriverStatuses _mameDriverStatuses = MameDriverStatuses.All;
    /// <summary>Keep playable machines whatever their status.</summary>
    [ObservableProperty] private bool _mameKeepPlayable;
    /// <summary>Drop machines with unemulated sound.</summary>
    [ObservableProperty] private bool _excludeMameUnemulatedSound;
    /// <summary>Drop alternate sets.</summary>
    [ObservableProperty] private bool _excludeMameAlternateSets;
    /// <summary>Dump quality kept.</summary>
    [ObservableProperty] private DumpQualityLevel _dumpLevel;
    /// <summary>Drop hacks.</summary>
    [ObservableProperty] private bool _excludeHack;
    /// <summary>Drop translations.</summary>
    [ObservableProperty] private bool _excludeTranslations;
    /// <summary>Drop development versions.</summary>
    [ObservableProperty] private bool _excludeDevVersions;
    /// <summary>Drop demos.</summary>
    [ObservableProperty] private bool _excludeDemos;
    /// <summary>Drop pirate dumps.</summary>
    [ObservableProperty] private bool _excludePirate;
    /// <summary>Drop unlicensed releases.</summary>
    [ObservableProperty] private bool _excludeUnlicensed;
    /// <summary>Drop re-releases.</summary>
    [ObservableProperty] private bool _excludeRereleases;
    /// <summary>Keep only complete multimedia sets.</summary>
    [ObservableProperty] private bool _completeMultimediaSetsOnly;
}
