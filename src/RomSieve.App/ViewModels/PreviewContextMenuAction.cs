using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace RomSieve.App.ViewModels;

/// <summary>
/// One entry of the Preview panel's context menu: a key, the shown text and
/// the action to run.
/// </summary>
public sealed record PreviewContextMenuAction(string Name, string Text, Action Trigger)
{
    /// <summary>The menu item's command: runs <see cref="Trigger"/>.</summary>
    public ICommand Command { get; } = new RelayCommand(Trigger);
}
