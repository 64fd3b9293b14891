namespace RomSieve.Core.Models;

/// <summary>
/// Categoria de mídia de uma imagem CHD: <c>GdRom</c> é GD-ROM, <c>Dvd</c> é DVD-ROM, <c>Cd</c>
/// é CD-ROM ou áudio CD; <see cref="Unknown"/> serve para mídia não identificada.
/// </summary>
public enum ChdMediaKind
{
    /// <summary>
    /// Unknown is the first member, so it is the default value of this enum.
    /// </summary>
    Unknown,
    Cd,
    GdRom,
    Dvd,
    /// <summary>Imagem de disco rígido.</summary>
    HardDisk
}
