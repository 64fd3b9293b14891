namespace RomSieve.Core.Models;

/// <summary>
/// Dump quality status of a <c>rom</c> entry in DAT files.
/// </summary>
public enum DatRomStatus
{
    /// <summary>
    /// Good is the first member, so the default value of this enum is Good.
    /// </summary>
    Good,
    BadDump,
    NoDump,
    /// <summary>Dump verified as correct.</summary>
    Verified
}
