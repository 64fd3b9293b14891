using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Parser for MAME category ini files (e.g. catver.ini), which map a ROM's base name to its
/// category plus genre and maturity flag, e.g. <c>1941=* Mature * / Shooter / Vertical</c>.
/// </summary>
public static class MameCategoryFile
{
    private const string MatureMark = "* Mature *";
    private const string ArcadeKind = "Arcade";
    private const string GenreSeparator = " / ";

    /// <summary>
    /// Reads a category file from disk.
    /// </summary>
    public static MameCategories Read(string path)
    {
        using StreamReader reader = new(path);
        return Parse(reader);
    }

    /// <summary>
    /// Parses category data from any text source. Both the legacy catver.ini layout
    /// (plain <c>[Category]</c> section, first entry per ROM wins) and the current MAME
    /// layout (<c>[ROOT_FOLDER]</c>, the ROM's own <c>[folder]</c> section, first section wins)
    /// are handled.
    /// </summary>
    public static MameCategories Parse(TextReader reader)
    {
        List<string> lines = [];
        while (reader.ReadLine() is { } rawLine)
        {
            lines.Add(rawLine.Trim());
        }

        // The layout is chosen once for the whole file: a single [Category] header anywhere
        // switches every line to legacy key=value parsing.
        bool legacy = lines.Any(line => string.Equals(line, "[Category]", StringComparison.OrdinalIgnoreCase));
        Dictionary<string, MameCategory> entries = new(StringComparer.OrdinalIgnoreCase);
        string? currentSection = null;

        foreach (string line in lines)
        {
            if (line.Length == 0 || line.StartsWith(';'))
            {
                continue;
            }

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line[1..^1].Trim();
                continue;
            }

            if (legacy)
            {
                int separator = line.IndexOf('=');
                // Lines outside [Category], or with no name before '=', are skipped; separator 0
                // would give an empty key.
                if (!string.Equals(currentSection, "Category", StringComparison.OrdinalIgnoreCase) || separator <= 0)
                {
                    continue;
                }

                MameCategory? category = ParseCategory(line[(separator + 1)..]);
                if (category is not null)
                {
                    // TryAdd keeps the first entry for a ROM, so a later duplicate key is ignored
                    // rather than overwriting it.
                    entries.TryAdd(line[..separator].Trim(), category);
                }

                continue;
            }

            if (currentSection is null || IsFolderSettings(currentSection))
            {
                continue;
            }

            MameCategory? parsed = ParseCategory(currentSection);
            if (parsed is not null)
            {
                // In the folder layout the whole line is the ROM name and the section header is
                // the category; TryAdd keeps the first section a ROM appears in.
                entries.TryAdd(line, parsed);
            }
        }

        // Once any entry is explicitly marked as arcade, entries without a kind prefix
        // count as non-arcade.
        if (entries.Values.Any(c => c.IsArcade is true))
        {
            // ToList snapshots the matches because assigning into the dictionary while enumerating
            // it would throw.
            foreach ((string key, MameCategory value) in entries.Where(kv => kv.Value.IsArcade is null).ToList())
            {
                entries[key] = value with { IsArcade = false };
            }
        }

        return new MameCategories(entries);
    }

    /// <summary>
    /// Parses a category value such as <c>* Mature * / Shooter / Vertical</c> or
    /// <c>Arcade: * Mature * / Shooter</c> into its components.
    /// </summary>
    public static MameCategory? ParseCategory(string text)
    {
        string remaining = text.Trim();
        bool isMature = remaining.Contains(MatureMark, StringComparison.OrdinalIgnoreCase);
        if (isMature)
        {
            // The mark is removed before the kind prefix is read, and the separator it leaves in
            // front is dropped below, so "Arcade: * Mature * / Shooter" yields main category "Shooter".
            remaining = remaining.Replace(MatureMark, string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        }

        bool? isArcade = null;
        int kindSeparator = remaining.IndexOf(':');
        int firstGenreSeparator = remaining.IndexOf(GenreSeparator, StringComparison.Ordinal);
        // The colon counts as a kind prefix only if it comes before the first " / ", so a colon
        // inside a genre such as "Shooter / Foo: Bar" stays part of the genre.
        if (kindSeparator > 0 && (firstGenreSeparator < 0 || kindSeparator < firstGenreSeparator))
        {
            isArcade = string.Equals(remaining[..kindSeparator].Trim(), ArcadeKind, StringComparison.OrdinalIgnoreCase);
            remaining = remaining[(kindSeparator + 1)..].Trim();
            firstGenreSeparator = remaining.IndexOf(GenreSeparator, StringComparison.Ordinal);
        }

        string mainCategory = (firstGenreSeparator < 0 ? remaining : remaining[..firstGenreSeparator]).TrimStart(' ', '/').Trim();
        string? genre = firstGenreSeparator < 0
            ? null
            : remaining[(firstGenreSeparator + GenreSeparator.Length)..].Trim();

        // Returns null when nothing but the mark or a prefix remains, e.g. "* Mature *" alone; a
        // genre left empty after trimming becomes null.
        return mainCategory.Length == 0
            ? null
            : new MameCategory(mainCategory, string.IsNullOrEmpty(genre) ? null : genre, isMature, isArcade);
    }

    internal static bool IsFolderSettings(string section) =>
        string.Equals(section, "FOLDER_SETTINGS", StringComparison.OrdinalIgnoreCase)
        || string.Equals(section, "ROOT_FOLDER", StringComparison.OrdinalIgnoreCase);
}
