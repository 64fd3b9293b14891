using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Parses a name by the run's convention (Auto picks one from the name).</summary>
public sealed class RomNameParser(ITosecParser tosec, INoIntroRedumpParser noIntro, IMameDescriptionParser mame)
{
    /// <summary>The parsed name; a DAT game, when matched, gives MAME its description, year and manufacturer.</summary>
    public ParsedRomName Parse(string fileName, NamingConvention convention, DatGame? game = null, string? filePath = null, long fileSize = 0) =>
        throw new NotImplementedException();
}
