/*
 * Turns the No-Intro section's MAME cabinet settings into a list of options that can each be kept
 * or dropped, and writes changes back to that section. The constructor adds four fixed values and
 * then every MameControls member except None, by its enum name. IsKept derives each option's state
 * from the No-Intro view model. Apply maps a change back: the orientations go into one
 * requirement, vector and LCD into exclusion flags, and controls into the excluded-controls bit
 * set. The two orientation options are not independent, because they share one setting.
 */
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>The MAME cabinet filter list: orientations, screen kinds and controls kept.</summary>
public sealed class MameCabinetFiltersViewModel : MameFilterListViewModel
{
    /// <summary>
    /// These strings serve both as option values and as label key suffixes. They must not match any
    /// MameControls name, because every other value falls to the control branch.
    /// </summary>
    private const string Horizontal = "horizontal", Vertical = "vertical", Vector = "vector", Lcd = "lcd";

    /// <summary>Creates the list over the No-Intro section.</summary>
    public MameCabinetFiltersViewModel(ILocalizationService localization, NoIntroFiltersViewModel noIntro)
        : base(localization, noIntro)
    {
        foreach (var value in new[] { Horizontal, Vertical, Vector, Lcd })
            Add(value);
        // Controls are added by enum name, so the label key for Joystick becomes
        // filters.cabinet_joystick.
        foreach (var control in Enum.GetValues<MameControls>().Where(c => c != MameControls.None))
            Add(control.ToString());
    }

    /// <inheritdoc />
    protected override string LabelOf(string value) => Localization.Tr("filters.cabinet_" + value.ToLowerInvariant());

    /// <inheritdoc />
    protected override bool IsKept(string value) => value switch
    {
        Horizontal => NoIntro.MameOrientation != MameOrientationRequirement.Vertical,
        Vertical => NoIntro.MameOrientation != MameOrientationRequirement.Horizontal,
        Vector => !NoIntro.ExcludeMameVector,
        Lcd => !NoIntro.ExcludeMameLcd,
        _ => !NoIntro.MameExcludedControls.HasFlag(Enum.Parse<MameControls>(value)),
    };

    /// <inheritdoc />
    protected override void Apply(string value, bool isKept)
    {
        switch (value)
        {
            case Horizontal or Vertical:
                // Both orientation options are read from Options rather than from isKept, so the
                // setting reflects the pair. Keeping horizontal but not vertical gives Horizontal.
                // Unticking both gives Any, after which IsKept reports both as kept again.
                bool horizontal = Kept(Horizontal), vertical = Kept(Vertical);
                // Both kept or neither (which would keep nothing) mean any orientation.
                NoIntro.MameOrientation = horizontal == vertical ? MameOrientationRequirement.Any
                    : horizontal ? MameOrientationRequirement.Horizontal : MameOrientationRequirement.Vertical;
                break;
            case Vector:
                NoIntro.ExcludeMameVector = !isKept;
                break;
            case Lcd:
                NoIntro.ExcludeMameLcd = !isKept;
                break;
            default:
                // The value is an enum member name added in the constructor, so Parse finds it.
                // Keeping clears that bit and dropping sets it: with Lightgun excluded, dropping
                // Pedal gives Lightgun | Pedal.
                var control = Enum.Parse<MameControls>(value);
                NoIntro.MameExcludedControls = isKept ? NoIntro.MameExcludedControls & ~control : NoIntro.MameExcludedControls | control;
                break;
        }
    }

    /// <summary>
    /// This is called only with the two orientation values, which the constructor always adds, so
    /// First finds a match.
    /// </summary>
    private bool Kept(string value) => Options.First(o => o.Value == value).IsKept;
}
