namespace RomSieve.Core.Models;

/// <summary>
/// Skip is the first member and so the default value. Rename keeps the existing target and changes
/// the new name instead.
/// </summary>
public enum CollisionMode
{
    /// <summary>Skips the item whose target already exists or is reserved.</summary>
    Skip,

    /// <summary>Overwrites the existing target.</summary>
    Overwrite,

    /// <summary>Appends increasing suffixes to the name.</summary>
    Rename,
}

/// <summary>
/// Parent/clone layout for the catalog's DAT output.
/// </summary>
public enum DatCloneRelations
{
    /// <summary>Unknown relations.</summary>
    Unknown,

    /// <summary>No source DAT.</summary>
    NoDat,

    /// <summary>No parent/clone relations; standalone games.</summary>
    None,

    /// <summary>Parent/clone relations present.</summary>
    Present
}
