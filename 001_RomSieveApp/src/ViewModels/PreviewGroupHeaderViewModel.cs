namespace RomSieve.App.ViewModels;

/// <summary>One game's header row in the preview table.</summary>
public sealed partial class PreviewGroupHeaderViewModel : PreviewRowViewModel
{
    /// <inheritdoc />
    public override bool IsGroupHeader => true;
}
