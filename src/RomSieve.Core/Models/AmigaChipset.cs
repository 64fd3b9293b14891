namespace RomSieve.Core.Models;

/// <summary>
/// Amiga chipsets a release requires.
/// </summary>
public enum AmigaChipset
{
    /// <summary>Release with no chipset requirement marked.</summary>
    Unmarked,

    /// <summary>Requires Original (OCS).</summary>
    Ocs,

    /// <summary>Requires Enhanced (ECS).</summary>
    Ecs,

    /// <summary>Requires AGA.</summary>
    Aga,

    /// <summary>Requires Original and Advanced-Graphics.</summary>
    OcsAga,

    /// <summary>Requires Enhanced and Advanced-Graphics.</summary>
    EcsAga
}
