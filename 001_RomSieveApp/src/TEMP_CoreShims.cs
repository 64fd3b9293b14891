// TEMPORARY: stand-ins for Core members another helper writes; the lead deletes this file at merge.
namespace RomSieve.Core.Models;

internal static class TempCoreShims
{
    public static string ToTag(this LogLevel level) => level.ToString().ToUpperInvariant();
    public static string ToConfigString(this TiebreakCriterion c) => c.ToString().ToLowerInvariant();
    public static string ToConfigString(this NamingConvention c) => c.ToString().ToLowerInvariant();
    public static bool UsesNoIntroSettings(this NamingConvention c) => c is not (NamingConvention.Tosec or NamingConvention.Auto);
}

/// <summary>TEMPORARY stand-in.</summary>
public sealed class MameDatSummary
{
    public bool KeepsNoMechanicalMachine(MameDriverStatuses statuses, bool keepPlayable) => false;
}
