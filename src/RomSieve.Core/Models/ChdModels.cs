namespace RomSieve.Core.Models;

/// <summary>
/// Metadata read from a CHD file's header and metadata table.
/// </summary>
public sealed record ChdInfo(
    int Version,
    long LogicalBytes,
    string? Sha1,
    string? RawSha1,
    string? ParentSha1,
    ChdMediaKind MediaKind,
    IReadOnlyList<ChdTrack> Tracks)
{
    /// <summary>True when this CHD has a parent (delta-compressed against another CHD).</summary>
    public bool IsDifferential => ParentSha1 is not null;
}

/// <summary>
/// One track of a CHD image; Type is kept as the raw string read from the metadata.
/// </summary>
public sealed record ChdTrack(int Number, string Type, int Frames);
