using CommunityToolkit.Mvvm.ComponentModel;

namespace RomSieve.App.ViewModels;

/// <summary>The TOSEC filter section.</summary>
public sealed partial class TosecFiltersViewModel : ViewModelBase
{
    /// <summary>Dump quality kept.</summary>
    [ObservableProperty] private DumpQualityLevel _dumpLevel;
    /// <summary>Drop modified dumps.</summary>
    [ObservableProperty] private bool _excludeModifications;
    /// <summary>Drop translations.</summary>
    [ObservableProperty] private bool _excludeTranslations;
    /// <summary>Drop development versions.</summary>
    [ObservableProperty] private bool _excludeDevVersions;
    /// <summary>Drop demos.</summary>
    [ObservableProperty] private bool _excludeDemos;
    /// <summary>Drop public-domain software.</summary>
    [ObservableProperty] private bool _excludeFreePd;
    /// <summary>Keep only complete multi-disk sets.</summary>
    [ObservableProperty] private bool _completeMultidiskSetsOnly;
}
