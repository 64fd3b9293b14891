using System.Text;

namespace RomSieve.Core.Services;

/// <summary>The session log: each log line appended to a file beside config.json, so it survives a crash.</summary>
public sealed class RunLogFile(string path)
{
    private readonly object _lock = new();

    /// <summary>The session log's path: <c>session.log</c> beside the config file.</summary>
    public static string GetDefaultPath(string configFilePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configFilePath)) ?? string.Empty, "session.log");

    /// <summary>Appends one line, creating the folder and file when needed; safe from any thread.</summary>
    public void WriteLine(string line)
    {
        lock (_lock)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }
}
