using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Parses a name by the run's convention (Auto picks one from the name).</summary>
public sealed partial class RomNameParser(ITosecParser tosec, INoIntroRedumpParser noIntro, IMameDescriptionParser mame)
{
    // TOSEC's mandatory "(Year)(Publisher)": a date tag directly followed by another tag.
    [GeneratedRegex(@"\((?:1[89]|20)[\dx]{2}(?:-[\dx]{2}){0,2}\)\(")]
    private static partial Regex TosecShapeRegex();

    /// <summary>The run's convention; Auto takes the one the loaded DAT names, if any, else Parse picks one from the name.</summary>
    public static NamingConvention ConventionFor(SortConfig config, DatCatalog? catalog) =>
        config.NamingConvention == NamingConvention.Auto && catalog is not null ? catalog.Header.Convention : config.NamingConvention;

    /// <summary>The parsed name; a DAT game, when matched, gives MAME its description, year and manufacturer.</summary>
    public ParsedRomName Parse(string fileName, NamingConvention convention, DatGame? game = null, string? filePath = null, long fileSize = 0)
    {
        if (convention == NamingConvention.Auto)
            convention = TosecShapeRegex().IsMatch(fileName) ? NamingConvention.Tosec : NamingConvention.NoIntro;

        var parsed = convention switch
        {
            NamingConvention.Tosec => tosec.ParseTosecFilename(fileName, filePath, fileSize),
            NamingConvention.Mame or NamingConvention.MameSoftwareList when game is not null => mame.Parse(game, fileName, filePath, fileSize),
            // Redump, GoodTools and a MAME file no DAT game describes read as No-Intro names.
            _ => noIntro.Parse(fileName, filePath, fileSize),
        };
        parsed.Convention = convention;
        parsed.SetName ??= game?.Name;
        return parsed;
    }
}
