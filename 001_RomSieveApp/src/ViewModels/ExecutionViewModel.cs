using CommunityToolkit.Mvvm.ComponentModel;

namespace RomSieve.App.ViewModels;

/// <summary>The real run of step 3.</summary>
public sealed partial class ExecutionViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;

    /// <summary>Creates the run of <paramref name="owner"/>.</summary>
    public ExecutionViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>A run is going on.</summary>
    [ObservableProperty]
    private bool _isRunning;

    /// <summary>The run is writing into the destination.</summary>
    [ObservableProperty]
    private bool _isWritingToDisk;

    /// <summary>Asks the run to stop.</summary>
    public void Stop()
    {
    }

    /// <summary>Whether closing now is fine: asks when <paramref name="ask"/>.</summary>
    public async Task<bool> ConfirmCloseWhileWritingAsync(bool ask) =>
        !ask || await _owner.Dialogs.ShowConfirmationAsync(
            _owner.Localization.Tr("execute.close_while_writing_title"),
            _owner.Localization.Tr("execute.close_while_writing_message"));

    /// <summary>Completes once the run has stopped.</summary>
    public Task WhenIdleAsync() => Task.CompletedTask;
}
