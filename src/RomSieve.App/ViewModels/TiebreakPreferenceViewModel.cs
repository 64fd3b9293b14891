using RomSieve.Core.Abstractions;

namespace RomSieve.App.ViewModels;

/// <summary>The preference a tie-break criterion carries (video, media type, Amiga target).</summary>
public sealed class TiebreakPreferenceViewModel(ILocalizationService localization, Func<int> read, Action<int> write, params (int Value, string Key)[] options)
    : OptionChoiceViewModel(localization, read, write, options);
