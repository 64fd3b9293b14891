namespace RomSieve.App.ViewModels;

/// <summary>The preference a tie-break criterion carries (video, media type, Amiga target).</summary>
public sealed class TiebreakPreferenceViewModel : ViewModelBase
{
}
