// TEMPORARY (step 1): stands in for Core's PathOrganizerService.Variables, which another helper is
// writing. The lead deletes this file at merge.
namespace RomSieve.Core.Services;

/// <summary>Temporary stand-in: the pattern variables.</summary>
public static class PathOrganizerService
{
    /// <summary>The variables a pattern may hold.</summary>
    public static IReadOnlyList<string> Variables { get; } =
    [
        "{title}", "{publisher}", "{year}", "{system}", "{country}", "{language}", "{video}",
        "{version}", "{revision}", "{media}", "{extension}", "{filename}", "{name}", "{manufacturer}",
    ];
}
