using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>A published release, as the releases API describes it.</summary>
public sealed record UpdateInfo(
    string TagName,
    string Version,
    string HtmlUrl,
    string? Name,
    string? Body,
    DateTimeOffset? PublishedAt,
    bool Prerelease);

/// <summary>Outcome of one update check: newer release, up to date, or failed with a reason.</summary>
public sealed record UpdateCheckResult(string CurrentVersion, bool IsUpdateAvailable, UpdateInfo? LatestRelease, LocalizedMessage? Error)
{
    public static UpdateCheckResult Available(string currentVersion, UpdateInfo release) => new(currentVersion, true, release, null);

    public static UpdateCheckResult UpToDate(string currentVersion, UpdateInfo release) => new(currentVersion, false, release, null);

    public static UpdateCheckResult Failed(string currentVersion, LocalizedMessage error) => new(currentVersion, false, null, error);
}
