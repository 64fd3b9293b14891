namespace RomSieve.Core.Models;

public enum FileStatus
{
    /// <summary>
    /// Valid is the first member, so a default FileStatus reads as Valid.
    /// </summary>
    Valid,
    Excluded,
    Unmatched,
    /// <summary>Cópia duplicada de um arquivo já existente.</summary>
    Duplicate,
    Error
}
