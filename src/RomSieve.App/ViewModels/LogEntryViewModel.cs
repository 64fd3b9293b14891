/*
 * Builds display rows for log lines, with a normalized level tag and text stripped of a leading
 * tag. Rows made from a LocalizedMessage keep it as Source, so Retranslate can render them again
 * in a new language; rows made from plain strings are returned unchanged.
 */
using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

public sealed partial record LogEntryViewModel(string Level, string CleanMessage, string FormattedLine)
{
    /// <summary>The structured message this line was rendered from, for live retranslation.</summary>
    public LocalizedMessage? Source { get; init; }

    /// <summary>
    /// The formatted text passes through the string overload for normalization, and the source is
    /// attached afterwards with a with-expression.
    /// </summary>
    public static LogEntryViewModel Create(LogLevel level, LocalizedMessage message, ILocalizationService localization)
        => Create(level.ToTag(), localization.Format(message)) with { Source = message };

    /// <summary>
    /// Re-renders the line in the active language.
    /// </summary>
    public LogEntryViewModel Retranslate(ILocalizationService localization)
        => Source is null ? this : Create(Level, localization.Format(Source)) with { Source = Source };

    /// <summary>
    /// Matches one bracketed tag at the start, in any case, with surrounding whitespace: "  [warn]
    /// Disk missing" leaves "Disk missing".
    /// </summary>
    [GeneratedRegex(@"^\s*\[(OK|SKIP|UNMATCHED|PLANNED|INFO|WARN|WARNING|ERROR|ERREUR)\]\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LeadingLevelTagRegex();
    public string LevelTag => $"[{Level}]";
    public string SpacedCleanMessage => " " + CleanMessage;

    public static LogEntryViewModel Create(string level, string message)
    {
        // A null or blank level becomes INFO, and WARNING and ERREUR collapse to WARN and ERROR,
        // so "warning" yields "WARN".
        var normalized = string.IsNullOrWhiteSpace(level) ? "INFO" : level.Trim().ToUpperInvariant();
        normalized = normalized switch
        {
            "WARNING" => "WARN",
            "ERREUR" => "ERROR",
            _ => normalized
        };
        // Only the first leading tag is removed, and a null message becomes empty.
        var cleanMessage = LeadingLevelTagRegex().Replace(message ?? string.Empty, string.Empty);
        return new LogEntryViewModel(normalized, cleanMessage, $"[{normalized}] {cleanMessage}");
    }
}
