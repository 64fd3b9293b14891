namespace RomSieve.Core.Services;

public sealed class CrashReportService(string crashDirectory)
{
    public static string GetCrashDirectory(string configFilePath) => throw new NotImplementedException();

    /// <summary>Writes a report for the exception and returns its path.</summary>
    public string Write(Exception exception) => throw new NotImplementedException();
}
