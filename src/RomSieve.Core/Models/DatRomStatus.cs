namespace RomSieve.Core.Models;

/// <summary>
/// Status de qualidade de dump de uma entrada <c>rom</c> em arquivos DAT.
/// </summary>
public enum DatRomStatus
{
    /// <summary>
    /// Good is the first member, so the default value of this enum is Good.
    /// </summary>
    Good,
    BadDump,
    NoDump,
    /// <summary>Dump verificado como correto.</summary>
    Verified
}
