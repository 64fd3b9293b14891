/*
 * Decides whether a tie-break criterion can matter for the current naming convention, DAT and
 * preferences, and returns a localized reason when it cannot. GetCloneRelations supplies the
 * clone-relation input by scanning a loaded catalog.
 */
namespace RomSieve.Core.Models;

/// <summary>
/// Whether a tie-break criterion can plausibly change decisions for the current DAT and preset.
/// </summary>
public static class TiebreakApplicability
{
    /// <summary>Localized reason when <paramref name="criterion"/> has no effect in this context.</summary>
    public static LocalizedMessage? GetNoEffectReason(
        TiebreakCriterion criterion,
        NamingConvention convention,
        DatCloneRelations cloneRelations,
        AmigaTarget? amigaTarget = null,
        VideoPreference? preferredVideo = null,
        MediaPreference? preferredMediaType = null)
    {
        // A criterion outside the convention's criteria list gets a reason before any
        // per-criterion check runs.
        if (!TiebreakOrder.CriteriaOf(convention).Contains(criterion))
            return LocalizedMessage.Create("tiebreak.no_effect_convention");

        switch (criterion)
        {
            case TiebreakCriterion.AmigaChipset:
                // An unset target is treated as possibly relevant. Only an explicit target other
                // than Aga yields a reason.
                if (amigaTarget is not null && amigaTarget.Value != AmigaTarget.Aga)
                    return LocalizedMessage.Create("tiebreak.no_effect_amiga_target");
                break;

            case TiebreakCriterion.VideoStandard:
                // A null preference does not equal None, so only an explicit None preference
                // yields a reason.
                if (preferredVideo == VideoPreference.None)
                    return LocalizedMessage.Create("tiebreak.no_effect_no_preference");
                break;

            case TiebreakCriterion.PreferredMediaType:
                if (preferredMediaType == MediaPreference.None)
                    return LocalizedMessage.Create("tiebreak.no_effect_no_preference");
                break;

            case TiebreakCriterion.ParentClone:
                // NoDat is checked before None, so a missing DAT gets its own message.
                if (cloneRelations == DatCloneRelations.NoDat)
                    return LocalizedMessage.Create("tiebreak.no_effect_no_dat");
                if (cloneRelations == DatCloneRelations.None)
                    return LocalizedMessage.Create("tiebreak.no_effect_no_clones");
                break;
        }

        return null;
    }

    /// <summary>Aggregate clone relations across the main catalog and any software lists.</summary>
    public static DatCloneRelations GetCloneRelations(DatCatalog catalog)
    {
        // This method never returns NoDat. The main catalog's clones are checked first, and any
        // non-empty mapping ends the search.
        if (catalog.CloneToParent.Count > 0)
            return DatCloneRelations.Present;

        // When SoftwareLists is null, the comparison with true fails, so a catalog without any
        // clone mapping falls through to None.
        if (catalog.SoftwareLists?.Values.Any(list => list.CloneToParent.Count > 0) == true)
            return DatCloneRelations.Present;

        return DatCloneRelations.None;
    }
}
