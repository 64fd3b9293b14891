namespace RomSieve.Core.Services;

/// <summary>
/// Naming and location rules for named configuration profiles. A profile is an ordinary RomSieve config file — the same
/// schema as <c>config.json</c> — so the config loader and migrations apply to it unchanged.
/// </summary>
public static class ConfigurationProfiles
{
    /// <summary>Subdirectory, next to the active config file, that holds the profile files.</summary>
    public const string DirectoryName = "profiles";

    public const string FileExtension = ".json";
    public const int MaxNameLength = 64;

    /// <summary>
    /// Path separators and characters Windows rejects in file names; blocking the separators also
    /// keeps a name from reaching outside the profiles folder.
    /// </summary>
    private static readonly char[] ForbiddenNameChars = new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>
    /// The full path is resolved first so a bare file name still yields a parent folder. Only a
    /// root path yields null, and the fallback then makes the result a relative "profiles".
    /// </summary>
    public static string GetDirectory(string configFilePath)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFilePath)) ?? string.Empty, DirectoryName);

    /// <summary>A profile name must be safe to use directly as a file name on every platform.</summary>
    public static bool IsValidName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > MaxNameLength) return false;
        // Rejects leading or trailing whitespace and dots, which Windows strips or mishandles in
        // file names.
        if (name.Trim() != name || name.StartsWith('.') || name.EndsWith('.')) return false;
        if (name.IndexOfAny(ForbiddenNameChars) >= 0 || name.Any(char.IsControl)) return false;
        return !IsReservedWindowsName(name);
    }

    /// <summary>Device names Windows refuses as file names regardless of extension; like the control-character rule above, enforced on every platform so names stay valid wherever the config gets copied.</summary>
    private static bool IsReservedWindowsName(string name)
    {
        var upper = name.ToUpperInvariant();
        if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL") return true;
        // Matches COM1–COM9 and LPT1–LPT9 ignoring case; other lengths, or a trailing 0, are not
        // reserved.
        return name.Length == 4 && (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && name[3] is >= '1' and <= '9';
    }

    /// <summary>Path an already-sanitized name maps to; throws for an invalid name so a caller that skipped validation fails loudly instead of writing elsewhere.</summary>
    public static string GetPath(string configFilePath, string name)
    {
        if (!IsValidName(name)) throw new ArgumentException($"Invalid profile name: '{name}'", nameof(name));
        return Path.Combine(GetDirectory(configFilePath), name + FileExtension);
    }

    /// <summary>Inverse of <see cref="GetPath"/> for a path inside the profiles folder; null when <paramref name="profilePath"/> is not a valid profile file.</summary>
    public static string? GetName(string profilePath)
    {
        // The extension check ignores case, so "Fast.JSON" maps to the name "Fast".
        if (!profilePath.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)) return null;
        var name = Path.GetFileNameWithoutExtension(profilePath);
        return IsValidName(name) ? name : null;
    }

    /// <summary>Names of the profiles next to <paramref name="configFilePath"/>, sorted case-insensitively; empty when the folder does not exist.</summary>
    public static IReadOnlyList<string> List(string configFilePath)
    {
        var directory = GetDirectory(configFilePath);
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        try
        {
            // Files whose names fail validation are dropped rather than listed.
            return Directory.EnumerateFiles(directory, "*" + FileExtension)
                .Select(GetName)
                .OfType<string>()
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder is treated the same as a missing one, giving an empty list.
            return Array.Empty<string>();
        }
    }
}
