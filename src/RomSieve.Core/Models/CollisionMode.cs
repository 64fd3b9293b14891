namespace RomSieve.Core.Models;

/// <summary>
/// Skip is the first member and so the default value. Rename keeps the existing target and changes
/// the new name instead.
/// </summary>
public enum CollisionMode
{
    /// <summary>Ignora o item com alvo já existente ou reservado.</summary>
    Skip,

    /// <summary>Sobrescreve o alvo existente.</summary>
    Overwrite,

    /// <summary>Acrescenta sufixos incrementais ao nome.</summary>
    Rename,
}

/// <summary>
/// Disposição de parent/clone para a saída de DAT do catálogo.
/// </summary>
public enum DatCloneRelations
{
    /// <summary>Relações desconhecidas.</summary>
    Unknown,

    /// <summary>Sem DAT de origem.</summary>
    NoDat,

    /// <summary>Sem relações parent/clone; jogos independentes.</summary>
    None,

    /// <summary>Relações parent/clone presentes.</summary>
    Present
}
