using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Parses TOSEC names: <c>Title vX (demo) (Year)(Publisher)(System)(Video)(Country)(Language)(Copyright)
/// (Devstatus)(Media type)(Media label)[flags].ext</c>. Also holds the helpers the other parsers share.
/// </summary>
public sealed partial class TosecParser : ITosecParser
{
    private static readonly HashSet<string> VideoTags = ["CGA", "EGA", "HGC", "MCGA", "MDA", "NTSC", "NTSC-PAL", "PAL", "PAL-60", "PAL-NTSC", "SVGA", "VGA", "XGA"];
    private static readonly HashSet<string> CopyrightTags = ["CW", "CW-R", "FW", "GW", "GW-R", "LW", "PD", "SW", "SW-R"];
    private static readonly HashSet<string> DevTags = new(["alpha", "beta", "preview", "pre-release", "proto"], StringComparer.OrdinalIgnoreCase);

    [GeneratedRegex(@"\(([^()]*)\)|\[([^\[\]]*)\]")]
    internal static partial Regex TagRegex();

    [GeneratedRegex(@"\s+(v\d[\w.\-]*|Rev \w+)$", RegexOptions.IgnoreCase)]
    private static partial Regex TitleVersionRegex();

    [GeneratedRegex(@"^(?:1[89]|20)[\dx]{2}(?:-[\dx]{2}(?:-[\dx]{2})?)?$")]
    private static partial Regex DateRegex();

    [GeneratedRegex(@"^demo(?:-\w+)?$", RegexOptions.IgnoreCase)]
    private static partial Regex DemoRegex();

    [GeneratedRegex(@"^[A-Z]{2}(?:-[A-Z]{2})*$")]
    private static partial Regex CountryRegex();

    // "(M3)" says three languages without naming them.
    [GeneratedRegex(@"^(?:[a-z]{2}(?:-[a-z]{2})*|M\d+)$")]
    private static partial Regex LanguageRegex();

    [GeneratedRegex(@"^(Disc|Disk|File|Part|Side|Tape)\s+(\d+|[A-Z])(?:\s+of\s+(\d+))?(?:\s+Side\s+[A-Z0-9])?$", RegexOptions.IgnoreCase)]
    private static partial Regex MediaRegex();

    // TOSEC/GoodTools flag: a code, an optional number, then free text ("a2", "cr Fairlight", "tr de").
    [GeneratedRegex(@"^(cr|tr|[!bouvafhmtp])\d*(?:\s.*)?$")]
    private static partial Regex FlagRegex();

    [GeneratedRegex(@"^(?<body>.+?), (?<art>The|A|An|Der|Die|Das|Ein|Eine|Le|La|Les|L'|Un|Une|Il|Lo|Gli|El|Los|Las|De|Het|Een|Den|Det)(?<rest>:.*)?$")]
    private static partial Regex ArticleRegex();

    /// <summary>Moves a trailing article to the front of each " - " part: "Amazing World, The" gives "The Amazing World".</summary>
    public string RestoreTitleArticles(string title) =>
        string.Join(" - ", title.Split(" - ").Select(part => ArticleRegex().Replace(part, m =>
            m.Groups["art"].Value + (m.Groups["art"].Value.EndsWith('\'') ? "" : " ") + m.Groups["body"].Value + m.Groups["rest"].Value)));

    /// <summary>Parses a TOSEC file name into its fields and flags.</summary>
    public ParsedRomName ParseTosecFilename(string filename, string? filePath = null, long fileSize = 0)
    {
        var p = Start(filename, filePath, fileSize, NamingConvention.Tosec, out string tags);
        var version = TitleVersionRegex().Match(p.Title);
        if (version.Success)
        {
            p.Title = p.Title[..version.Index].TrimEnd();
            if (version.Groups[1].Value.StartsWith('v'))
                p.Version = version.Groups[1].Value;
            else
                p.Revision = version.Groups[1].Value;
        }

        // Stage 0 waits for the date (a demo tag may come first), 1 for the publisher; then the
        // optional fields follow in TOSEC's order, so each tag goes to the first field at or after
        // the cursor that it fits.
        int stage = 0, cursor = 0;
        foreach (Match m in TagRegex().Matches(tags))
        {
            if (m.Groups[2].Success)
            {
                ApplyFlag(p, m.Groups[2].Value.Trim());
                continue;
            }

            string tag = m.Groups[1].Value.Trim();
            if (stage == 0 && DemoRegex().IsMatch(tag))
            {
                p.IsDemo = true;
                continue;
            }
            if (stage == 0 && DateRegex().IsMatch(tag))
            {
                p.Date = tag;
                stage = 1;
                continue;
            }
            if (stage == 1)
            {
                p.Publisher = tag == "-" ? string.Empty : tag;
                stage = 2;
                continue;
            }

            stage = 2;
            if (cursor <= 1 && VideoTags.Contains(tag)) { p.Video = tag; cursor = 2; }
            // Two-letter copyright tags ("PD", "FW", "SW") are no TOSEC country code.
            else if (cursor <= 2 && CountryRegex().IsMatch(tag) && !CopyrightTags.Contains(tag)) { p.Countries.AddRange(tag.Split('-')); cursor = 3; }
            else if (cursor <= 3 && LanguageRegex().IsMatch(tag))
            {
                if (tag[0] != 'M')
                    p.Languages.AddRange(tag.Split('-'));
                cursor = 4;
            }
            else if (cursor <= 4 && CopyrightTags.Contains(tag))
            {
                p.Copyright = tag;
                p.IsPublicDomain = tag == "PD";
                p.IsFreeware = tag == "FW";
                cursor = 5;
            }
            else if (cursor <= 5 && DevTags.Contains(tag)) { SetDevStatus(p, tag); cursor = 6; }
            else if (cursor <= 6 && TryMedia(p, tag)) cursor = 7;
            else if (cursor == 0)
            {
                p.System = tag;
                p.AmigaChipset = ChipsetOf(tag);
                cursor = 1;
            }
            else if (cursor == 7) { p.MediaLabel = tag; cursor = 8; }
            else p.ExtraTags.Add(tag);
        }
        return p;
    }

