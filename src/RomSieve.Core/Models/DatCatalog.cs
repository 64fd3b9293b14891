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
        Lookup(Index.ByCrc, crc).Where(e => e.Rom.Size == size).ToList();

    /// <summary>Every ROM or disk entry whose SHA1 matches.</summary>
    public IReadOnlyList<(DatGame Game, DatRomEntry Rom)> FindBySha1(string sha1) => Lookup(Index.BySha1, sha1);

    /// <summary>Every ROM or disk entry whose name matches (case-insensitive).</summary>
    public IReadOnlyList<(DatGame Game, DatRomEntry Rom)> FindByRomName(string name) => Lookup(Index.ByName, name);

    /// <summary>The game of that name (case-insensitive), null when none.</summary>
    public DatGame? FindGame(string name) => Index.Games.GetValueOrDefault(name);

    private static IReadOnlyList<(DatGame Game, DatRomEntry Rom)> Lookup(Dictionary<string, List<(DatGame, DatRomEntry)>> map, string key) =>
        map.TryGetValue(key, out var list) ? list : [];

    private Indexes? _index;

    // Built on first lookup and again whenever Games is replaced or changes size.
    private Indexes Index =>
        _index is { } i && ReferenceEquals(i.Source, Games) && i.Count == Games.Count ? i : _index = new Indexes(Games);

    private sealed class Indexes
    {
        public readonly List<DatGame> Source;
        public readonly int Count;
        public readonly Dictionary<string, DatGame> Games = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<(DatGame, DatRomEntry)>> ByCrc = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<(DatGame, DatRomEntry)>> BySha1 = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<(DatGame, DatRomEntry)>> ByName = new(StringComparer.OrdinalIgnoreCase);

        public Indexes(List<DatGame> games)
        {
            Source = games;
            Count = games.Count;
            foreach (var game in games)
            {
                Games.TryAdd(game.Name, game);
                foreach (var rom in game.Roms)
                {
                    Add(ByCrc, rom.Crc, game, rom);
                    Add(BySha1, rom.Sha1, game, rom);
                    Add(ByName, rom.Name, game, rom);
                }
            }
        }

        private static void Add(Dictionary<string, List<(DatGame, DatRomEntry)>> map, string? key, DatGame game, DatRomEntry rom)
        {
            if (string.IsNullOrEmpty(key))
                return;
            if (!map.TryGetValue(key, out var list))
                map[key] = list = [];
            list.Add((game, rom));
        }
    }
}
