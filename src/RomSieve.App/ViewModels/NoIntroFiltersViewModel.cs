using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>
/// The No-Intro/Redump filter section, which also holds the MAME options; every value lives in the
/// run's <see cref="SortSettings"/> (NoIntroExclude*, MameExclude*).
/// </summary>
public sealed class NoIntroFiltersViewModel(SortSettings settings) : ViewModelBase
{
    private readonly SortSettings s = settings;

    /// <summary>Drop BIOS sets.</summary>
    public bool ExcludeMameBios { get => s.MameExcludeBios; set => SetProperty(s.MameExcludeBios, value, s, (x, v) => x.MameExcludeBios = v); }
    /// <summary>Drop device sets.</summary>
    public bool ExcludeMameDevices { get => s.MameExcludeDevices; set => SetProperty(s.MameExcludeDevices, value, s, (x, v) => x.MameExcludeDevices = v); }
    /// <summary>Drop mechanical machines.</summary>
    public bool ExcludeMameMechanical { get => s.MameExcludeMechanical; set => SetProperty(s.MameExcludeMechanical, value, s, (x, v) => x.MameExcludeMechanical = v); }
    /// <summary>Drop machines that need artwork.</summary>
    public bool ExcludeMameRequiresArtwork { get => s.MameExcludeRequiresArtwork; set => SetProperty(s.MameExcludeRequiresArtwork, value, s, (x, v) => x.MameExcludeRequiresArtwork = v); }
    /// <summary>Drop machines with nothing to dump.</summary>
    public bool ExcludeMameNothingToDump { get => s.MameExcludeNothingToDump; set => SetProperty(s.MameExcludeNothingToDump, value, s, (x, v) => x.MameExcludeNothingToDump = v); }
    /// <summary>Driver statuses kept.</summary>
    public MameDriverStatuses MameDriverStatuses { get => s.MameDriverStatuses; set => SetProperty(s.MameDriverStatuses, value, s, (x, v) => x.MameDriverStatuses = v); }
    /// <summary>Keep playable machines whatever their status.</summary>
    public bool MameKeepPlayable { get => s.MameKeepPlayable; set => SetProperty(s.MameKeepPlayable, value, s, (x, v) => x.MameKeepPlayable = v); }
    /// <summary>Drop machines with unemulated sound.</summary>
    public bool ExcludeMameUnemulatedSound { get => s.MameExcludeUnemulatedSound; set => SetProperty(s.MameExcludeUnemulatedSound, value, s, (x, v) => x.MameExcludeUnemulatedSound = v); }
    /// <summary>Drop alternate sets.</summary>
    public bool ExcludeMameAlternateSets { get => s.MameExcludeAlternateSets; set => SetProperty(s.MameExcludeAlternateSets, value, s, (x, v) => x.MameExcludeAlternateSets = v); }
    /// <summary>Screen orientation required.</summary>
    public MameOrientationRequirement MameOrientation { get => s.MameOrientation; set => SetProperty(s.MameOrientation, value, s, (x, v) => x.MameOrientation = v); }
    /// <summary>Drop vector screens.</summary>
    public bool ExcludeMameVector { get => s.MameExcludeVector; set => SetProperty(s.MameExcludeVector, value, s, (x, v) => x.MameExcludeVector = v); }
    /// <summary>Drop LCD screens.</summary>
    public bool ExcludeMameLcd { get => s.MameExcludeLcd; set => SetProperty(s.MameExcludeLcd, value, s, (x, v) => x.MameExcludeLcd = v); }
    /// <summary>Controls whose machines are dropped.</summary>
    public MameControls MameExcludedControls { get => s.MameExcludedControls; set => SetProperty(s.MameExcludedControls, value, s, (x, v) => x.MameExcludedControls = v); }
    /// <summary>Fewest players a machine must take (0 = any).</summary>
    public int MameMinimumPlayers { get => s.MameMinimumPlayers; set => SetProperty(s.MameMinimumPlayers, value, s, (x, v) => x.MameMinimumPlayers = v); }
    /// <summary>Most buttons a machine may need (0 = any).</summary>
    public int MameMaximumButtons { get => s.MameMaximumButtons; set => SetProperty(s.MameMaximumButtons, value, s, (x, v) => x.MameMaximumButtons = v); }
    /// <summary>catver.ini main categories dropped.</summary>
    public List<string> MameExcludedGenres { get => s.MameExcludedGenres; set => SetProperty(s.MameExcludedGenres, value, s, (x, v) => x.MameExcludedGenres = v); }
    /// <summary>Drop sets catver.ini marks mature.</summary>
    public bool ExcludeMameMature { get => s.MameExcludeMature; set => SetProperty(s.MameExcludeMature, value, s, (x, v) => x.MameExcludeMature = v); }
    /// <summary>Keep only sets catver.ini calls arcade.</summary>
    public bool MameArcadeOnly { get => s.MameArcadeOnly; set => SetProperty(s.MameArcadeOnly, value, s, (x, v) => x.MameArcadeOnly = v); }
    /// <summary>Lowest rating kept (0 = off).</summary>
    public int MameMinimumRating { get => s.MameMinimumRating; set => SetProperty(s.MameMinimumRating, value, s, (x, v) => x.MameMinimumRating = v); }
    /// <summary>Drop sets the ratings file does not rate.</summary>
    public bool ExcludeMameUnrated { get => s.MameExcludeUnrated; set => SetProperty(s.MameExcludeUnrated, value, s, (x, v) => x.MameExcludeUnrated = v); }

