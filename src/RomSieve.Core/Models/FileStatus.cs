namespace RomSieve.Core.Models;

public enum FileStatus
{
    /// <summary>
    /// Valid is the first member, so a default FileStatus reads as Valid.
    /// </summary>
    Valid,
    Excluded,
    Unmatched,
    /// <summary>Duplicate copy of a file that already exists.</summary>
    Duplicate,
    Error
}
