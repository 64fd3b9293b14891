using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace RomSieve.Core.Models;

/// <summary>One ROM entry inside a DAT game element.</summary>
public sealed class DatRomEntry
{
    public DatRomEntry()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets callers use this constructor without an object initializer, because
    /// it assigns Name, Size and Crc itself.
    /// </summary>
    [SetsRequiredMembers]
    public DatRomEntry(string Name, long Size, string Crc, string? Md5 = null, string? Sha1 = null,
        string? GameName = null, string? Description = null)
    {
        this.Name = Name;
        this.Size = Size;
        this.Crc = Crc;
        this.Md5 = Md5;
        this.Sha1 = Sha1;
        this.GameName = GameName;
        this.Description = Description;
    }

    public required string Name { get; set; }
    public required long Size { get; set; }
    public required string Crc { get; set; }
    public string? Md5 { get; set; }

    /// <summary>A CHD embedded media SHA1 (or the ROM content SHA1 for ordinary ROMs); null when the entry carried no SHA1.</summary>
    public string? Sha1 { get; set; }

    public string? GameName { get; set; }
    public string? Description { get; set; }

    /// <summary>True when this entry is a CHD "disk" rather than a regular "rom".</summary>
    public bool IsDisk { get; set; }

    /// <summary>The <c>merge</c> attribute naming the parent ROM this file comes from, null when absent.</summary>
    public string? Merge { get; set; }

    /// <summary>The <c>status</c> attribute.</summary>
    public DatRomStatus Status { get; set; }
}

/// <summary>
/// A game as found inside a DAT.
/// </summary>
/// <remarks>
/// <para><see cref="IsMultidisk" /> is computed from the game's name, its
/// <see cref="Description" />, and its ROM names, looking for
/// "Disk n of m" style labels and "Side A" / "Disk n" style labels.</para>
/// </remarks>
public sealed partial class DatGame
{
    /// <summary>
    /// Matches "(Disk 1 of 2)" style labels; group 2 holds the total, and any text after it up to
    /// the closing parenthesis is allowed.
    /// </summary>
    [GeneratedRegex(@"\(\s*(?:Disk|Disc|Tape|Part)\s+(\d+)\s+of\s+(\d+)\b[^()]*\)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MultiDiskOfTotalRegex();

    /// <summary>
    /// Matches "(Side A)" or a bare "(Disk 2)". The lookahead stops a number followed by a digit,
    /// or by a dot or comma and then a digit, from counting as a disk label, so "(Disk 1.1)" is not
    /// matched.
    /// </summary>
    [GeneratedRegex(@"\(\s*(?:Side\s+[A-Z0-9]\b|(?:Disk|Disc|Tape|Part)\s+\d+(?![.,]?\d))[^()]*\)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MultiDiskLabelRegex();
    /// <summary>Full, unique game name within the scope of its DAT.</summary>
    public required string Name { get; set; }

    public string? Id { get; set; }

    public string? CloneOf { get; set; }
    public string? CloneOfId { get; set; }
    public string? RomOf { get; set; }
    public bool IsBios { get; set; }
    public bool IsDevice { get; set; }
    public bool IsMechanical { get; set; }
    /// <summary>
    /// Defaults to true, so a game counts as runnable unless this is set otherwise.
    /// </summary>
    public bool IsRunnable { get; set; } = true;
    public string? Year { get; set; }
    public string? Manufacturer { get; set; }
    public string? Publisher { get; set; }
    public string? SoftwareList { get; set; }
    public MameDriverStatus DriverStatus { get; set; }
    public MameDriverStatus EmulationStatus { get; set; }
    public MameFeatures UnemulatedFeatures { get; set; }
    public bool RequiresArtwork { get; set; }
    public MameCabinet? Cabinet { get; set; }

    /// <summary>Declared machine dependencies.</summary>
    public List<string> DeviceRefs { get; set; } = [];

    /// <summary>Descriptive text exposed by the DAT.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>True when the name, description or a ROM name carries a multi-disk label; a "n of m" label decides by whether m is greater than one.</summary>
    public bool IsMultidisk
    {
        get
        {
            // Candidates are checked in order: name, then description, then each ROM name. The
            // first candidate that gives a decision wins.
            var candidates = new List<string?> { Name, Description };
            candidates.AddRange(Roms.Select(r => r.Name));
            foreach (var candidate in candidates)
            {
                if (string.IsNullOrEmpty(candidate))
                {
                    continue;
                }

                // An "of m" label settles the answer at once, even when it is false. For example,
                // "(Disk 1 of 1)" returns false without looking at the other candidates.
                var match = MultiDiskOfTotalRegex().Match(candidate);
                if (match.Success && int.TryParse(match.Groups[2].ValueSpan, out var total))
                {
                    return total > 1;
                }

                // This is reached only when no parsable "of m" total was found in this candidate.
                if (MultiDiskLabelRegex().IsMatch(candidate))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// This is the list the IsMultidisk getter reads, so the result changes as ROMs are added or
    /// renamed.
    /// </summary>
    public List<DatRomEntry> Roms { get; set; } = [];
}

/// <summary>
/// The <c>&lt;header&gt;</c> element of a DAT. Empty for a DAT that carries no header.
/// </summary>
public sealed class DatHeader
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public string Homepage { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public NamingConvention Convention { get; set; }
    public string? SoftwareListFile { get; set; }

    /// <summary>Path of the file this header was read from.</summary>
    public string? SourceFile { get; set; }
}

/// <summary>
/// A file in a scanned folder that looked like a DAT but was not accepted.
/// </summary>
public sealed class DatFolderException(LocalizedMessage reason) : IOException(reason.Text ?? reason.Key)
{
    /// <summary>Localized parse failure reason when the loader rejected a file.</summary>
    public LocalizedMessage Reason { get; } = reason;
}
