/*
 * Gives each test its own fresh temporary folder, which is removed with all its contents on
 * disposal.
 */
namespace RomSieve.Tests.Services;

/// <summary>A scratch folder deleted with the test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("romsieve-tests-").FullName;

    /// <summary>
    /// Only builds a path inside the folder; no file is created on disk.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
