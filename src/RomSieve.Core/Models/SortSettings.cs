/*
 * Holds every user-editable sort option, including per-convention filter flags and tie-break
 * orders, as a mutable object. Clone gives worker code a snapshot whose lists are separate from
 * the original's. The static helpers turn user-entered language and country codes into trimmed,
 * case-normalized lists with duplicates removed. Several defaults here match SortConfig's, such as
 * the layout pattern, collision mode, article restoring and hashing parallelism.
 */
namespace RomSieve.Core.Models;

/// <summary>
/// User-tunable sort settings.
/// </summary>
public sealed class SortSettings
{
    /// <summary>The default output layout pattern.</summary>
    public const string DefaultPattern = "{publisher}/{year}/{title}/";

    public string SourceDir { get; set; } = string.Empty;
    public string DestinationDir { get; set; } = string.Empty;
    public bool Recursive { get; set; } = true;
    public bool ScanArchives { get; set; } = true;

    public NamingConvention NamingConvention { get; set; }
    public string Pattern { get; set; } = DefaultPattern;

    public bool RestoreArticles { get; set; } = true;
    public bool AppendToDestination { get; set; }
    public TransferMode TransferMode { get; set; }
    public CollisionMode CollisionMode { get; set; } = CollisionMode.Rename;
    public bool IsolateUnmatched { get; set; } = true;
    /// <summary>
    /// 1 means a single hashing worker, and 0 is SortConfig.AutoHashingParallelism.
    /// HashingParallelismValues lists the preset choices.
    /// </summary>
    public int HashingParallelism { get; set; } = 1;
    public bool VerifyCopies { get; set; }

    /// <summary>
    /// Also hash SHA1 during scanning.
    /// </summary>
    public bool VerifySha1 { get; set; }

    public bool VerifyArchiveContents { get; set; }

    /// <summary>
    /// Match MAME CHDs by CHD filename against MAME <c>&lt;disk&gt;</c> names.
    /// </summary>
    public bool MatchChdByName { get; set; }

    public bool FlatDestination { get; set; }
    public bool SubfolderMultidisk { get; set; } = true;
    public bool GenerateM3u { get; set; }
    public M3uPlacementMode M3uPlacement { get; set; }

    /// <summary>
    /// ExcludeBadDumps, ExcludeOverUnder, ExcludeVirus and ExcludeModifications start enabled, and
    /// the other general exclusions below start disabled.
    /// </summary>
    public bool ExcludeBadDumps { get; set; } = true;
    public bool ExcludeOverUnder { get; set; } = true;
    public bool ExcludeVirus { get; set; } = true;
    public bool ExcludeModifications { get; set; } = true;

    /// <summary>
    /// Verified dumps only: keep only <c>[!]</c>-verified matches.
    /// </summary>
    public bool DumpsVerifiedOnly { get; set; }
    public bool ExcludeAlternate { get; set; }
    public bool ExcludeTranslations { get; set; }
    public bool ExcludeDevVersions { get; set; }
    public bool ExcludeFreePd { get; set; }
    public bool ExcludeDemos { get; set; }
    public bool SmartMultidiskGrouping { get; set; } = true;
    public bool CompleteMultidiskSetsOnly { get; set; }
    public bool IgnoreModificationsInPriority { get; set; }
    public MediaPreference PreferredMediaType { get; set; }
    public VideoPreference PreferredVideo { get; set; }
    public AmigaTarget AmigaTarget { get; set; }

    public double MameSizeBudgetGb { get; set; }

    /// <summary>
    /// Of the NoIntro flags, only the bad-dump, pirate and hack exclusions start enabled.
    /// </summary>
    public bool NoIntroExcludeBadDumps { get; set; } = true;
    public bool NoIntroExcludeAlternate { get; set; }
    public bool NoIntroExcludeTranslations { get; set; }
    public bool NoIntroCompleteMultimediaSetsOnly { get; set; }
    public bool NoIntroExcludeDevVersions { get; set; }
    public bool NoIntroExcludeUnlicensed { get; set; }
    public bool NoIntroExcludePirate { get; set; } = true;
    public bool NoIntroExcludeDemos { get; set; }
    public bool NoIntroExcludeHack { get; set; } = true;
    public bool NoIntroExcludeRereleases { get; set; }

    /// <summary>
    /// Of the MAME options, only this flag and the All driver-status mask start non-empty. The rest
    /// start disabled, empty or at zero.
    /// </summary>
    public bool MameExcludeNothingToDump { get; set; } = true;
    public bool MameExcludeBios { get; set; }
    public bool MameExcludeDevices { get; set; }
    public MameDriverStatuses MameDriverStatuses { get; set; } = MameDriverStatuses.All;
    public bool MameExcludeMechanical { get; set; }
    public bool MameExcludeRequiresArtwork { get; set; }
    public bool MameKeepPlayable { get; set; }
    public List<string> MameExcludedGenres { get; set; } = [];
    public bool MameExcludeUnemulatedSound { get; set; }
    public bool MameExcludeAlternateSets { get; set; }
    public MameOrientationRequirement MameOrientation { get; set; }
    public bool MameExcludeVector { get; set; }
    public bool MameExcludeLcd { get; set; }
    public int MameMinimumPlayers { get; set; }
    public int MameMaximumButtons { get; set; }
    public MameControls MameExcludedControls { get; set; }

