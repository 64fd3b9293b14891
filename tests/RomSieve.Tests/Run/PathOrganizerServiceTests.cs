/*
 * Checks how PathOrganizerService builds a destination path from a parsed name and a pattern. It
 * also covers checking patterns, sanitising path segments, naming M3U playlists, and resolving
 * clashes with files on disk or paths already claimed in the same run. The Articles class
 * implements ITosecParser with only RestoreTitleArticles, so any call to ParseTosecFilename would
 * fail the test. Tests that touch the disk use a temp folder that Dispose removes.
 */
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Run;

public sealed class PathOrganizerServiceTests : IDisposable
{
    /// <summary>Moves a trailing TOSEC article to the front, as the TOSEC parser does.</summary>
    private sealed class Articles : ITosecParser
    {
        /// <summary>
        /// Only a trailing ", The" is handled: title[..^5] drops those five characters, so "Amazing
        /// World, The" becomes "The Amazing World".
        /// </summary>
        public string RestoreTitleArticles(string title) => title.EndsWith(", The") ? "The " + title[..^5] : title;
        public ParsedRomName ParseTosecFilename(string filename, string? filePath = null, long fileSize = 0) => throw new NotSupportedException();
    }

    private readonly PathOrganizerService _paths = new(new Articles());
    private readonly string _dir = Directory.CreateTempSubdirectory("rs-paths-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Disk one of a two-disk set with two languages; the path tests build a fresh copy each time.
    /// </summary>
    private static ParsedRomName Disk1() => new()
    {
        FileName = "Amazing World, The (1991)(Acme)(Disk 1 of 2).adf", Title = "Amazing World, The", Publisher = "Acme",
        Date = "1991-05-02", Extension = ".adf", DiskNumber = 1, DiskTotal = 2, Languages = ["en", "fr"],
    };

    [Fact]
    public void BuildTargetPath_FillsVariablesAndHidesTheMultidiskSubfolder()
    {
        var config = new SortConfig { SourceDir = "s", DestinationDir = _dir, Pattern = "{publisher}/{year}/{title}/{language}/" };
        // Each variable fills its segment: the year comes from the date, the languages are
        // comma-joined and the title has its article restored. The multidisk set then gets a
        // folder named after the file name without its Disk tag and extension, and the given file
        // name goes inside it.
        var expected = Path.Combine(_dir, "Acme", "1991", "The Amazing World", "en,fr", "Amazing World, The (1991)(Acme)", "d.adf");
        Assert.Equal(expected, _paths.BuildTargetPath(Disk1(), "d.adf", config));

        // With playlists on and ParentHidden placement the set folder gets a leading dot, and with
        // RestoreArticles off the title keeps its trailing article.
        config.GenerateM3u = true;
        config.M3uPlacement = M3uPlacementMode.ParentHidden;
        config.RestoreArticles = false;
        Assert.EndsWith(Path.Combine("Amazing World, The", "en,fr", ".Amazing World, The (1991)(Acme)", "d.adf"), _paths.BuildTargetPath(Disk1(), "d.adf", config));
    }

    [Fact]
    public void BuildTargetRelativePath_DropsEmptySegmentsAndSanitizesValues()
    {
        var parsed = new ParsedRomName { FileName = "x.bin", Title = "Why?", Publisher = "AC/DC: Inc" };
        // {system} has no value, so its segment is dropped. The slash and colon in the publisher
        // and the question mark in the title each become a hyphen, and subfolderMultidisk adds
        // nothing for a single file.
        Assert.Equal(Path.Combine("AC-DC- Inc", "Why-"), _paths.BuildTargetRelativePath(parsed, "{publisher}/{system}/{title}", subfolderMultidisk: true));
        // {name} gives the file name without extension, and an unknown variable stays in the path
        // as written.
        Assert.Equal(Path.Combine("x", "{nope}"), _paths.BuildTargetRelativePath(parsed, "{name}/{nope}"));
    }

    /// <summary>
    /// Variable names match without regard to case, and an unknown name is reported once however
    /// often it appears. A stray, nested or unclosed brace marks the pattern unbalanced, and a
    /// pattern is valid only with neither problem.
    /// </summary>
    [Theory]
    [InlineData("{title}/{YEAR}/", "", false)]
    [InlineData("{title}/{foo}/{foo}", "foo", false)]
    [InlineData("{title/{year}", "", true)]
    [InlineData("title}/", "", true)]
    [InlineData("{title", "", true)]
    public void CheckPattern_ReportsUnknownVariablesAndBraces(string pattern, string unknown, bool unbalanced)
    {
        var check = _paths.CheckPattern(pattern);
        Assert.Equal(unknown, string.Join(",", check.UnknownVariables));
        Assert.Equal(unbalanced, check.HasUnbalancedBraces);
        Assert.Equal(unknown.Length == 0 && !unbalanced, check.IsValid);
    }

    /// <summary>
    /// Reserved characters become hyphens, and a device name gets an underscore prefix even with an
    /// extension. Trailing dots and spaces are trimmed, and a segment made only of dots becomes
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("a<b>c|d", "a-b-c-d")]
    [InlineData("CON", "_CON")]
    [InlineData("nul.txt", "_nul.txt")]
    [InlineData("dots... ", "dots")]
    [InlineData("..", "")]
    public void SanitizePathSegment_ReplacesAndTrims(string segment, string expected) =>
        Assert.Equal(expected, _paths.SanitizePathSegment(segment));