    /// <summary>Dump quality kept: bad dumps dropped or not (No-Intro has no verified-only level).</summary>
    public DumpQualityLevel DumpLevel
    {
        get => s.NoIntroExcludeBadDumps ? DumpQualityLevel.NoBadDumps : DumpQualityLevel.All;
        set
        {
            if (value != DumpQualityLevel.Custom)
                SetProperty(s.NoIntroExcludeBadDumps, value != DumpQualityLevel.All, s, (x, v) => x.NoIntroExcludeBadDumps = v);
        }
    }

    /// <summary>Drop hacks.</summary>
    public bool ExcludeHack { get => s.NoIntroExcludeHack; set => SetProperty(s.NoIntroExcludeHack, value, s, (x, v) => x.NoIntroExcludeHack = v); }
    /// <summary>Drop translations.</summary>
    public bool ExcludeTranslations { get => s.NoIntroExcludeTranslations; set => SetProperty(s.NoIntroExcludeTranslations, value, s, (x, v) => x.NoIntroExcludeTranslations = v); }
    /// <summary>Drop development versions.</summary>
    public bool ExcludeDevVersions { get => s.NoIntroExcludeDevVersions; set => SetProperty(s.NoIntroExcludeDevVersions, value, s, (x, v) => x.NoIntroExcludeDevVersions = v); }
    /// <summary>Drop demos.</summary>
    public bool ExcludeDemos { get => s.NoIntroExcludeDemos; set => SetProperty(s.NoIntroExcludeDemos, value, s, (x, v) => x.NoIntroExcludeDemos = v); }
    /// <summary>Drop pirate dumps.</summary>
    public bool ExcludePirate { get => s.NoIntroExcludePirate; set => SetProperty(s.NoIntroExcludePirate, value, s, (x, v) => x.NoIntroExcludePirate = v); }
    /// <summary>Drop unlicensed releases.</summary>
    public bool ExcludeUnlicensed { get => s.NoIntroExcludeUnlicensed; set => SetProperty(s.NoIntroExcludeUnlicensed, value, s, (x, v) => x.NoIntroExcludeUnlicensed = v); }
    /// <summary>Drop re-releases.</summary>
    public bool ExcludeRereleases { get => s.NoIntroExcludeRereleases; set => SetProperty(s.NoIntroExcludeRereleases, value, s, (x, v) => x.NoIntroExcludeRereleases = v); }
    /// <summary>Keep only complete multimedia sets.</summary>
    public bool CompleteMultimediaSetsOnly { get => s.NoIntroCompleteMultimediaSetsOnly; set => SetProperty(s.NoIntroCompleteMultimediaSetsOnly, value, s, (x, v) => x.NoIntroCompleteMultimediaSetsOnly = v); }

    /// <summary>Re-reads every value after the settings were loaded.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
