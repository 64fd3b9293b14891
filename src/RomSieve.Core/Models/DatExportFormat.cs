namespace RomSieve.Core.Models;

/// <summary>
/// Output format of the exported DAT.
/// </summary>
public enum DatExportFormat
{
    /// <summary>
    /// LogiqxXml is the first member and so the default value of this enum.
    /// </summary>
    LogiqxXml,
    ClrMamePro,
    Auto
}
