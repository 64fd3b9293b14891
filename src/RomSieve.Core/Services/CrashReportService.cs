using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace RomSieve.Core.Services;

/// <summary>Writes crash reports into the <c>crashes</c> folder beside config.json.</summary>
public sealed class CrashReportService(string crashDirectory)
{
    /// <summary>The folder reports go to: <c>crashes</c> beside the config file.</summary>
    public static string GetCrashDirectory(string configFilePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFilePath)) ?? string.Empty, "crashes");

    /// <summary>Writes a report for the exception and returns its path.</summary>
    public string Write(Exception exception)
    {
        var now = DateTimeOffset.Now;
        Directory.CreateDirectory(crashDirectory);
        // Milliseconds and a short random tail keep two crashes in the same second apart.
        var path = Path.Combine(crashDirectory,
            $"crash-{now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)}-{Guid.NewGuid().ToString("N")[..6]}.txt");
        var report = new StringBuilder()
            .AppendLine($"RomSieve {ProductVersion.Current}")
            .AppendLine($"Time: {now.ToString("O", CultureInfo.InvariantCulture)}")
            .AppendLine($"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})")
            .AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}")
            .AppendLine()
            .AppendLine(exception.ToString());
        File.WriteAllText(path, report.ToString(), new UTF8Encoding(false));
        return path;
    }
}
