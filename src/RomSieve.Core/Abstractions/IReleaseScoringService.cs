/*
 * Declares scoring queries over a ParsedRomName: effective countries, languages and video;
 * version, revision and date tuples; media format and dump quality scores; cleanliness checks; and
 * priority ranks against user-ordered country and language lists.
 */
using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

public interface IReleaseScoringService
{
    int GetRegionLanguageAffinity(
        ParsedRomName parsed,
        IReadOnlyList<string> priorityLangs,
        int? rank);
    HashSet<string> GetEffectiveCountries(ParsedRomName parsed);
    HashSet<string> GetEffectiveLanguages(ParsedRomName parsed);
    /// <summary>
    /// Versions and revisions come back as int arrays, so the signature fixes no length.
    /// </summary>
    int[] ParseVersionTuple(string versionStr);
    int[] ParseRevisionTuple(ParsedRomName parsed);
    (int Year, int Month, int Day) ParseDateTuple(string dateStr);
    string GetEffectiveVideo(ParsedRomName parsed);
    string GetMediaExtension(string filenameOrPath);
    string GetMediaCategory(string filenameOrPath);
    int GetMediaFormatFidelityScore(string filenameOrPath, ParsedRomName? parsed = null);
    bool IsExtendedAdf(ParsedRomName parsed);
    bool IsReleaseClean(ParsedRomName parsed);
    bool IsUnmodifiedRelease(ParsedRomName parsed);
    int GetDumpQualityRank(ParsedRomName parsed);
    int GetOriginalReleaseScore(ParsedRomName parsed);
    int GetReleaseCleanlinessScore(ParsedRomName parsed);
    /// <summary>
    /// Returns a nullable rank, so callers must handle a release that gets none.
    /// </summary>
    int? GetCountryPriorityRank(
        ParsedRomName parsed,
        IReadOnlyList<string> priorityCountries);
    int? GetLanguagePriorityRank(
        ParsedRomName parsed,
        IReadOnlyList<string> priorityLangs);
}
