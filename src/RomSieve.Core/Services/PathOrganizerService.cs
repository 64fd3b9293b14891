using System.Buffers;
using System.Text;
using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Builds target paths from a pattern of <c>{variable}</c> folders, and resolves collisions against
/// the paths a run has claimed and the files already on disk.
/// </summary>
public sealed partial class PathOrganizerService(ITosecParser tosec) : IPathOrganizerService
{
    /// <summary>Every variable a pattern may hold, in the order the insert-variable list shows them.</summary>
    public static IReadOnlyList<string> Variables { get; } =
    [
        "{title}", "{publisher}", "{year}", "{system}", "{country}", "{language}", "{video}",
        "{version}", "{revision}", "{media}", "{extension}", "{filename}", "{name}", "{manufacturer}",
    ];

    // Characters no Windows file name may hold; control characters are refused too.
    private static readonly SearchValues<char> InvalidChars = SearchValues.Create("<>:\"/\\|?*");

    private static readonly HashSet<string> ReservedNames = new(
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(i => new[] { $"COM{i}", $"LPT{i}" })],
        StringComparer.OrdinalIgnoreCase);

    [GeneratedRegex(@"\{([^{}]*)\}")]
    private static partial Regex VariableRegex();

    /// <summary>A media label such as "(Disk 1 of 2)", "(Disc 2)" or "(Side A)", with the space before it.</summary>
    [GeneratedRegex(@"\s*\((?:Disk|Disc|Side|Tape|Part|Track)\b[^()]*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MediaLabelRegex();

    /// <summary>Replaces characters invalid in a file name, trims trailing dots and spaces, and guards reserved device names.</summary>
    public string SanitizePathSegment(string segment, string replacement = "-")
    {
        var sb = new StringBuilder(segment.Length);
        foreach (var c in segment)
        {
            if (c < 32 || InvalidChars.Contains(c)) sb.Append(replacement);
            else sb.Append(c);
        }
        // Windows drops trailing dots and spaces; this also turns "." and ".." into nothing.
        var s = sb.ToString().Trim().TrimEnd('.', ' ');
        return ReservedNames.Contains(s.Split('.')[0]) ? "_" + s : s;
    }

    /// <summary>The <c>\\?\</c> form of a Windows drive or UNC path; any other path is returned as it is.</summary>
    public string FormatWindowsExtendedPath(string path)
    {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return @"\\?\UNC\" + path[2..];
        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
            return @"\\?\" + path.Replace('/', '\\');
        return path;
    }

    /// <summary>The item's folder below the destination, built from the pattern.</summary>
    public string BuildTargetRelativePath(ProcessItem item, string pattern, bool restoreArticles = true,
        bool subfolderMultidisk = true, bool hiddenSubfolder = false) =>
        BuildTargetRelativePath(item.Parsed, pattern, restoreArticles, subfolderMultidisk, hiddenSubfolder, item.IsMultiMedia);

    /// <summary>
    /// The folder below the destination: each pattern segment with its variables filled and
    /// sanitized (a segment left empty is dropped), then for a multi-disk set its own subfolder,
    /// dot-prefixed when hidden.
    /// </summary>
    public string BuildTargetRelativePath(ParsedRomName parsed, string pattern, bool restoreArticles = true,
        bool subfolderMultidisk = true, bool hiddenSubfolder = false, bool? isMultiMediaOverride = null)
    {
        var segments = new List<string>();
        foreach (var raw in pattern.Split('/', '\\'))
        {
            var filled = VariableRegex().Replace(raw, m => Fill(parsed, m.Groups[1].Value, restoreArticles) ?? m.Value);
            var segment = SanitizePathSegment(filled);
            if (segment.Length > 0) segments.Add(segment);
        }
        if (subfolderMultidisk && (isMultiMediaOverride ?? parsed.IsMultiMedia))
        {
            var sub = SanitizePathSegment(SetStem(parsed.FileName));
            if (sub.Length > 0) segments.Add(hiddenSubfolder ? "." + sub : sub);
        }
        return Path.Combine([.. segments]);
    }

    /// <summary>
    /// Destination, pattern folder and file name. The multi-disk subfolder is hidden when M3U
    /// playlists are placed by <see cref="M3uPlacementMode.ParentHidden"/>.
    /// </summary>
    public string BuildTargetPath(ParsedRomName parsed, string fileName, SortConfig config, bool? isMultiMediaOverride = null)
    {
        var hidden = config.GenerateM3u && config.M3uPlacement == M3uPlacementMode.ParentHidden;
        var folder = BuildTargetRelativePath(parsed, config.Pattern, config.RestoreArticles, config.SubfolderMultidisk, hidden, isMultiMediaOverride);
        return Path.Combine(config.DestinationDir, folder, SanitizePathSegment(fileName));
    }

    /// <summary>Lists unknown variables (as written, without braces) and whether the braces balance.</summary>
    public PatternCheck CheckPattern(string pattern)
    {
        var unknown = new List<string>();
        var unbalanced = false;
        var open = -1;
        for (var i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] == '{')
            {
                if (open >= 0) unbalanced = true;
                open = i;
            }
            else if (pattern[i] == '}')
            {
                if (open < 0) { unbalanced = true; continue; }
                var name = pattern[(open + 1)..i];
                if (!IsKnown(name) && !unknown.Contains(name)) unknown.Add(name);
                open = -1;
            }
        }
        return new PatternCheck(unknown, unbalanced || open >= 0);
    }

    /// <summary>The playlist name of a set: the name without extension and media labels, plus ".m3u".</summary>
    public string GenerateM3uFilename(string filenameOrStem) => SanitizePathSegment(SetStem(filenameOrStem)) + ".m3u";

    /// <summary>One path against the claimed paths and the disk; see <see cref="ResolveSetCollision"/>.</summary>
    public (string Path, bool WasCollision) ResolveCollision(string candidatePath, CollisionMode collisionMode, ISet<string> claimedPaths)
    {
        var (paths, hit) = ResolveSetCollision([candidatePath], collisionMode, claimedPaths);
        return (paths[0], hit);
    }

    /// <summary>
    /// A set's paths move together: when any is claimed or on disk, Skip returns them unclaimed
    /// (the caller leaves the set out), Overwrite keeps them unless this run claimed one, and
    /// Rename (or Overwrite of a claimed path) gives every path the first free " (n)" suffix.
    /// The returned paths are added to the claimed set, except on Skip.
    /// </summary>
    public (IReadOnlyList<string> Paths, bool WasCollision) ResolveSetCollision(IReadOnlyList<string> candidatePaths,
        CollisionMode collisionMode, ISet<string> claimedPaths)
    {
        bool Taken(string p) => claimedPaths.Contains(p) || File.Exists(p) || Directory.Exists(p);
        IReadOnlyList<string> Claim(IReadOnlyList<string> paths)
        {
            foreach (var p in paths) claimedPaths.Add(p);
            return paths;
        }

        if (!candidatePaths.Any(Taken)) return (Claim(candidatePaths), false);
        if (collisionMode == CollisionMode.Skip) return (candidatePaths, true);
        // Overwrite replaces files on disk, never a file this run writes itself.
        if (collisionMode == CollisionMode.Overwrite && !candidatePaths.Any(claimedPaths.Contains))
            return (Claim(candidatePaths), true);
        for (var n = 1; ; n++)
        {
            var renamed = candidatePaths.Select(p => WithSuffix(p, n)).ToList();
            if (!renamed.Any(Taken)) return (Claim(renamed), true);
        }
    }

    private static string WithSuffix(string path, int n) => Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
        $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}");

    private static bool IsKnown(string name) => Variables.Contains("{" + name.ToLowerInvariant() + "}");

    /// <summary>The value of a variable, null when the name is not one.</summary>
    private string? Fill(ParsedRomName p, string name, bool restoreArticles) => name.ToLowerInvariant() switch
    {
        // A name with no parsed title still gets a folder of its own.
        "title" when p.Title.Length == 0 => StripExtension(p.FileName),
        "title" => restoreArticles ? tosec.RestoreTitleArticles(p.Title) : p.Title,
        "publisher" => p.Publisher,
        "year" => p.Year,
        "system" => p.System,
        "country" => string.Join(",", p.Countries.Count > 0 ? p.Countries : p.Regions),
        "language" => string.Join(",", p.Languages),
        "video" => p.Video,
        "version" => p.Version,
        "revision" => p.Revision,
        "media" => p.MediaLabel,
        "extension" => p.Extension.TrimStart('.'),
        "filename" => p.FileName,
        "name" => StripExtension(p.FileName),
        "manufacturer" => p.Manufacturer,
        _ => null,
    };

    /// <summary>The name of a set without its extension and media labels.</summary>
    private static string SetStem(string fileNameOrStem) =>
        MediaLabelRegex().Replace(StripExtension(Path.GetFileName(fileNameOrStem)), string.Empty).Trim();

    /// <summary>Drops a real extension (letters and digits, at least one letter), so "Game v1.1" keeps its ".1".</summary>
    private static string StripExtension(string name)
    {
        var ext = Path.GetExtension(name);
        return ext.Length is > 1 and <= 5 && ext.Skip(1).All(char.IsAsciiLetterOrDigit) && ext.Skip(1).Any(char.IsAsciiLetter)
            ? name[..^ext.Length]
            : name;
    }
}
