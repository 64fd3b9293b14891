namespace RomSieve.Core.Models;

/// <summary>
/// Media kind of a CHD image: <c>GdRom</c> is GD-ROM, <c>Dvd</c> is DVD-ROM, <c>Cd</c>
/// is CD-ROM or audio CD; <see cref="Unknown"/> stands for unidentified media.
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
    /// <summary>Hard disk image.</summary>
    HardDisk
}
