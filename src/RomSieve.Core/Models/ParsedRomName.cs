namespace RomSieve.Core.Models;

/// <summary>
/// What a file name (TOSEC, No-Intro/Redump or MAME) says about a release: the pattern's
/// variables, the scoring inputs and the categories the filters keep or drop.
/// </summary>
public sealed class ParsedRomName
{
    /// <summary>The name as given, extension included.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Full path of the file, when known.</summary>
    public string? FilePath { get; set; }

    public long FileSize { get; set; }

    /// <summary>The convention the name was parsed by.</summary>
    public NamingConvention Convention { get; set; }

    /// <summary>Title as written (TOSEC keeps a trailing article: "Amazing World, The").</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Version tag such as "v1.1", empty when none.</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Revision tag such as "Rev 1" or "Rev A", empty when none.</summary>
    public string Revision { get; set; } = string.Empty;

    /// <summary>Date as written: "1991", "1991-05-22", "19xx"; empty when none.</summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>The year part of <see cref="Date"/>, empty when none.</summary>
    public string Year => Date.Length >= 4 ? Date[..4] : Date;

    public string Publisher { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;

    /// <summary>Video standard as written (PAL, NTSC, PAL-60 …), empty when none.</summary>
    public string Video { get; set; } = string.Empty;

    /// <summary>Country codes (TOSEC, "US", "GB") or No-Intro regions mapped to codes.</summary>
    public List<string> Countries { get; set; } = [];

    /// <summary>No-Intro region names as written ("USA", "Europe").</summary>
    public List<string> Regions { get; set; } = [];

    /// <summary>Lower-case language codes ("en", "fr").</summary>
    public List<string> Languages { get; set; } = [];

    public string Copyright { get; set; } = string.Empty;

    /// <summary>Development status as written (alpha, beta, preview, pre-release, proto), empty when none.</summary>
    public string DevStatus { get; set; } = string.Empty;

    /// <summary>Media type as written (Disk, Disc, Tape, Side, Part …), empty when none.</summary>
    public string MediaType { get; set; } = string.Empty;

    /// <summary>Media label as written, e.g. "Disk 1 of 2" or "Side A".</summary>
    public string MediaLabel { get; set; } = string.Empty;

    /// <summary>1-based media number within its set, null when the name carries none.</summary>
    public int? DiskNumber { get; set; }

    /// <summary>Media total ("of 2"), null when the name gives none.</summary>
    public int? DiskTotal { get; set; }

    /// <summary>True when the name marks one medium of a set of several.</summary>
    public bool IsMultiMedia => DiskTotal is > 1 || (DiskTotal is null && DiskNumber is not null);

    /// <summary>Every bracket flag as written, without brackets ("!", "b1", "cr Fairlight", "tr de").</summary>
    public List<string> Flags { get; set; } = [];

    /// <summary>Every parenthesised tag the parser did not place, as written.</summary>
    public List<string> ExtraTags { get; set; } = [];

    public bool IsVerified { get; set; }
    public bool IsBadDump { get; set; }
    public bool IsOverdump { get; set; }
    public bool IsUnderdump { get; set; }
    public bool IsVirus { get; set; }
    public bool IsAlternate { get; set; }
    public bool IsCracked { get; set; }
    public bool IsFixed { get; set; }
    public bool IsHack { get; set; }
    public bool IsModified { get; set; }
    public bool IsTrainer { get; set; }
    public bool IsTranslation { get; set; }
    public bool IsPirate { get; set; }
    public bool IsUnlicensed { get; set; }
    public bool IsRerelease { get; set; }
    public bool IsDemo { get; set; }
    public bool IsPublicDomain { get; set; }
    public bool IsFreeware { get; set; }
    public bool IsBeta { get; set; }
    public bool IsPrototype { get; set; }

    /// <summary>True for any development release (alpha, beta, preview, pre-release, proto).</summary>
    public bool IsDevVersion => DevStatus.Length > 0 || IsBeta || IsPrototype;

    /// <summary>Any change to the original release: crack, fix, hack, modification, trainer, translation.</summary>
    public bool IsAnyModification => IsCracked || IsFixed || IsHack || IsModified || IsTrainer || IsTranslation;

    public AmigaChipset AmigaChipset { get; set; }

    /// <summary>Lower-case extension with its dot (".adf"), empty when none.</summary>
    public string Extension { get; set; } = string.Empty;

    /// <summary>MAME set name or DAT game name the entry belongs to, when known.</summary>
    public string? SetName { get; set; }

    /// <summary>MAME manufacturer, taken from the DAT.</summary>
    public string Manufacturer { get; set; } = string.Empty;

    /// <summary>MAME set label from the description ("set 2"), empty when none.</summary>
    public string SetLabel { get; set; } = string.Empty;
}
