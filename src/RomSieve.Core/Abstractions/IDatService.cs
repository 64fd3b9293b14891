using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>Reads DAT files (Logiqx XML, ClrMamePro, MAME listxml, software lists) into a <see cref="DatCatalog"/>.</summary>
public interface IDatService
{
    /// <summary>Reads a DAT; a file that is not one throws <see cref="DatFolderException"/> with the reason.</summary>
    Task<DatCatalog> LoadAsync(string path, CancellationToken cancellationToken = default);
}
