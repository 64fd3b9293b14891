namespace RomSieve.Core.Models;

/// <summary>
/// Chipsets de Amiga exigidos por uma release.
/// </summary>
public enum AmigaChipset
{
    /// <summary>Release sem requisito de chipset marcado.</summary>
    Unmarked,

    /// <summary>Requer Original (OCS).</summary>
    Ocs,

    /// <summary>Requer Enhanced (ECS).</summary>
    Ecs,

    /// <summary>Requer AGA.</summary>
    Aga,

    /// <summary>Requer Original e Advanced-Graphics.</summary>
    OcsAga,

    /// <summary>Requer Enhanced e Advanced-Graphics.</summary>
    EcsAga
}