    /// <summary>
    /// A drive path gets \\?\ and a UNC path \\?\UNC\, a path already prefixed is kept, and a path
    /// with neither root comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData(@"C:\roms\a.adf", @"\\?\C:\roms\a.adf")]
    [InlineData(@"\\nas\share\a.adf", @"\\?\UNC\nas\share\a.adf")]
    [InlineData(@"\\?\C:\a", @"\\?\C:\a")]
    [InlineData("/home/u/a.adf", "/home/u/a.adf")]
    public void FormatWindowsExtendedPath_OnlyTouchesWindowsPaths(string path, string expected) =>
        Assert.Equal(expected, _paths.FormatWindowsExtendedPath(path));

    /// <summary>
    /// The directory, extension, Disk/Disc tag and media labels such as (Side A) are removed. "Game
    /// v1.1" has none of these, and its ".1" is not treated as an extension, so it only gains .m3u.
    /// </summary>
    [Theory]
    [InlineData("/x/Game (1991)(Pub)(Disk 1 of 2)(Side A).adf", "Game (1991)(Pub).m3u")]
    [InlineData("Game (Europe) (Disc 2).chd", "Game (Europe).m3u")]
    [InlineData("Game v1.1", "Game v1.1.m3u")]
    public void GenerateM3uFilename_DropsExtensionAndMediaLabels(string name, string expected) =>
        Assert.Equal(expected, _paths.GenerateM3uFilename(name));

    /// <summary>
    /// a.adf and "a (1).adf" both exist. Skip reports the clash and claims nothing, Overwrite
    /// claims the same path, and Rename passes over the taken number to claim "a (2).adf".
    /// </summary>
    [Theory]
    [InlineData(CollisionMode.Skip, "a.adf", true, false)]
    [InlineData(CollisionMode.Overwrite, "a.adf", true, true)]
    [InlineData(CollisionMode.Rename, "a (2).adf", true, true)]
    public void ResolveCollision_AgainstDisk(CollisionMode mode, string expectedName, bool collided, bool claimed)
    {
        File.WriteAllText(Path.Combine(_dir, "a.adf"), "x");
        File.WriteAllText(Path.Combine(_dir, "a (1).adf"), "x");
        var set = new HashSet<string>();
        var (path, hit) = _paths.ResolveCollision(Path.Combine(_dir, "a.adf"), mode, set);
        Assert.Equal(Path.Combine(_dir, expectedName), path);
        Assert.Equal(collided, hit);
        Assert.Equal(claimed, set.Contains(path));
    }

    [Fact]
    public void ResolveCollision_FreePathIsClaimedAndOverwriteNeverReplacesAClaimedPath()
    {
        var set = new HashSet<string>();
        var free = Path.Combine(_dir, "b.adf");
        // A free path is claimed even under Skip, so asking for it again counts as a clash.
        // Overwrite then renames rather than replacing a path this run already claimed.
        Assert.Equal((free, false), _paths.ResolveCollision(free, CollisionMode.Skip, set));
        Assert.Equal((Path.Combine(_dir, "b (1).adf"), true), _paths.ResolveCollision(free, CollisionMode.Overwrite, set));
    }

    [Fact]
    public void ResolveSetCollision_RenamesTheWholeSetTogether()
    {
        // Only "g 2.adf" exists, yet both members get the (1) suffix so the set keeps matching
        // names, and both new paths are claimed.
        File.WriteAllText(Path.Combine(_dir, "g 2.adf"), "x");
        var set = new HashSet<string>();
        var (paths, hit) = _paths.ResolveSetCollision([Path.Combine(_dir, "g 1.adf"), Path.Combine(_dir, "g 2.adf")], CollisionMode.Rename, set);
        Assert.True(hit);
        Assert.Equal([Path.Combine(_dir, "g 1 (1).adf"), Path.Combine(_dir, "g 2 (1).adf")], paths);
        Assert.Equal(2, set.Count);
    }
}
