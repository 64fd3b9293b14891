using System.Collections.Concurrent;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

/// <summary>The runs: the preview's dry run (step 2) and the real run of step 3, with progress, log and stats.</summary>
public sealed partial class ExecutionViewModel : ViewModelBase
{
    /// <summary>How often the progress, the log and the table take in what the run reported.</summary>
    private static readonly TimeSpan DrainInterval = TimeSpan.FromMilliseconds(100);

    private readonly MainViewModel _owner;
    private CancellationTokenSource? _cancellation;
    private Task _idle = Task.CompletedTask;
    // What the shown texts were made from, so that a language switch writes them again.
    private ProcessStats? _stats;
    private SortProgress? _progress;
    private LocalizedMessage? _stopReason;

    /// <summary>Creates the run of <paramref name="owner"/>.</summary>
    public ExecutionViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>A run is going on.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewCommand), nameof(ExecuteCommand), nameof(StopCommand))]
    private bool _isRunning;

    /// <summary>The run is writing into the destination.</summary>
    [ObservableProperty]
    private bool _isWritingToDisk;

    /// <summary>Progress in percent.</summary>
    [ObservableProperty]
    private double _progressValue;

    /// <summary>No total is known yet (scanning).</summary>
    [ObservableProperty]
    private bool _isProgressIndeterminate;

    /// <summary>The current phase and count.</summary>
    [ObservableProperty]
    private string _progressText = string.Empty;

    /// <summary>Time left, empty when unknown.</summary>
    [ObservableProperty]
    private string _etaText = string.Empty;

    /// <summary>The counts of the last run (or of the preview after a pin).</summary>
    [ObservableProperty]
    private string _statsText = string.Empty;

    /// <summary>Why the last run stopped early, empty when it did not.</summary>
    [ObservableProperty]
    private string _stopReasonText = string.Empty;

    private bool CanRun => !IsRunning;

    /// <summary>Asks the run to stop.</summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    public void Stop() => _cancellation?.Cancel();

    /// <summary>
    /// Whether closing now is fine: asks when <paramref name="ask"/>. A yes stops the run, which
    /// ends once the file being written is done (<see cref="WhenIdleAsync"/>).
    /// </summary>
    public async Task<bool> ConfirmCloseWhileWritingAsync(bool ask)
    {
        var close = !ask || await _owner.Dialogs.ShowConfirmationAsync(
            _owner.Localization.Tr("execute.close_while_writing_title"),
            _owner.Localization.Tr("execute.close_while_writing_message"));
        if (close)
        {
            Stop();
        }
        return close;
    }

    /// <summary>Completes once the run has stopped.</summary>
    public Task WhenIdleAsync() => _idle;

    /// <summary>The preview: a dry run that fills the table.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task PreviewAsync() => RunAsync(true, null);

    /// <summary>The real run into the destination.</summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task ExecuteAsync() => RunAsync(false, null);

    /// <summary>Shows a run's counts.</summary>
    public void ShowStats(ProcessStats stats)
    {
        _stats = stats;
        StatsText = _owner.Localization.Tr("execute.stats",
            ("valid", stats.ValidCount), ("excluded", stats.ExcludedCount), ("not_selected", stats.NotSelectedCount),
            ("unmatched", stats.UnmatchedCount), ("duplicates", stats.DuplicateCount), ("errors", stats.ErrorCount),
            ("processed", stats.ProcessedCount), ("size", FormatSize(stats.ProcessedBytes)));
    }

    /// <summary>Writes the counts, the progress line and the stop reason again in the current language.</summary>
    public void RefreshTranslations()
    {
        if (_stats is { } stats)
            ShowStats(stats);
        // A running run shows its progress again at its next report.
        if (_progress is { } progress && !IsRunning)
        {
            ShowProgress(progress);
            IsProgressIndeterminate = false;
        }
        if (_stopReason is { } reason)
            StopReasonText = _owner.Localization.Format(reason);
    }

    /// <summary>A byte count in B, KB, MB, GB or TB.</summary>
    internal static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++)
        {
            value /= 1024;
        }
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }

    /// <summary>
    /// Runs the sort over a snapshot of the settings, off the UI thread; every 100 ms the progress,
    /// the log (one batch) and, in a real run, the table take in what it reported. Then the table
    /// shows the result. Returns null when a run was already going or the run failed.
    /// </summary>
    internal async Task<SortExecutionResult?> RunAsync(bool isDryRun, SortSelection? selection)
    {
        if (IsRunning)
        {
            return null;
        }

        var config = _owner.BuildSortConfig();
        using var cancellation = new CancellationTokenSource();
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _cancellation = cancellation;
        _idle = idle.Task;
        IsRunning = true;
        IsWritingToDisk = !isDryRun;
        ProgressValue = 0;
        IsProgressIndeterminate = true;
        ProgressText = EtaText = StopReasonText = string.Empty;
        _progress = null;
        _stopReason = null;
        _owner.Navigation.RefreshIndicators();

        var logs = new ConcurrentQueue<LogMessage>();
        var items = new ConcurrentQueue<ProcessItem>();
        SortProgress? latest = null;
        void Drain()
        {
            var batch = new List<LogMessage>();
            while (logs.TryDequeue(out var message))
            {
                batch.Add(message);
            }
            _owner.Log.AppendBatch(batch);
            while (items.TryDequeue(out var item))
            {
                _owner.PreviewTable.Update(item, config);
            }
            if (Volatile.Read(ref latest) is { } progress)
            {
                ShowProgress(progress);
            }
        }

        try
        {
            var run = Task.Run(() => _owner.SortProcessor.ExecuteAsync(config, isDryRun,
                new Sink<SortProgress>(p => Volatile.Write(ref latest, p)), new Sink<LogMessage>(logs.Enqueue),
                isDryRun ? null : new Sink<ProcessItem>(items.Enqueue), cancellation.Token, selection));
            while (!run.IsCompleted)
            {
                await Task.WhenAny(run, Task.Delay(DrainInterval));
                Drain();
            }

            var result = await run;
            Drain();
            _owner.PreviewTable.Load(result, config, keepPins: isDryRun);
            if (isDryRun)
                _owner.Tiebreaks.ShowDecidedCounts(result.Items);
            _stopReason = result.StopReason;
            StopReasonText = _stopReason is { } reason ? _owner.Localization.Format(reason) : string.Empty;
            return result;
        }
        catch (Exception ex)
        {
            Drain();
            _owner.Log.Append(LogLevel.Error, LocalizedMessage.Verbatim(ex.Message));
            StopReasonText = ex.Message;
            return null;
        }
        finally
        {
            _cancellation = null;
            IsRunning = false;
            IsWritingToDisk = false;
            IsProgressIndeterminate = false;
            idle.SetResult();
            _owner.Navigation.RefreshIndicators();
        }
    }

    private void ShowProgress(SortProgress progress)
    {
        _progress = progress;
        IsProgressIndeterminate = progress.TotalCount == 0 && progress.TotalBytes == 0;
        ProgressValue = progress.TotalBytes > 0 ? 100.0 * progress.ProcessedBytes / progress.TotalBytes
            : progress.TotalCount > 0 ? 100.0 * progress.ProcessedCount / progress.TotalCount : 0;
        var phase = _owner.Localization.Format(progress.Message);
        ProgressText = progress.TotalCount > 0 ? $"{phase} {progress.ProcessedCount}/{progress.TotalCount}" : phase;
        EtaText = progress.EtaSeconds > 0
            ? _owner.Localization.Tr("execute.eta", ("time", TimeSpan.FromSeconds(Math.Round(progress.EtaSeconds)).ToString(@"h\:mm\:ss")))
            : string.Empty;
    }

    /// <summary>Takes each report on the run's own thread, unlike Progress&lt;T&gt;, which posts.</summary>
    private sealed class Sink<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
