/*
 * Enums for view-model state: preview row changes, dump-quality presets, indicator tones and five
 * ordered workflow steps.
 */
namespace RomSieve.App.ViewModels;

public enum PreviewRowChange
{
    None,
    Added,
    Modified,
}

public enum DumpQualityLevel
{
    All,
    NoBadDumps,
    VerifiedOnly,
    Custom,
}

public enum StepIndicatorTone
{
    None,
    Info,
    Warning,
}

public enum WorkflowStep
{
    Collection,
    Filters,
    Languages,
    Output,
    Results,
}
