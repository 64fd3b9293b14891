using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RomSieve.App.ViewModels;

/// <summary>
/// The three step buttons: which step is shown, the working folder under the current one, and one
/// indicator (tone and text) on the step that needs attention.
/// </summary>
public sealed partial class NavigationViewModel : ViewModelBase
{
    private readonly MainViewModel _owner;

    /// <summary>Creates the navigation of <paramref name="owner"/>.</summary>
    public NavigationViewModel(MainViewModel owner) => _owner = owner;

    /// <summary>The shown step, one of <see cref="StepNames"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(HasSub1), nameof(HasSub2), nameof(HasSub3))]
    private string _currentStep = StepNames.Step1;

    /// <summary>The source folder's name, shown under the current step.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSub1), nameof(HasSub2), nameof(HasSub3))]
    private string _subWorkDir = string.Empty;

    /// <summary>Tone of the indicator (fills <c>Step*IndicatorBrush</c>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIndicatorOnStep1), nameof(IsIndicatorOnStep2), nameof(IsIndicatorOnStep3))]
    private StepIndicatorTone _indicatorTone;

    /// <summary>The step the indicator stands on, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIndicatorOnStep1), nameof(IsIndicatorOnStep2), nameof(IsIndicatorOnStep3))]
    private string? _indicatorStep;

    /// <summary>What the indicator says.</summary>
    [ObservableProperty]
    private string _indicatorText = string.Empty;

    /// <summary>Step 1 is shown.</summary>
    public bool IsStep1 => CurrentStep == StepNames.Step1;
    /// <summary>Step 2 is shown.</summary>
    public bool IsStep2 => CurrentStep == StepNames.Step2;
    /// <summary>Step 3 is shown.</summary>
    public bool IsStep3 => CurrentStep == StepNames.Step3;

    /// <summary>Step 1 shows the working folder.</summary>
    public bool HasSub1 => IsStep1 && SubWorkDir.Length > 0;
    /// <summary>Step 2 shows the working folder.</summary>
    public bool HasSub2 => IsStep2 && SubWorkDir.Length > 0;
    /// <summary>Step 3 shows the working folder.</summary>
    public bool HasSub3 => IsStep3 && SubWorkDir.Length > 0;

    /// <summary>Step 1 carries the indicator.</summary>
    public bool IsIndicatorOnStep1 => IsIndicatorOn(StepNames.Step1);
    /// <summary>Step 2 carries the indicator.</summary>
    public bool IsIndicatorOnStep2 => IsIndicatorOn(StepNames.Step2);
    /// <summary>Step 3 carries the indicator.</summary>
    public bool IsIndicatorOnStep3 => IsIndicatorOn(StepNames.Step3);

    private bool IsIndicatorOn(string step) => IndicatorStep == step && IndicatorTone != StepIndicatorTone.None;

    [RelayCommand]
    private void SelectStep(string? step)
    {
        if (step is StepNames.Step1 or StepNames.Step2 or StepNames.Step3)
        {
            CurrentStep = step;
            RefreshIndicators();
        }
    }

    /// <summary>Re-reads the folders and the run state (the window calls it when it is activated).</summary>
    public void RefreshIndicators()
    {
        var settings = _owner.Settings;
        var source = settings.SourceDir.Trim();
        SubWorkDir = source.Length == 0 ? string.Empty : Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
        // The first problem found wins: the source folder before the destination, folders before
        // a run going on out of sight.
        var (step, tone, key) =
            source.Length == 0 ? (StepNames.Step1, StepIndicatorTone.Warning, "nav.indicator_no_source")
            : !Directory.Exists(source) ? (StepNames.Step1, StepIndicatorTone.Warning, "nav.indicator_source_missing")
            : settings.DestinationDir.Trim().Length == 0 ? (StepNames.Step1, StepIndicatorTone.Info, "nav.indicator_no_destination")
            : _owner.Execution.IsRunning && !IsStep3 ? (StepNames.Step3, StepIndicatorTone.Info, "nav.indicator_running")
            : ((string?)null, StepIndicatorTone.None, (string?)null);
        IndicatorStep = step;
        IndicatorTone = tone;
        IndicatorText = key is null ? string.Empty : _owner.Localization.Tr(key);
    }
}
