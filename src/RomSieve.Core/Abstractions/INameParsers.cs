using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>Parses No-Intro and Redump names: <c>Title (Region) (En,Fr) (Rev 1) (Disc 1)</c>.</summary>
public interface INoIntroRedumpParser
{
    ParsedRomName Parse(string filename, string? filePath = null, long fileSize = 0);
}

/// <summary>Parses MAME descriptions such as <c>Title (World 910522, set 2)</c>, with year and manufacturer from the DAT.</summary>
public interface IMameDescriptionParser
{
    ParsedRomName Parse(DatGame game, string filename, string? filePath = null, long fileSize = 0);
}
