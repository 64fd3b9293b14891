using System.Text.Json;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Writes one JSON-lines journal per real run (a begin line, one line per operation, an end line)
/// and keeps the CRC cache in step with moved files.
/// </summary>
public sealed class OperationJournalService(string journalDirectory, IChecksumService checksums, ICrcCacheService cache) : IOperationJournalService
{
    private readonly Lock _gate = new();
    private StreamWriter? _writer;

    /// <summary>The "journal" folder beside the config file.</summary>
    public static string GetJournalDirectory(string configFilePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFilePath)) ?? string.Empty, "journal");

    /// <summary>Opens a new journal file named by the run's start time and returns its path.</summary>
    public string BeginRun(string sourceDir, string destinationDir)
    {
        lock (_gate)
        {
            _writer?.Dispose();
            Directory.CreateDirectory(journalDirectory);
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var path = Path.Combine(journalDirectory, $"journal-{stamp}.jsonl");
            for (var n = 1; File.Exists(path); n++) path = Path.Combine(journalDirectory, $"journal-{stamp}-{n}.jsonl");
            _writer = new StreamWriter(path) { AutoFlush = true };
            Write(new { run = "begin", time = DateTimeOffset.Now, source = Path.GetFullPath(sourceDir), destination = Path.GetFullPath(destinationDir) });
            return path;
        }
    }

    /// <summary>
    /// Writes one operation with the target's size and CRC32 (so an undo can tell a changed
    /// target), and renames the CRC cache entry of a moved file.
    /// </summary>
    public void Record(JournalOperationKind kind, string sourcePath, string targetPath)
    {
        lock (_gate)
        {
            if (_writer is null) throw new InvalidOperationException("No journal run is open.");
            if (kind == JournalOperationKind.Move) cache.Rename(sourcePath, targetPath);
            long? size = null;
            string? crc = null;
            if (kind is JournalOperationKind.Move or JournalOperationKind.Copy or JournalOperationKind.Extract or JournalOperationKind.HardLink
                && File.Exists(targetPath))
            {
                size = new FileInfo(targetPath).Length;
                // Record is synchronous by contract; the run seeds the cache, so this rarely hashes.
                crc = cache.Get(targetPath) ?? checksums.ComputeCrc32Async(targetPath).GetAwaiter().GetResult();
            }
            Write(new { op = kind.ToString(), source = sourcePath, target = targetPath, size, crc });
        }
    }

    /// <summary>Writes the end line, closes the file and saves the CRC cache.</summary>
    public async Task EndRunAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_writer is not null) Write(new { run = "end", time = DateTimeOffset.Now });
            _writer?.Dispose();
            _writer = null;
        }
        await cache.SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    private void Write(object line) => _writer!.WriteLine(JsonSerializer.Serialize(line));
}
