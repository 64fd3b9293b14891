/*
 * Declares path building for sorted ROMs: target relative paths from a ProcessItem or a
 * ParsedRomName under a naming pattern, full target paths from a SortConfig, pattern checks,
 * segment sanitizing and M3U naming. Collision resolution takes a caller-owned ISet of claimed
 * paths, so one set can be shared across calls, and the set variant reports one WasCollision flag
 * for the whole list.
 */
using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

public interface IPathOrganizerService
{
    string SanitizePathSegment(string segment, string replacement = "-");
    string FormatWindowsExtendedPath(string path);
    string BuildTargetRelativePath(
        ProcessItem item,
        string pattern,
        bool restoreArticles = true,
        bool subfolderMultidisk = true,
        bool hiddenSubfolder = false);
    string BuildTargetRelativePath(
        ParsedRomName parsed,
        string pattern,
        bool restoreArticles = true,
        bool subfolderMultidisk = true,
        bool hiddenSubfolder = false,
        bool? isMultiMediaOverride = null);
    /// <summary>
    /// Takes its options from a SortConfig instead of the separate boolean parameters the
    /// relative-path overloads use.
    /// </summary>
    string BuildTargetPath(
        ParsedRomName parsed,
        string fileName,
        SortConfig config,
        bool? isMultiMediaOverride = null);
    PatternCheck CheckPattern(string pattern);
    string GenerateM3uFilename(string filenameOrStem);
    (string Path, bool WasCollision) ResolveCollision(
        string candidatePath,
        CollisionMode collisionMode,
        ISet<string> claimedPaths);
    (IReadOnlyList<string> Paths, bool WasCollision) ResolveSetCollision(
        IReadOnlyList<string> candidatePaths,
        CollisionMode collisionMode,
        ISet<string> claimedPaths);
}
