namespace RomSieve.Core.Models;

/// <summary>
/// Amiga chipset target a user selects in the <see cref="SortConfig"/> preferences.
/// </summary>
public enum AmigaTarget
{
    /// <summary>Any Amiga chipset.</summary>
    Any,
    /// <summary>
    /// Each target is a single chipset. There are no combined values like OcsAga or EcsAga from
    /// AmigaChipset.
    /// </summary>
    Ocs,
    Ecs,
    Aga
}
