namespace RomSieve.Core.Abstractions;

/// <summary>
/// currentVersion may be null, and the check can be cancelled through the token.
/// </summary>
public interface IUpdateCheckService
{
    /// <summary>
    /// Asks for the project's latest release.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdatesAsync(string? currentVersion = null, CancellationToken cancellationToken = default);
}
