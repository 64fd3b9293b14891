namespace RomSieve.Core.Models;

/// <summary>
/// Configuration for the sorting pipeline.
/// </summary>
public sealed class SortConfig
{
    public required string SourceDir { get; set; }
    public required string DestinationDir { get; set; }
    /// <summary>
    /// Defaults to scanning subfolders of SourceDir.
    /// </summary>
    public bool Recursive { get; set; } = true;

    /// <summary>
    /// Whether zip members are scanned one by one; off, a zip is one file.
    /// </summary>
    public bool ScanArchives { get; set; } = true;

    /// <summary>
    /// File transfer mode.
    /// </summary>
    public TransferMode TransferMode { get; set; }

    /// <summary>
    /// Collision resolution behaviour when destination files already exist.
    /// </summary>
    public CollisionMode CollisionMode { get; set; } = CollisionMode.Rename;

    /// <summary>
    /// Whether to generate .m3u playlists for multi-disk sets.
    /// </summary>
    public bool GenerateM3u { get; set; }

    /// <summary>
    /// M3U file placement mode.
    /// </summary>
    public M3uPlacementMode M3uPlacement { get; set; }

    /// <summary>
    /// Whether to delete files in the destination directory that are not part of this run.
    /// </summary>
    public bool PurgeDestination { get; set; }

    /// <summary>
    /// Whether to copy matched files into the destination without deleting other files.
    /// </summary>
    public bool AppendToDestination { get; set; }

    /// <summary>
    /// Path to the .dat metadata file.
    /// </summary>
    public string? DatFile { get; set; }

    /// <summary>
    /// Path to the directory containing CHD files.
    /// </summary>
    public string? ChdDir { get; set; }

    /// <summary>
    /// Path to a MAME <c>catver.ini</c> file.
    /// </summary>
    public string? MameCategoryFile { get; set; }

    /// <summary>
    /// Path to a MAME rating file.
    /// </summary>
    public string? MameRatingFile { get; set; }

    /// <summary>
    /// The naming convention / pattern to apply to organize outputs.
    /// </summary>
    public NamingConvention NamingConvention { get; set; }

    /// <summary>
    /// The output layout pattern.
    /// </summary>
    public string Pattern { get; set; } = SortSettings.DefaultPattern;

    /// <summary>
    /// Whether to restore leading articles in game titles (e.g., "Amazing World, The" -> "The Amazing World").
    /// </summary>
    public bool RestoreArticles { get; set; } = true;

    /// <summary>
    /// Whether to subfolder multi-disk sets.
    /// </summary>
    public bool SubfolderMultidisk { get; set; } = true;

    /// <summary>
    /// Post-parse filtering settings.
    /// </summary>
    public FilterConfig Filters { get; set; } = new();

    /// <summary>
    /// Whether to run verification checks.
    /// </summary>
    public bool VerifyCopies { get; set; } = false;

    /// <summary>
    /// Whether the hashing stage should also compute SHA1 hashes.
    /// </summary>
    public bool VerifySha1 { get; set; }

    /// <summary>
    /// Whether to check that each archive's internal contents match the archive's filename.
    /// </summary>
    public bool VerifyArchiveContents { get; set; }

    /// <summary>
    /// Whether the MAME convention matches CHDs by filename against MAME <c>&lt;disk&gt;</c> names.
    /// </summary>
    public bool MatchChdByName { get; set; } = false;

    /// <summary>
    /// Whether to isolate unmatched files in a separate "unmatched" sub-directory in the destination.
    /// </summary>
    public bool IsolateUnmatched { get; set; } = true;

    /// <summary>
    /// Hashing parallelism value that scales the worker count with the machine.
    /// </summary>
    public const int AutoHashingParallelism = 0;
    /// <summary>
    /// Defaults to one worker. Set it to AutoHashingParallelism (0) to scale with the machine.
    /// </summary>
    public int HashingParallelism { get; set; } = 1;
}