    /// <summary>
    /// Drop sets flagged as mature.
    /// </summary>
    public bool MameExcludeMature { get; set; }
    /// <summary>
    /// Keep only arcade sets.
    /// </summary>
    public bool MameArcadeOnly { get; set; }
    /// <summary>
    /// Drop sets below this star rating (0 = off).
    /// </summary>
    public int MameMinimumRating { get; set; }
    /// <summary>
    /// Drop sets that have no rating information at all.
    /// </summary>
    public bool MameExcludeUnrated { get; set; }

    /// <summary>
    /// These paths start as empty strings even though the type allows null.
    /// </summary>
    public string? DatFile { get; set; } = string.Empty;
    public string? ChdDir { get; set; } = string.Empty;
    public string? MameCategoryFile { get; set; } = string.Empty;
    public string? MameRatingFile { get; set; } = string.Empty;

    public bool FilterLanguages { get; set; }
    public bool FallbackUnmatchedLanguages { get; set; } = true;
    /// <summary>
    /// Kept in the user's order. NormalizeLanguageCodes produces the lower-cased form without
    /// duplicates.
    /// </summary>
    public List<string> PriorityLanguages { get; set; } = [];

    public bool FilterCountries { get; set; }
    public bool FallbackUnmatchedCountries { get; set; } = true;
    public List<string> PriorityCountries { get; set; } = [];

    public RegionPriorityMode RegionPriorityMode { get; set; }
    public bool PreferMonolingual { get; set; } = true;

    /// <summary>
    /// Each convention gets its own list, seeded from TiebreakOrder.Default with LanguageFirst
    /// regardless of the RegionPriorityMode value set on this instance.
    /// </summary>
    public List<TiebreakCriterion> TosecTiebreakOrder { get; set; } =
        [.. TiebreakOrder.Default(NamingConvention.Tosec, RegionPriorityMode.LanguageFirst)];

    public List<TiebreakCriterion> NoIntroTiebreakOrder { get; set; } =
        [.. TiebreakOrder.Default(NamingConvention.NoIntro, RegionPriorityMode.LanguageFirst)];

    public List<TiebreakCriterion> RedumpTiebreakOrder { get; set; } =
        [.. TiebreakOrder.Default(NamingConvention.Redump, RegionPriorityMode.LanguageFirst)];

    public List<TiebreakCriterion> MameTiebreakOrder { get; set; } =
        [.. TiebreakOrder.Default(NamingConvention.Mame, RegionPriorityMode.LanguageFirst)];

    public List<TiebreakCriterion> SoftwareListTiebreakOrder { get; set; } =
        [.. TiebreakOrder.Default(NamingConvention.MameSoftwareList, RegionPriorityMode.LanguageFirst)];

    /// <summary>
    /// 1G1R: collapse each parent/clone group to one ROM.
    /// </summary>
    public bool OneGameOneRom { get; set; }

    /// <summary>
    /// Deep-clones this settings instance so long-running profile work can use a stable snapshot
    /// on a worker thread without racing individual property edits on the UI thread.
    /// </summary>
    public SortSettings Clone()
    {
        // MemberwiseClone copies scalar values but shares reference fields, so each list is
        // rebuilt here. A list property left out of this block would be shared between the copy
        // and the original.
        var copy = (SortSettings)MemberwiseClone();
        copy.PriorityLanguages = [.. PriorityLanguages];
        copy.PriorityCountries = [.. PriorityCountries];
        copy.MameExcludedGenres = [.. MameExcludedGenres];
        copy.TosecTiebreakOrder = [.. TosecTiebreakOrder];
        copy.NoIntroTiebreakOrder = [.. NoIntroTiebreakOrder];
        copy.RedumpTiebreakOrder = [.. RedumpTiebreakOrder];
        copy.MameTiebreakOrder = [.. MameTiebreakOrder];
        copy.SoftwareListTiebreakOrder = [.. SoftwareListTiebreakOrder];

        return copy;
    }

    /// <summary>
    /// Languages are trimmed and lower-cased, so [" EN", "en", ""] becomes ["en"].
    /// </summary>
    public static List<string> NormalizeLanguageCodes(IEnumerable<string> codes) =>
        NormalizeCodes(codes, code => code.Trim().ToLowerInvariant());

    public static List<string> NormalizeCountryCodes(IEnumerable<string> codes) =>
        NormalizeCodes(codes, NormalizeCountryCode);

    public static string NormalizeCountryCode(string code)
    {
        // Trims and upper-cases the code, then maps the aliases UK and ASIA, so " uk" becomes "GB"
        // and "Asia" becomes "AS". All other codes pass through unchanged.
        var normalized = code.Trim().ToUpperInvariant();
        return normalized switch
        {
            "UK" => "GB",
            "ASIA" => "AS",
            _ => normalized
        };
    }

    private static List<string> NormalizeCodes(IEnumerable<string> codes, Func<string, string> normalize)
    {
        var normalized = new List<string>();
        // The set is case-insensitive, so values that differ only in case count as duplicates even
        // if the normalizer kept their case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var code in codes)
        {
            var value = normalize(code);
            // Values that normalize to empty are dropped, and only the first occurrence of each
            // value is kept, which preserves input order.
            if (value.Length > 0 && seen.Add(value))
                normalized.Add(value);
        }

        return normalized;
    }
    /// <summary>
    /// Hashing parallelism preset options (0 = Auto).
    /// </summary>
    public static IReadOnlyList<int> HashingParallelismValues { get; } = [1, 2, 4, 8, SortConfig.AutoHashingParallelism];}
