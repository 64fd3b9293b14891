/*
 * Turns a MAME game's description into a ParsedRomName. Parse starts from the object
 * TosecParser.Start returns for the file name and cuts the title at the first " (". It fills the
 * set name, date, manufacturer, publisher and system from the DAT game. It then hands every
 * comma-separated piece of each parenthesized group to ApplyPart. ApplyPart strips a leading
 * region, then tries set, revision, version, yymmdd date and a row of keyword checks in turn. The
 * first match wins, and anything unmatched lands in ExtraTags.
 */
using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Parses MAME descriptions such as <c>Street Fighter II (World 910522, set 2)</c>; year, manufacturer
/// and publisher come from the DAT game, the set name from its name.
/// </summary>
public sealed partial class MameDescriptionParser : IMameDescriptionParser
{
    /// <summary>
    /// Matches only innermost groups: in "(a (b) c)" just "(b)" is captured.
    /// </summary>
    [GeneratedRegex(@"\(([^()]*)\)")]
    private static partial Regex ParenRegex();

    [GeneratedRegex(@"^set\s+\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex SetRegex();

    [GeneratedRegex(@"^rev\.?\s*(\w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex RevisionRegex();

    [GeneratedRegex(@"^(?:v|ver\.?\s*|version\s+)(\d[\w.]*)$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRegex();

    // MAME dates are written yymmdd ("910522").
    [GeneratedRegex(@"^(\d{2})(\d{2})(\d{2})$")]
    private static partial Regex ShortDateRegex();

    /// <summary>Parses a DAT game's description (the file name's stem when the game has none).</summary>
    public ParsedRomName Parse(DatGame game, string filename, string? filePath = null, long fileSize = 0)
    {
        var p = TosecParser.Start(filename, filePath, fileSize, NamingConvention.Mame, out _);
        string description = string.IsNullOrWhiteSpace(game.Description) ? p.Title : game.Description;
        // Example: "Street Fighter II (World 910522, set 2)" gives the title "Street Fighter II"
        // and leaves "(World 910522, set 2)" for the tag pass. With no " (" the whole description
        // becomes the title and no tags are read.
        int cut = description.IndexOf(" (", StringComparison.Ordinal);
        p.Title = (cut < 0 ? description : description[..cut]).Trim();
        p.SetName = game.Name;
        p.Date = game.Year ?? string.Empty;
        p.Manufacturer = game.Manufacturer ?? string.Empty;
        // Manufacturer is assigned on the line before, so the publisher can fall back to it.
        p.Publisher = game.Publisher ?? p.Manufacturer;
        p.System = game.SoftwareList ?? string.Empty;
        // A separate "bootleg" tag in the description also sets this, in ApplyPart.
        p.IsPirate = p.Manufacturer.Contains("bootleg", StringComparison.OrdinalIgnoreCase);

        foreach (Match paren in ParenRegex().Matches(cut < 0 ? string.Empty : description[cut..]))
        {
            foreach (string part in paren.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                ApplyPart(p, part);
        }
        return p;
    }

    private static void ApplyPart(ParsedRomName p, string part)
    {
        // A region may lead a part and carry a date: "World 910522", "Hong Kong".
        var words = part.Split(' ', 3);
        // The two-word form is tried first, so a region such as "Hong Kong" is taken whole rather
        // than as "Hong" alone. The split limit of 3 leaves any further words together in the
        // third piece.
        string? region = words.Length > 1 && NoIntroRedumpParser.CountryOf(words[0] + " " + words[1]) is not null
            ? words[0] + " " + words[1]
            : NoIntroRedumpParser.CountryOf(words[0]) is not null ? words[0] : null;
        if (region is not null)
        {
            p.Regions.Add(region);
            string code = NoIntroRedumpParser.CountryOf(region)!;
            if (!p.Countries.Contains(code))
                p.Countries.Add(code);
            // The words come from splitting part itself, so the region is always its prefix.
            // Slicing at the region's length leaves the rest, e.g. "910522" from "World 910522"
            // when "World" is recognized.
            part = part[region.Length..].Trim();
            if (part.Length == 0)
                return;
        }

        Match m;
        // Examples: "set 2" becomes SetLabel as written, "rev. A" becomes Revision "Rev A", and
        // "ver 1.02" becomes Version "v1.02".
        if (SetRegex().IsMatch(part)) p.SetLabel = part;
        else if ((m = RevisionRegex().Match(part)).Success) p.Revision = "Rev " + m.Groups[1].Value;
        else if ((m = VersionRegex().Match(part)).Success) p.Version = "v" + m.Groups[1].Value;
        else if ((m = ShortDateRegex().Match(part)).Success)
        {
            int yy = int.Parse(m.Groups[1].Value);
            // Two-digit years from 70 up are read as 19yy and lower ones as 20yy. So 910522
            // becomes 1991-05-22 and 050101 becomes 2005-01-01; with a DAT year of 1992 the first
            // would go to ExtraTags instead.
            string date = $"{(yy >= 70 ? 1900 : 2000) + yy}-{m.Groups[2].Value}-{m.Groups[3].Value}";
            // The full date refines the DAT's year; a date of another year is kept aside.
            if (p.Date.Length == 0 || date.StartsWith(p.Date, StringComparison.Ordinal))
                p.Date = date;
            else
                p.ExtraTags.Add(part);
        }
        else if (part.Equals("bootleg", StringComparison.OrdinalIgnoreCase)) p.IsPirate = true;
        else if (part.StartsWith("proto", StringComparison.OrdinalIgnoreCase)) TosecParser.SetDevStatus(p, part);
        else if (part.StartsWith("beta", StringComparison.OrdinalIgnoreCase)) TosecParser.SetDevStatus(p, part);
        else if (part.Contains("hack", StringComparison.OrdinalIgnoreCase)) p.IsHack = true;
        else if (part.Contains("demo", StringComparison.OrdinalIgnoreCase)) p.IsDemo = true;
        else p.ExtraTags.Add(part);
    }
}
