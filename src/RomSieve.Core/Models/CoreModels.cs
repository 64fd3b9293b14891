namespace RomSieve.Core.Models;

/// <summary>What the destination folder holds before a run touches it.</summary>
public enum DestinationState
{
    /// <summary>No destination was given.</summary>
    NotSet,
    /// <summary>The folder does not exist yet.</summary>
    Missing,
    Empty,
    /// <summary>The folder holds files.</summary>
    NotEmpty
}

/// <summary>A MAME machine's cabinet: screen, orientation and controls, from listxml's display and input.</summary>
public sealed record MameCabinet(
    MameOrientation Orientation,
    MameScreenType ScreenType,
    int Players,
    int Buttons,
    MameControls Controls);

/// <summary>One catver.ini entry: category, genre, mature mark and arcade kind (null when the file gives no kind).</summary>
public sealed record MameCategory(string MainCategory, string? Genre, bool IsMature, bool? IsArcade);

/// <summary>The categories of a catver.ini file, looked up by set name (case-insensitive).</summary>
public sealed class MameCategories(Dictionary<string, MameCategory> entries)
{
    // The parser builds the dictionary case-insensitive.
    private readonly Dictionary<string, MameCategory> _entries = entries;

    public int Count => _entries.Count;

    /// <summary>The category of a set, null when the file does not list it.</summary>
    public MameCategory? Find(string setName) => _entries.GetValueOrDefault(setName);

    /// <summary>The distinct main categories, sorted (what the category filter lists).</summary>
    public IReadOnlyList<string> MainCategories =>
        _entries.Values.Select(c => c.MainCategory).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
}

/// <summary>Star ratings of MAME sets from a ratings file, looked up by set name (case-insensitive).</summary>
public sealed class MameRatings(Dictionary<string, int> ratings)
{
    private readonly Dictionary<string, int> _ratings = new(ratings, StringComparer.OrdinalIgnoreCase);

    public int Count => _ratings.Count;

    /// <summary>The rating of a set, null when the file does not rate it.</summary>
    public int? Find(string setName) => _ratings.TryGetValue(setName, out var r) ? r : null;

    /// <summary>The distinct ratings the file gives, lowest first.</summary>
    public IReadOnlyList<int> Values => _ratings.Values.Distinct().Order().ToList();
}
