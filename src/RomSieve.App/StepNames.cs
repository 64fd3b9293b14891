namespace RomSieve.App;

/// <summary>The three steps of the window, as the step buttons pass them to SelectStepCommand.</summary>
public static class StepNames
{
    /// <summary>Folders, pattern, options, filters, priorities and tie-breaks.</summary>
    public const string Step1 = "step1";

    /// <summary>The preview table.</summary>
    public const string Step2 = "step2";

    /// <summary>The real run.</summary>
    public const string Step3 = "step3";
}
