using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>The TOSEC filter section, read from and written to the run's <see cref="SortSettings"/>.</summary>
public sealed class TosecFiltersViewModel(SortSettings settings) : ViewModelBase
{
    /// <summary>
    /// Dump quality kept: All drops nothing, NoBadDumps drops bad, over/underdumps and infected
    /// dumps, VerifiedOnly keeps only [!] dumps; any other mix of the three flags reads as Custom.
    /// </summary>
    public DumpQualityLevel DumpLevel
    {
        get => settings.DumpsVerifiedOnly ? DumpQualityLevel.VerifiedOnly
            : (settings.ExcludeBadDumps, settings.ExcludeOverUnder, settings.ExcludeVirus) switch
            {
                (true, true, true) => DumpQualityLevel.NoBadDumps,
                (false, false, false) => DumpQualityLevel.All,
                _ => DumpQualityLevel.Custom,
            };
        set
        {
            // Custom is only ever read: it names a mix no choice writes.
            if (value == DumpQualityLevel.Custom || value == DumpLevel)
                return;
            settings.DumpsVerifiedOnly = value == DumpQualityLevel.VerifiedOnly;
            settings.ExcludeBadDumps = settings.ExcludeOverUnder = settings.ExcludeVirus = value != DumpQualityLevel.All;
            OnPropertyChanged();
        }
    }

    /// <summary>Drop modified dumps.</summary>
    public bool ExcludeModifications { get => settings.ExcludeModifications; set => SetProperty(settings.ExcludeModifications, value, settings, (s, v) => s.ExcludeModifications = v); }
    /// <summary>Drop translations.</summary>
    public bool ExcludeTranslations { get => settings.ExcludeTranslations; set => SetProperty(settings.ExcludeTranslations, value, settings, (s, v) => s.ExcludeTranslations = v); }
    /// <summary>Drop development versions.</summary>
    public bool ExcludeDevVersions { get => settings.ExcludeDevVersions; set => SetProperty(settings.ExcludeDevVersions, value, settings, (s, v) => s.ExcludeDevVersions = v); }
    /// <summary>Drop demos.</summary>
    public bool ExcludeDemos { get => settings.ExcludeDemos; set => SetProperty(settings.ExcludeDemos, value, settings, (s, v) => s.ExcludeDemos = v); }
    /// <summary>Drop public-domain software.</summary>
    public bool ExcludeFreePd { get => settings.ExcludeFreePd; set => SetProperty(settings.ExcludeFreePd, value, settings, (s, v) => s.ExcludeFreePd = v); }
    /// <summary>Keep only complete multi-disk sets.</summary>
    public bool CompleteMultidiskSetsOnly { get => settings.CompleteMultidiskSetsOnly; set => SetProperty(settings.CompleteMultidiskSetsOnly, value, settings, (s, v) => s.CompleteMultidiskSetsOnly = v); }

    /// <summary>Re-reads every value after the settings were loaded.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}
