using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

public sealed class OperationJournalService(string journalDirectory, IChecksumService checksums, ICrcCacheService cache) : IOperationJournalService
{
    public static string GetJournalDirectory(string configFilePath) => throw new NotImplementedException();

    public string BeginRun(string sourceDir, string destinationDir) => throw new NotImplementedException();
    public void Record(JournalOperationKind kind, string sourcePath, string targetPath) => throw new NotImplementedException();
    public Task EndRunAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
