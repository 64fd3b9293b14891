using System.Text;

namespace RomSieve.Core.Models;

/// <summary>Text forms of the Core enums: log tags and snake_case config strings.</summary>
public static class EnumExtensions
{
    /// <summary>The log line tag: OK, SKIP, UNMATCHED, INFO, WARN, ERROR or PLANNED.</summary>
    public static string ToTag(this LogLevel level) => level.ToString().ToUpperInvariant();

    /// <summary>The criterion's snake_case config string ("complete_multidisk_set").</summary>
    public static string ToConfigString(this TiebreakCriterion criterion) => SnakeCase(criterion.ToString());

    /// <summary>The convention's snake_case config string ("no_intro", "mame_software_list").</summary>
    public static string ToConfigString(this NamingConvention convention) => SnakeCase(convention.ToString());

    /// <summary>
    /// True for the conventions filtered by the No-Intro section (No-Intro, Redump, MAME, software
    /// lists); TOSEC and GoodTools names carry TOSEC-style flags, and Auto decides per name.
    /// </summary>
    public static bool UsesNoIntroSettings(this NamingConvention convention) =>
        convention is NamingConvention.NoIntro or NamingConvention.Redump
            or NamingConvention.Mame or NamingConvention.MameSoftwareList;

    private static string SnakeCase(string name)
    {
        var sb = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]))
                sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }
}
