/*
 * Tests ConfigurationService saving and loading a JSON settings dictionary, and ConfigSchema's
 * version handling. Loaded values are read back through ConfigDictionaryReader's typed TryGet
 * helpers. A missing or unparseable file loads as empty with no warning. A file stamped with a
 * newer config_version loads with a warning and then refuses to be overwritten.
 */
using System.Text.Json;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Services;

public class ConfigurationServiceTests
{
    private readonly ConfigurationService _service = new();

    [Fact]
    public async Task Settings_survive_a_save_and_load()
    {
        using var dir = new TempDir();
        var path = dir.File("sub/config.json");
        // The sub directory does not exist yet, so SaveAsync creates it; true means the write
        // succeeded.
        Assert.True(await _service.SaveAsync(path, new Dictionary<string, object?>
        {
            ["language"] = "fr", ["window_width"] = 1280, ["check_updates"] = true,
            ["recent_dats"] = new List<string> { "a.dat", "b.dat" }, ["nothing"] = null,
        }));

        var (data, warning) = await _service.LoadAsync(path);
        Assert.Null(warning);
        Assert.True(ConfigDictionaryReader.TryGetString(data, "language", out var language) && language == "fr");
        Assert.True(ConfigDictionaryReader.TryGetInt(data, "window_width", out var width) && width == 1280);
        Assert.True(ConfigDictionaryReader.TryGetBool(data, "check_updates", out var check) && check);
        Assert.True(ConfigDictionaryReader.TryGetStringList(data, "recent_dats", out var dats));
        Assert.Equal(["a.dat", "b.dat"], dats);
        // A key saved with a null value does not read back as a string.
        Assert.False(ConfigDictionaryReader.TryGetString(data, "nothing", out _));
        // The saved dictionary had no version key, yet the loaded data reports CurrentVersion.
        Assert.Equal(ConfigSchema.CurrentVersion, ConfigSchema.ReadVersion(data));
    }

    [Fact]
    public async Task A_missing_or_corrupt_file_reads_as_empty()
    {
        using var dir = new TempDir();
        Assert.Empty((await _service.LoadAsync(dir.File("none.json"))).Data);
        File.WriteAllText(dir.File("bad.json"), "{ not json");
        var (data, warning) = await _service.LoadAsync(dir.File("bad.json"));
        Assert.Empty(data);
        Assert.Null(warning);
    }

    [Fact]
    public async Task A_file_from_a_newer_version_is_read_with_a_warning_and_never_overwritten()
    {
        using var dir = new TempDir();
        var path = dir.File("config.json");
        var original = """{ "config_version": 99, "language": "en", "future_key": [1, 2] }""";
        File.WriteAllText(path, original);

        var (data, warning) = await _service.LoadAsync(path);
        Assert.Equal("config.newer_version", warning?.Key);
        // Warning args are name/value pairs, and the version appears as a boxed int 99.
        Assert.Contains(("version", (object?)99), warning!.Args);
        Assert.Equal(99, ConfigSchema.ReadVersion(data));
        Assert.True(ConfigDictionaryReader.TryGetString(data, "language", out var language) && language == "en");

        data["language"] = "fr";
        // Saving over a newer file is refused with false, and the file stays byte for byte as it
        // was, unknown future_key included.
        Assert.False(await _service.SaveAsync(path, data));
        Assert.Equal(original, File.ReadAllText(path));
    }

    [Fact]
    public void Default_path_is_under_the_XDG_config_dir()
    {
        if (OperatingSystem.IsWindows()) return;
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            // The variable is process-wide, so finally restores the previous value, even when that
            // value was unset.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", "/tmp/xdg");
            Assert.Equal("/tmp/xdg/RomSieve/config.json", _service.GetDefaultConfigPath());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }
}

public class ConfigSchemaTests
{
    [Theory]
    [InlineData(null, 1)]
    [InlineData(0, 1)]
    [InlineData(-4, 1)]
    [InlineData(3, 3)]
    public void Missing_or_invalid_versions_read_as_1(int? stored, int expected)
    {
        var data = new Dictionary<string, object?>();
        // Null leaves the key absent, while 0 and -4 are present but not positive; all three read
        // as version 1.
        if (stored is not null) data[ConfigSchema.VersionKey] = stored;
        Assert.Equal(expected, ConfigSchema.ReadVersion(data));
    }

    [Fact]
    public void Migrate_stamps_a_copy_and_passes_newer_files_through()
    {
        var unversioned = new Dictionary<string, object?> { ["a"] = 1 };
        // Migrate returns a new dictionary: the version stamp is on the result, and the input
        // stays without it.
        var migrated = ConfigSchema.Migrate(unversioned);
        Assert.Equal(ConfigSchema.CurrentVersion, migrated[ConfigSchema.VersionKey]);
        Assert.False(unversioned.ContainsKey(ConfigSchema.VersionKey));
        Assert.Null(ConfigSchema.DescribeNewerVersion(migrated, "c.json"));

        // The version is given as a JsonElement, as parsed JSON would hold it. ReadVersion reads
        // it as 7, Migrate keeps it, and it counts as newer than current.
        var newer = new Dictionary<string, object?> { [ConfigSchema.VersionKey] = JsonDocument.Parse("7").RootElement };
        Assert.Equal(7, ConfigSchema.ReadVersion(ConfigSchema.Migrate(newer)));
        Assert.True(ConfigSchema.IsNewerThanCurrent(newer));
    }
}
