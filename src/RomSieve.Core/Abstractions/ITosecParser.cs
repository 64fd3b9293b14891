/*
 * Declares TOSEC filename parsing into ParsedRomName and title article restoration.
 */
namespace RomSieve.Core.Abstractions;

public interface ITosecParser
{
    string RestoreTitleArticles(string title);
    Models.ParsedRomName ParseTosecFilename(
        string filename, string? filePath = null, long fileSize = 0);
}
