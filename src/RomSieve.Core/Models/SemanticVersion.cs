/*
 * Parses version strings such as "v1.2.3-beta.1+build" into a comparable value and orders versions
 * using prerelease rules. TryParse does all the splitting and range checks, and Parse, Clean and
 * IsNewer all go through it. Every equality and ordering operator goes through CompareTo, so these
 * two methods decide how the type behaves. Build metadata is stored but plays no part in
 * comparison, hashing or ToString.
 */
namespace RomSieve.Core.Models;

/// <summary>
/// A minimal semantic version parser and comparator.
/// </summary>
public readonly struct SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string? Prerelease { get; }
    public string? Build { get; }

    /// <summary>
    /// True for 0.0.0, which is also the struct's default value, so the version that a failed
    /// TryParse leaves behind reports IsDev.
    /// </summary>
    public bool IsDev => Major == 0 && Minor == 0 && Patch == 0;

    public SemanticVersion(int major, int minor = 0, int patch = 0, string? prerelease = null, string? build = null)
    {
        // Negative components are clamped to zero and blank tags become null, so a constructed
        // value never holds a negative number or an empty prerelease.
        Major = Math.Max(0, major);
        Minor = Math.Max(0, minor);
        Patch = Math.Max(0, patch);
        Prerelease = string.IsNullOrWhiteSpace(prerelease) ? null : prerelease.Trim();
        Build = string.IsNullOrWhiteSpace(build) ? null : build.Trim();
    }

    public static bool TryParse(string? input, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string value = input.Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            value = value[1..].Trim();
        }

        // Build metadata is split off before the prerelease, so a hyphen inside it, as in
        // "1.0+sha-1", stays in Build and does not start a prerelease.
        string? build = null;
        int plusIdx = value.IndexOf('+', StringComparison.Ordinal);
        if (plusIdx >= 0)
        {
            build = value[(plusIdx + 1)..];
            value = value[..plusIdx];
        }

        string? prerelease = null;
        int hyphenIdx = value.IndexOf('-', StringComparison.Ordinal);
        if (hyphenIdx >= 0)
        {
            prerelease = value[(hyphenIdx + 1)..];
            value = value[..hyphenIdx];
        }

        // Leading or trailing dots would produce an empty component. Empty inner components such
        // as "1..2" are rejected by int.TryParse below.
        if (value.StartsWith('.') || value.EndsWith('.')) return false;

        string[] parts = value.Split('.');
        if (parts.Length == 0 || parts.Length > 4) return false;

        if (!int.TryParse(parts[0], out int major) || major < 0) return false;

        // Missing minor and patch parts stay zero, so "v2" parses to 2.0.0.
        int minor = 0;
        if (parts.Length > 1)
        {
            if (!int.TryParse(parts[1], out minor) || minor < 0) return false;
        }

        int patch = 0;
        if (parts.Length > 2)
        {
            if (!int.TryParse(parts[2], out patch) || patch < 0) return false;
        }

        version = new SemanticVersion(major, minor, patch, prerelease, build);
        return true;
    }

    public static SemanticVersion Parse(string? input)
    {
        if (TryParse(input, out var v)) return v;
        throw new FormatException($"Invalid semantic version format: '{input}'");
    }

    /// <summary>
    /// Cleans up a version input or tag, stripping leading 'v'.
    /// Returns the cleaned input if it cannot be parsed as a valid SemanticVersion.
    /// </summary>
    public static string Clean(string? versionOrTag)
    {
        // A parseable input is returned in canonical form, so "v1.2" becomes "1.2.0" and build
        // metadata is dropped. Otherwise only a leading v is removed, so "vNext" becomes "Next".
        if (TryParse(versionOrTag, out var v)) return v.ToString();
        string value = versionOrTag?.Trim() ?? string.Empty;
        return value.StartsWith('v') || value.StartsWith('V') ? value[1..] : value;
    }

    public static bool IsNewer(string? candidate, string? baseline)
    {
        // An unparseable candidate is never newer, while any parseable candidate counts as newer
        // than an unparseable baseline.
        if (!TryParse(candidate, out var c)) return false;
        if (!TryParse(baseline, out var b)) return true;
        return c.CompareTo(b) > 0;
    }

    public int CompareTo(SemanticVersion other)
    {
        int c = Major.CompareTo(other.Major);
        if (c != 0) return c;

        c = Minor.CompareTo(other.Minor);
        if (c != 0) return c;

        c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;

        // Stable version > Prerelease version
        if (Prerelease == null && other.Prerelease != null) return 1;
        if (Prerelease != null && other.Prerelease == null) return -1;
        // Two stable versions with equal numbers are equal. The tags are compared only when both
        // versions carry a prerelease.
        if (Prerelease == null && other.Prerelease == null) return 0;

        return ComparePrerelease(Prerelease!, other.Prerelease!);
    }

    private static int ComparePrerelease(string a, string b)
    {
        // Tags are compared part by part: numeric parts as numbers, text parts case-insensitively,
        // and a numeric part sorts below a text part. For example, "alpha.2" < "alpha.10" because
        // 2 < 10, and "alpha" < "alpha.1" because an equal prefix falls back to the part count.
        string[] partsA = a.Split('.');
        string[] partsB = b.Split('.');

        int len = Math.Min(partsA.Length, partsB.Length);
        for (int i = 0; i < len; i++)
        {
            string pA = partsA[i];
            string pB = partsB[i];

            bool isNumberA = int.TryParse(pA, out int numA);
            bool isNumberB = int.TryParse(pB, out int numB);

            if (isNumberA && isNumberB)
            {
                int cmp = numA.CompareTo(numB);
                if (cmp != 0) return cmp;
            }
            else if (isNumberA && !isNumberB)
            {
                return -1;
            }
            else if (!isNumberA && isNumberB)
            {
                return 1;
            }
            else
            {
                int cmp = string.Compare(pA, pB, StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp;
            }
        }

        return partsA.Length.CompareTo(partsB.Length);
    }

    /// <summary>
    /// Equality follows CompareTo, so Build is ignored and prerelease text is compared
    /// case-insensitively. The hash lower-cases the prerelease to match this.
    /// </summary>
    public bool Equals(SemanticVersion other) => CompareTo(other) == 0;
    public override bool Equals(object? obj) => obj is SemanticVersion v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, Prerelease?.ToLowerInvariant());
    public override string ToString()
    {
        // Build metadata is never written, so the output parses back through TryParse without it.
        string s = $"{Major}.{Minor}.{Patch}";
        if (!string.IsNullOrEmpty(Prerelease)) s += $"-{Prerelease}";
        return s;
    }
    public static bool operator ==(SemanticVersion left, SemanticVersion right) => left.Equals(right);
    public static bool operator !=(SemanticVersion left, SemanticVersion right) => !left.Equals(right);
    public static bool operator <(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) < 0;
    public static bool operator <=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) > 0;
    public static bool operator >=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) >= 0;
}
