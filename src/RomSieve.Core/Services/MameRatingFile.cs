using System.Text.RegularExpressions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Parser for MAME rating ini files: either one <c>[section]</c> per rating listing set names
/// (bestgames.ini: <c>[90 to 100 (Best Games)]</c>), or <c>setname=rating</c> lines.
/// </summary>
public static partial class MameRatingFile
{
    [GeneratedRegex(@"\d+")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"^(\d+)\s+to\s+(\d+)\b", RegexOptions.IgnoreCase)]
    private static partial Regex RangeRegex();

    /// <summary>Reads a rating file from disk.</summary>
    public static MameRatings Read(string path)
    {
        using StreamReader reader = new(path);
        return Parse(reader);
    }

    /// <summary>Parses rating data from any text source; the first rating given for a set wins.</summary>
    public static MameRatings Parse(TextReader reader)
    {
        Dictionary<string, int> ratings = new(StringComparer.OrdinalIgnoreCase);
        int? sectionRating = null;
        while (reader.ReadLine() is { } rawLine)
        {
            string line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith(';'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                string section = line[1..^1].Trim();
                sectionRating = MameCategoryFile.IsFolderSettings(section) ? null : RatingOf(section);
                continue;
            }

            int separator = line.IndexOf('=');
            if (separator > 0)
            {
                if (RatingOf(line[(separator + 1)..]) is { } rating)
                    ratings.TryAdd(line[..separator].Trim(), rating);
            }
            else if (sectionRating is { } rating)
                ratings.TryAdd(line, rating);
        }
        return new MameRatings(ratings);
    }

    // A range "90 to 100" counts by its upper bound in tens (100 gives 10), so bestgames.ini's ten
    // sections give ratings 1 to 10; a single number is taken as written.
    private static int? RatingOf(string text)
    {
        var range = RangeRegex().Match(text.Trim());
        if (range.Success)
            return Math.Max(1, int.Parse(range.Groups[2].Value) / 10);
        var number = NumberRegex().Match(text);
        return number.Success ? int.Parse(number.Value) : null;
    }
}