    /// <summary>A parsed name with file facts set and the title cut before the first tag; <paramref name="tags"/> holds the rest.</summary>
    internal static ParsedRomName Start(string filename, string? filePath, long fileSize, NamingConvention convention, out string tags)
    {
        string ext = Path.GetExtension(filename);
        // "Game v1.0 (1990)" has no extension: only a short alphanumeric suffix counts as one.
        if (ext.Length is < 2 or > 6 || !ext.Skip(1).All(char.IsAsciiLetterOrDigit))
            ext = string.Empty;
        string stem = filename[..^ext.Length];
        int cut = stem.IndexOfAny(['(', '[']);
        tags = cut < 0 ? string.Empty : stem[cut..];
        return new ParsedRomName
        {
            FileName = filename,
            FilePath = filePath,
            FileSize = fileSize,
            Convention = convention,
            Extension = ext.ToLowerInvariant(),
            Title = (cut < 0 ? stem : stem[..cut]).Trim(),
        };
    }

    /// <summary>Reads a media tag ("Disk 1 of 2", "Side A", "Disc 2"); false when the tag is not one.</summary>
    internal static bool TryMedia(ParsedRomName p, string tag)
    {
        var m = MediaRegex().Match(tag);
        if (!m.Success)
            return false;
        string number = m.Groups[2].Value;
        p.MediaType = m.Groups[1].Value;
        p.MediaLabel = tag;
        // Letters count from A = 1, so "Side B" is medium 2.
        p.DiskNumber = int.TryParse(number, out int n) ? n : char.ToUpperInvariant(number[0]) - 'A' + 1;
        p.DiskTotal = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : null;
        return true;
    }

    /// <summary>Records a development status and its beta/prototype mark.</summary>
    internal static void SetDevStatus(ParsedRomName p, string tag)
    {
        p.DevStatus = tag;
        p.IsBeta |= tag.StartsWith("beta", StringComparison.OrdinalIgnoreCase);
        p.IsPrototype |= tag.StartsWith("proto", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Records a bracket flag and sets the category it marks.</summary>
    internal static void ApplyFlag(ParsedRomName p, string flag)
    {
        p.Flags.Add(flag);
        var m = FlagRegex().Match(flag);
        // GoodTools writes translations as "T+Eng" / "T-Spa".
        if (!m.Success)
        {
            p.IsTranslation |= flag.StartsWith("T+") || flag.StartsWith("T-");
            return;
        }
        switch (m.Groups[1].Value)
        {
            case "!": p.IsVerified = true; break;
            case "b": p.IsBadDump = true; break;
            case "o": p.IsOverdump = true; break;
            case "u": p.IsUnderdump = true; break;
            case "v": p.IsVirus = true; break;
            case "a": p.IsAlternate = true; break;
            case "cr": p.IsCracked = true; break;
            case "f": p.IsFixed = true; break;
            case "h": p.IsHack = true; break;
            case "m": p.IsModified = true; break;
            case "t": p.IsTrainer = true; break;
            case "tr": p.IsTranslation = true; break;
            case "p": p.IsPirate = true; break;
        }
    }

    /// <summary>The Amiga chipset a system tag names ("AGA", "OCS-AGA", "ECS"), Unmarked for any other system.</summary>
    internal static AmigaChipset ChipsetOf(string tag)
    {
        var parts = tag.ToUpperInvariant().Split('-');
        bool ocs = parts.Contains("OCS"), ecs = parts.Contains("ECS"), aga = parts.Contains("AGA");
        return (ocs, ecs, aga) switch
        {
            (true, _, true) => AmigaChipset.OcsAga,
            (_, true, true) => AmigaChipset.EcsAga,
            (_, _, true) => AmigaChipset.Aga,
            (_, true, _) => AmigaChipset.Ecs,
            (true, _, _) => AmigaChipset.Ocs,
            _ => AmigaChipset.Unmarked,
        };
    }
}
