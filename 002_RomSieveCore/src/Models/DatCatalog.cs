namespace RomSieve.Core.Models;

/// <summary>
/// A DAT read into memory: its header, its games, the clone-to-parent map and, for a MAME
/// listxml that names software lists, those lists by name.
/// </summary>
public sealed class DatCatalog
{
    public DatHeader Header { get; set; } = new();

    public List<DatGame> Games { get; set; } = [];

    /// <summary>Clone game name to parent game name (case-insensitive).</summary>
    public Dictionary<string, string> CloneToParent { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Software lists by short name; null when the DAT names none.</summary>
    public IReadOnlyDictionary<string, DatCatalog>? SoftwareLists { get; set; }

    /// <summary>Every ROM entry whose CRC (8 hex, any case) and size match.</summary>
    public IReadOnlyList<(DatGame Game, DatRomEntry Rom)> FindByCrc(string crc, long size) =>
        throw new NotImplementedException();

    /// <summary>Every ROM or disk entry whose SHA1 matches.</summary>
    public IReadOnlyList<(DatGame Game, DatRomEntry Rom)> FindBySha1(string sha1) =>
        throw new NotImplementedException();

    /// <summary>Every ROM or disk entry whose name matches (case-insensitive).</summary>
    public IReadOnlyList<(DatGame Game, DatRomEntry Rom)> FindByRomName(string name) =>
        throw new NotImplementedException();

    /// <summary>The game of that name (case-insensitive), null when none.</summary>
    public DatGame? FindGame(string name) => throw new NotImplementedException();
}
