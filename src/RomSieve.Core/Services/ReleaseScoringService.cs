using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Scores a release from its parsed name for the filters and the 1G1R choice; higher is better.</summary>
public sealed partial class ReleaseScoringService : IReleaseScoringService
{
    // The language spoken in a country, for names that give countries but no languages.
    private static readonly Dictionary<string, string> CountryLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US"] = "en", ["GB"] = "en", ["AU"] = "en", ["CA"] = "en", ["NZ"] = "en", ["IE"] = "en",
        ["FR"] = "fr", ["DE"] = "de", ["AT"] = "de", ["ES"] = "es", ["MX"] = "es", ["IT"] = "it",
        ["NL"] = "nl", ["SE"] = "sv", ["NO"] = "no", ["DK"] = "da", ["FI"] = "fi", ["PT"] = "pt",
        ["BR"] = "pt", ["PL"] = "pl", ["RU"] = "ru", ["CZ"] = "cs", ["GR"] = "el", ["HU"] = "hu",
        ["TR"] = "tr", ["JP"] = "ja", ["KR"] = "ko", ["CN"] = "zh", ["TW"] = "zh", ["HK"] = "zh",
    };

    private static readonly HashSet<string> NtscCountries = new(["US", "CA", "MX", "JP", "KR", "TW"], StringComparer.OrdinalIgnoreCase);

    private const long AdfSize = 901120, AdfHdSize = 1802240;

    [GeneratedRegex(@"^\s*(?:v(?:ersion)?|rev(?:ision)?)\s*", RegexOptions.IgnoreCase)]
    private static partial Regex VersionPrefix();

    // Numbers, and a lone letter ("Rev A", "1.1a"), but not the letters of a word such as "beta".
    [GeneratedRegex(@"\d+|(?<![A-Za-z])[A-Za-z](?![A-Za-z])")]
    private static partial Regex TupleToken();

    /// <summary>
    /// How well the release's region fits the language it matched at <paramref name="rank"/>:
    /// 2 when one of its countries speaks it, 1 when no country names another language (World,
    /// Europe, none), 0 otherwise.
    /// </summary>
    public int GetRegionLanguageAffinity(ParsedRomName parsed, IReadOnlyList<string> priorityLangs, int? rank)
    {
        if (rank is not int r || r < 0 || r >= priorityLangs.Count)
            return 0;
        var countries = GetEffectiveCountries(parsed);
        if (countries.Any(c => string.Equals(CountryLanguage.GetValueOrDefault(c), priorityLangs[r], StringComparison.OrdinalIgnoreCase)))
            return 2;
        return countries.All(c => !CountryLanguage.ContainsKey(c)) ? 1 : 0;
    }

    /// <summary>The country codes, normalised ("UK" becomes "GB").</summary>
    public HashSet<string> GetEffectiveCountries(ParsedRomName parsed) =>
        new(parsed.Countries.Select(SortSettings.NormalizeCountryCode).Where(c => c.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>The languages as given, else those spoken in the release's countries.</summary>
    public HashSet<string> GetEffectiveLanguages(ParsedRomName parsed)
    {
        var langs = parsed.Languages.Count > 0
            ? parsed.Languages.Select(l => l.Trim().ToLowerInvariant())
            : GetEffectiveCountries(parsed).Select(c => CountryLanguage.GetValueOrDefault(c) ?? string.Empty);
        return new(langs.Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>"v1.02a" gives [1, 2, 1]; empty gives [].</summary>
    public int[] ParseVersionTuple(string versionStr) => Tuple(versionStr);

    /// <summary>"Rev 2" gives [2], "Rev B" gives [2]; no revision gives [].</summary>
    public int[] ParseRevisionTuple(ParsedRomName parsed) => Tuple(parsed.Revision);

    /// <summary>"1991-05-22" gives (1991, 5, 22); unknown parts ("19xx", missing) count as 0.</summary>
    public (int Year, int Month, int Day) ParseDateTuple(string dateStr)
    {
        var parts = dateStr.Split('-').Select(p => int.TryParse(p.Trim().Replace('x', '0').Replace('X', '0'), out var n) ? n : 0).ToArray();
        return (parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2));
    }

    /// <summary>"PAL", "NTSC" or empty: the video tag, else what all the release's countries use.</summary>
    public string GetEffectiveVideo(ParsedRomName parsed)
    {
        if (parsed.Video.Contains("PAL", StringComparison.OrdinalIgnoreCase))
            return "PAL";
        if (parsed.Video.Contains("NTSC", StringComparison.OrdinalIgnoreCase))
            return "NTSC";
        var countries = GetEffectiveCountries(parsed);
        if (countries.Count == 0)
            return string.Empty;
        if (countries.All(NtscCountries.Contains))
            return "NTSC";
        // Countries outside the NTSC list are taken as PAL only when all are known (or Europe).
        return countries.All(c => c == "EU" || (CountryLanguage.ContainsKey(c) && !NtscCountries.Contains(c))) ? "PAL" : string.Empty;
    }

    /// <summary>Lower-case extension with its dot.</summary>
    public string GetMediaExtension(string filenameOrPath) => Path.GetExtension(filenameOrPath).ToLowerInvariant();

    /// <summary>"floppy", "tape", "cartridge", "cd" or "hd" (the <see cref="MediaPreference"/> names), empty when unknown.</summary>
    public string GetMediaCategory(string filenameOrPath) => GetMediaExtension(filenameOrPath) switch
    {
        ".adf" or ".adz" or ".dms" or ".ipf" or ".scp" or ".hfe" or ".st" or ".msa" or ".stx" or ".d64" or ".g64"
            or ".dsk" or ".fdi" or ".atr" or ".woz" or ".nib" or ".img" => "floppy",
        ".tap" or ".tzx" or ".cas" or ".cdt" or ".t64" or ".uef" => "tape",
        ".crt" or ".rom" or ".a26" or ".nes" or ".sfc" or ".smc" or ".gb" or ".gbc" or ".gba" or ".md" or ".sms"
            or ".gg" or ".pce" or ".n64" or ".z64" or ".lnx" or ".col" => "cartridge",
        ".iso" or ".cue" or ".bin" or ".chd" or ".gdi" or ".ccd" or ".cdi" or ".mds" or ".cso" => "cd",
        ".hdf" or ".hdz" or ".vhd" => "hd",
        _ => string.Empty,
    };

    /// <summary>
    /// 3 for preservation formats (flux, MFM, extended ADF), 2 for plain images, 1 for packed or
    /// cooked ones (DMS, ADZ, ISO), 0 when unknown.
    /// </summary>
    public int GetMediaFormatFidelityScore(string filenameOrPath, ParsedRomName? parsed = null)
    {
        if (parsed is not null && IsExtendedAdf(parsed))
            return 3;
        return GetMediaExtension(filenameOrPath) switch
        {
            ".ipf" or ".scp" or ".hfe" or ".stx" or ".woz" or ".g64" or ".nib" or ".fdi" or ".tzx" => 3,
            ".adf" or ".st" or ".d64" or ".dsk" or ".img" or ".tap" or ".cue" or ".bin" or ".gdi" or ".ccd" or ".chd" => 2,
            ".dms" or ".adz" or ".msa" or ".iso" or ".cso" => 1,
            _ => 0,
        };
    }

    /// <summary>An ADF whose size is not a plain DD/HD image: an extended (MFM) ADF.</summary>
    public bool IsExtendedAdf(ParsedRomName parsed) =>
        parsed.Extension.Equals(".adf", StringComparison.OrdinalIgnoreCase)
        && parsed.FileSize > 0 && parsed.FileSize != AdfSize && parsed.FileSize != AdfHdSize;

    /// <summary>No dump flag, modification or pirate mark.</summary>
    public bool IsReleaseClean(ParsedRomName parsed) => GetReleaseCleanlinessScore(parsed) == 0;

    /// <summary>No crack, fix, hack, modification, trainer or translation.</summary>
    public bool IsUnmodifiedRelease(ParsedRomName parsed) => !parsed.IsAnyModification;

    /// <summary>4 verified, 3 plain, 2 alternate, 1 over/underdump, 0 bad dump or virus.</summary>
    public int GetDumpQualityRank(ParsedRomName parsed) =>
        parsed.IsBadDump || parsed.IsVirus ? 0
        : parsed.IsOverdump || parsed.IsUnderdump ? 1
        : parsed.IsAlternate ? 2
        : parsed.IsVerified ? 4 : 3;

    /// <summary>2 for an unmodified release plus 1 when it is neither a rerelease nor a pirate.</summary>
    public int GetOriginalReleaseScore(ParsedRomName parsed) =>
        (IsUnmodifiedRelease(parsed) ? 2 : 0) + (parsed.IsRerelease || parsed.IsPirate ? 0 : 1);

    /// <summary>Minus the number of dump and modification marks; 0 is clean.</summary>
    public int GetReleaseCleanlinessScore(ParsedRomName p) =>
        -new[]
        {
            p.IsBadDump, p.IsOverdump, p.IsUnderdump, p.IsVirus, p.IsAlternate, p.IsCracked, p.IsFixed,
            p.IsHack, p.IsModified, p.IsTrainer, p.IsTranslation, p.IsPirate,
        }.Count(flag => flag);

    /// <summary>Index in the list of the first priority country the release has, null when none.</summary>
    public int? GetCountryPriorityRank(ParsedRomName parsed, IReadOnlyList<string> priorityCountries) =>
        Rank(GetEffectiveCountries(parsed), priorityCountries);

    /// <summary>Index in the list of the first priority language the release has, null when none.</summary>
    public int? GetLanguagePriorityRank(ParsedRomName parsed, IReadOnlyList<string> priorityLangs) =>
        Rank(GetEffectiveLanguages(parsed), priorityLangs);

    private static int? Rank(HashSet<string> codes, IReadOnlyList<string> priority)
    {
        for (int i = 0; i < priority.Count; i++)
        {
            if (codes.Contains(priority[i]))
                return i;
        }
        return null;
    }

    private static int[] Tuple(string text) =>
        TupleToken().Matches(VersionPrefix().Replace(text, string.Empty))
            .Select(m => char.IsDigit(m.Value[0]) ? (int.TryParse(m.Value, out var n) ? n : int.MaxValue) : char.ToUpperInvariant(m.Value[0]) - 'A' + 1)
            .ToArray();
}
