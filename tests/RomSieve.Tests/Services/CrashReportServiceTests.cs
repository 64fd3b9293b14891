/*
 * Tests that CrashReportService writes an exception report into a crashes directory beside the
 * config file, and that RunLogFile keeps every line written from many threads at once.
 */
using RomSieve.Core.Services;

namespace RomSieve.Tests.Services;

public class CrashReportServiceTests
{
    [Fact]
    public void A_thrown_exception_is_written_to_a_report_beside_the_config()
    {
        using var dir = new TempDir();
        var crashDirectory = CrashReportService.GetCrashDirectory(dir.File("config.json"));
        Assert.Equal(dir.File("crashes"), crashDirectory);

        string path;
        try
        {
            throw new InvalidOperationException("boom at sort");
        }
        catch (Exception ex)
        {
            path = new CrashReportService(crashDirectory).Write(ex);
        }

        Assert.Equal(crashDirectory, Path.GetDirectoryName(path));
        var report = File.ReadAllText(path);
        Assert.Contains("System.InvalidOperationException: boom at sort", report);
        Assert.Contains(nameof(A_thrown_exception_is_written_to_a_report_beside_the_config), report);
        Assert.Contains("RomSieve " + ProductVersion.Current, report);
        // The report must hold the exception type and message, the throwing method taken from the
        // stack trace, the product version and today's date.
        Assert.Contains(DateTimeOffset.Now.ToString("yyyy-MM-dd"), report);
    }

    [Fact]
    public void Run_log_lines_from_many_threads_all_reach_the_file()
    {
        using var dir = new TempDir();
        // The new directory does not exist beforehand.
        var path = RunLogFile.GetDefaultPath(dir.File("new/config.json"));
        var log = new RunLogFile(path);
        // Two hundred concurrent writes must yield exactly 200 whole lines, none lost or merged.
        Parallel.For(0, 200, i => log.WriteLine($"[INFO] line {i}"));
        var lines = File.ReadAllLines(path);
        Assert.Equal(200, lines.Length);
        Assert.All(lines, l => Assert.StartsWith("[INFO] line ", l));
    }
}
