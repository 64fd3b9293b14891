namespace RomSieve.Core.Models;

/// <summary>
/// Alvo de chipset de Amiga selecionado por um usuário em preferências <see cref="SortConfig"/>.
/// </summary>
public enum AmigaTarget
{
    /// <summary>Qualquer chipset de Amiga.</summary>
    Any,
    /// <summary>
    /// Each target is a single chipset. There are no combined values like OcsAga or EcsAga from
    /// AmigaChipset.
    /// </summary>
    Ocs,
    Ecs,
    Aga
}
