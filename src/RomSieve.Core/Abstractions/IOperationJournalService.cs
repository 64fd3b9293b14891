using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>
/// Records every file operation of a real run in a journal file, and keeps the CRC cache in step
/// with moved files.
/// </summary>
public interface IOperationJournalService
{
    /// <summary>Starts a journal for a run and returns its path.</summary>
    string BeginRun(string sourceDir, string destinationDir);

    /// <summary>Records one operation (a Move also renames the CRC cache entry).</summary>
    void Record(JournalOperationKind kind, string sourcePath, string targetPath);

    /// <summary>Closes the journal and saves the CRC cache.</summary>
    Task EndRunAsync(CancellationToken cancellationToken = default);
}
