using CommunityToolkit.Mvvm.ComponentModel;
using RomSieve.App.Abstractions;

namespace RomSieve.App.ViewModels;

/// <summary>
/// Base class for all ViewModels.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ViewModelBase"/> class.
    /// </summary>
    protected ViewModelBase()
    {
    }
}
