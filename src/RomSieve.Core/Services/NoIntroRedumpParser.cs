/*
 * Turns a No-Intro or Redump style file name into a ParsedRomName. TosecParser.Start builds the
 * result and hands back the tag text; Parse then walks each match of TosecParser.TagRegex over
 * that text. A match whose second group succeeded is passed to TosecParser.ApplyFlag as a flag.
 * Any other tag goes through a fixed chain of tests where the first one that matches wins, and a
 * tag that none of them accept ends up in ExtraTags.
 */
using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Parses No-Intro and Redump names: <c>Title (Region, Region) (En,Fr) (Rev 1) (v1.1) (Beta) (Proto)
/// (Demo) (Unl) (Pirate) (Disc 1) [b]</c>. GoodTools names go through here too.
/// </summary>
public sealed partial class NoIntroRedumpParser : INoIntroRedumpParser
{
    // Region names (No-Intro, MAME, GoodTools letters) to country codes. Regions with no country
    // of their own (World, Scandinavia …) take their upper-cased name, as SortSettings normalizes them.
    private static readonly Dictionary<string, string> RegionCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["USA"] = "US", ["US"] = "US", ["U"] = "US", ["Europe"] = "EU", ["Euro"] = "EU", ["E"] = "EU",
        ["Japan"] = "JP", ["J"] = "JP", ["World"] = "WORLD", ["W"] = "WORLD", ["Asia"] = "AS",
        ["Argentina"] = "AR", ["Australia"] = "AU", ["Austria"] = "AT", ["Belgium"] = "BE", ["Brazil"] = "BR",
        ["Canada"] = "CA", ["China"] = "CN", ["Croatia"] = "HR", ["Czech"] = "CZ", ["Denmark"] = "DK",
        ["Finland"] = "FI", ["France"] = "FR", ["Germany"] = "DE", ["Greece"] = "GR", ["Hong Kong"] = "HK",
        ["India"] = "IN", ["Ireland"] = "IE", ["Israel"] = "IL", ["Italy"] = "IT", ["Korea"] = "KR",
        ["Mexico"] = "MX", ["Netherlands"] = "NL", ["New Zealand"] = "NZ", ["Norway"] = "NO", ["Poland"] = "PL",
        ["Portugal"] = "PT", ["Russia"] = "RU", ["South Africa"] = "ZA", ["Spain"] = "ES", ["Sweden"] = "SE",
        ["Switzerland"] = "CH", ["Taiwan"] = "TW", ["Turkey"] = "TR", ["UK"] = "GB", ["United Kingdom"] = "GB",
        ["Scandinavia"] = "SCANDINAVIA", ["Latin America"] = "LATIN AMERICA",
    };

    /// <summary>
    /// Matched against the whole tag, ignoring case, so "Virtual Console" counts but "Virtual
    /// Console Edition" does not.
    /// </summary>
    private static readonly HashSet<string> RereleaseTags = new(
        ["Rerelease", "Virtual Console", "Switch Online", "Classic Mini", "Reprint"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Two-letter codes with an optional suffix, joined by commas or plus signs, such as "En,Fr" or
    /// "En+Pt-BR"; the upper-then-lower case is required, so "EN" fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Z][a-z](?:-[A-Za-z]+)?(?:\s*[,+]\s*[A-Z][a-z](?:-[A-Za-z]+)?)*$")]
    private static partial Regex LanguagesRegex();

    /// <summary>
    /// Accepts "Rev 1", "Rev A" or "Rev1.2".
    /// </summary>
    [GeneratedRegex(@"^Rev\s*[\w.]+$", RegexOptions.IgnoreCase)]
    private static partial Regex RevisionRegex();

    /// <summary>
    /// A digit must follow the v, so "v1.1" matches and "vA" does not.
    /// </summary>
    [GeneratedRegex(@"^v\d[\w.\-]*$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionRegex();

    /// <summary>
    /// Allows one trailing word, as in "Beta 2" or "Proto 1".
    /// </summary>
    [GeneratedRegex(@"^(?:Beta|Proto|Prototype|Alpha|Preview|Pre-Production)(?:\s+\w+)?$", RegexOptions.IgnoreCase)]
    private static partial Regex DevRegex();

    /// <summary>
    /// Not anchored, so a word anywhere in the tag counts ("Kiosk Demo"), while the word boundaries
    /// keep "Demonstration" out.
    /// </summary>
    [GeneratedRegex(@"\b(?:Demo|Sample|Kiosk)\b", RegexOptions.IgnoreCase)]
    private static partial Regex DemoRegex();

    /// <summary>
    /// "Alt" alone or followed by a number, as in "Alt 2".
    /// </summary>
    [GeneratedRegex(@"^Alt(?:\s+\d+)?$", RegexOptions.IgnoreCase)]
    private static partial Regex AltRegex();

    /// <summary>
    /// Digits only: "1995", "1995-07" or "1995-07-14".
    /// </summary>
    [GeneratedRegex(@"^\d{4}(?:-\d{2}(?:-\d{2})?)?$")]
    private static partial Regex DateRegex();

    /// <summary>The country code of a region name, null when the name is not a region.</summary>
    internal static string? CountryOf(string region) => RegionCodes.GetValueOrDefault(region.Trim());

    /// <summary>Parses a No-Intro or Redump file name into its tags and flags.</summary>
    public ParsedRomName Parse(string filename, string? filePath = null, long fileSize = 0)
    {
        // Start builds the result under the NoIntro convention and returns the text that the loop
        // below scans.
        var p = TosecParser.Start(filename, filePath, fileSize, NamingConvention.NoIntro, out string tags);
        foreach (Match m in TosecParser.TagRegex().Matches(tags))
        {
            // A flag tag skips every test that follows.
            if (m.Groups[2].Success)
            {
                TosecParser.ApplyFlag(p, m.Groups[2].Value.Trim());
                continue;
            }

            // Language tags keep only the part before a hyphen, lower-cased: "(En-US,Fr)" gives
            // "en" and "fr".
            string tag = m.Groups[1].Value.Trim();
            // Splitting only on commas keeps "Hong Kong" whole. "(USA, Europe)" gives Regions USA
            // and Europe, and Countries US and EU. The region test runs before the language test,
            // so "(E)" counts as a region.
            var parts = tag.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Only the first all-region tag is the region list; a later one stays extra.
            if (p.Regions.Count == 0 && parts.Length > 0 && parts.All(r => CountryOf(r) is not null))
            {
                // "(Europe, Euro)" adds both names to Regions, but Distinct puts EU into Countries
                // only once.
                p.Regions.AddRange(parts);
                p.Countries.AddRange(parts.Select(r => CountryOf(r)!).Distinct());
            }
            else if (p.Languages.Count == 0 && LanguagesRegex().IsMatch(tag))
                p.Languages.AddRange(tag.Split(',', '+').Select(l => l.Trim().Split('-')[0].ToLowerInvariant()).Distinct());
            else if (RevisionRegex().IsMatch(tag)) p.Revision = tag;
            else if (VersionRegex().IsMatch(tag)) p.Version = tag;
            else if (DevRegex().IsMatch(tag)) TosecParser.SetDevStatus(p, tag);
            else if (DemoRegex().IsMatch(tag)) p.IsDemo = true;
            else if (tag is "Unl" or "Aftermarket") p.IsUnlicensed = true;
            else if (tag == "Pirate") p.IsPirate = true;
            else if (tag == "Hack") p.IsHack = true;
            else if (tag == "PD") p.IsPublicDomain = true;
            else if (AltRegex().IsMatch(tag)) p.IsAlternate = true;
            else if (RereleaseTags.Contains(tag)) p.IsRerelease = true;
            else if (tag is "PAL" or "NTSC") p.Video = tag;
            else if (p.Date.Length == 0 && DateRegex().IsMatch(tag)) p.Date = tag;
            else if (!TosecParser.TryMedia(p, tag)) p.ExtraTags.Add(tag);
        }
        return p;
    }
}
