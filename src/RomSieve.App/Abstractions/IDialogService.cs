/*
 * Abstracts every user-facing dialog behind async calls: pickers hand back a nullable path,
 * message boxes only await dismissal, and confirmation yields a bool, so view models never touch
 * platform windows directly.
 */
using RomSieve.App.ViewModels;

namespace RomSieve.App.Abstractions;

public interface IDialogService
{
    Task<string?> PickFolderAsync(string title, string? initialDirectory = null);
    Task<string?> PickOpenFileAsync(string title, IReadOnlyList<FileDialogFilter>? filters = null, string? initialDirectory = null);
    /// <summary>
    /// Unlike the open picker, saving requires a suggested file name.
    /// </summary>
    Task<string?> PickSaveFileAsync(string title, string defaultFileName, IReadOnlyList<FileDialogFilter>? filters = null, string? initialDirectory = null);
    Task ShowInfoAsync(string title, string message);
    Task ShowWarningAsync(string title, string message);
    Task ShowErrorAsync(string title, string message);
    Task<bool> ShowConfirmationAsync(string title, string message);
    Task OpenUrlAsync(string url);
    /// <summary>
    /// Unlike OpenUrlAsync, this reports a bool outcome to the caller.
    /// </summary>
    Task<bool> OpenFileAsync(string path);
    Task ShowPreferencesAsync(PreferencesViewModel preferences);
}
