using System.Runtime.CompilerServices;
using Avalonia.Threading;
using RomSieve.App.Abstractions;
using RomSieve.App.ViewModels;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.App.Services;

/// <summary>
/// Writes a crash report for every exception nothing else caught. Before the window exists it also
/// writes to the fallback writer; once <see cref="AttachInterface"/> has run it shows a localized
/// error dialog and a log line instead.
/// </summary>
public sealed class CrashHandler(CrashReportService reports, TextWriter fallback)
{
    private Dispatcher? _dispatcher;
    private IDialogService? _dialogs;
    private ILocalizationService? _localization;
    private LogViewModel? _log;
    /// <summary>Exceptions already reported: Avalonia also faults the task of the dispatcher job that threw.</summary>
    private readonly ConditionalWeakTable<Exception, Exception> _reported = new();

    /// <summary>The process's handler, set by Program.Main.</summary>
    public static CrashHandler? Current { get; set; }

    /// <summary>Hooks unhandled exceptions of any thread and unobserved task exceptions.</summary>
    public void InstallProcessHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Report(e.ExceptionObject as Exception ?? new InvalidOperationException(Convert.ToString(e.ExceptionObject)));
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report(e.Exception);
            e.SetObserved();
        };
    }

    /// <summary>From now on, reports also reach the user: an error dialog and a log line.</summary>
    public void AttachInterface(Dispatcher dispatcher, IDialogService dialogs, ILocalizationService localization, LogViewModel log)
    {
        _dialogs = dialogs;
        _localization = localization;
        _log = log;
        _dispatcher = dispatcher;
        // An exception on the UI thread is reported and the window stays open.
        dispatcher.UnhandledException += (_, e) =>
        {
            Report(e.Exception);
            e.Handled = true;
        };
    }

    /// <summary>Writes the report and tells the user or the fallback writer; returns the report's path.</summary>
    internal string? Report(Exception exception)
    {
        // The same exception coming back unobserved inside its task gets no second report.
        if (exception is AggregateException aggregate && aggregate.InnerExceptions.All(e => _reported.TryGetValue(e, out _)))
            return null;
        _reported.AddOrUpdate(exception, exception);
        string? path = null;
        try
        {
            path = reports.Write(exception);
        }
        catch (Exception writeError)
        {
            fallback.WriteLine($"Crash report not written: {writeError.Message}");
        }

        if (_dispatcher is not { } dispatcher || _dialogs is null || _localization is null || _log is null)
        {
            fallback.WriteLine($"Unhandled exception: {exception}");
            if (path is not null) fallback.WriteLine($"Crash report: {path}");
            return path;
        }

        var localization = _localization;
        var dialogs = _dialogs;
        var log = _log;
        dispatcher.Post(() =>
        {
            log.Append(LogLevel.Error, LocalizedMessage.Create("crash.log_line", ("message", exception.Message), ("path", path ?? "-")));
            _ = dialogs.ShowErrorAsync(
                localization.Tr("crash.title"),
                localization.Tr("crash.message", ("message", exception.Message), ("path", path ?? "-")));
        });
        return path;
    }
}
