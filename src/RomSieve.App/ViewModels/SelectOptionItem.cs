using CommunityToolkit.Mvvm.ComponentModel;

namespace RomSieve.App.ViewModels;

/// <summary>
/// An item in a selection list with a typed value and display label.
/// </summary>
public sealed partial class SelectOptionItem<T> : ObservableObject
{
    /// <summary>
    /// Gets the underlying value of this option.
    /// </summary>
    public T Value { get; }

    /// <summary>
    /// The localized display label for this option.
    /// </summary>
    [ObservableProperty]
    private string _label;

    /// <summary>Whether the option is kept (the option check box of the MAME lists).</summary>
    [ObservableProperty]
    private bool _isKept;

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectOptionItem{T}"/> class.
    /// </summary>
    /// <param name="value">The underlying value.</param>
    /// <param name="label">The display label.</param>
    public SelectOptionItem(T value, string label)
    {
        Value = value;
        // Assigns the field directly, so no PropertyChanged is raised during construction.
        _label = label;
    }

    /// <summary>
    /// Returns the display label as the string representation.
    /// </summary>
    public override string ToString() => Label;
}
