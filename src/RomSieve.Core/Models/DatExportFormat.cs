namespace RomSieve.Core.Models;

/// <summary>
/// Formato de saída do DAT exportado.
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
