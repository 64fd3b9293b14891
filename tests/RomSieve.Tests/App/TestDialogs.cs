/*
 * A dialog service for tests. Confirmations are always accepted and their messages recorded, and
 * every picker returns null as if cancelled. Opened URLs are recorded, opening a file reports
 * false, and the other dialogs complete at once.
 */
using RomSieve.App.Abstractions;
using RomSieve.App.ViewModels;

namespace RomSieve.Tests.App;

/// <summary>Says yes to every confirmation and records it; picks nothing and shows nothing.</summary>
internal sealed class TestDialogs : IDialogService
{
    /// <summary>
    /// The message of every confirmation, in order. Tests count these.
    /// </summary>
    public List<string> Confirmed { get; } = [];
    /// <summary>
    /// A null result means no folder or file was chosen.
    /// </summary>
    public Task<string?> PickFolderAsync(string title, string? initialDirectory = null) => Task.FromResult<string?>(null);
    public Task<string?> PickOpenFileAsync(string title, IReadOnlyList<FileDialogFilter>? filters = null, string? initialDirectory = null) => Task.FromResult<string?>(null);
    public Task<string?> PickSaveFileAsync(string title, string defaultFileName, IReadOnlyList<FileDialogFilter>? filters = null, string? initialDirectory = null) => Task.FromResult<string?>(null);
    public Task ShowInfoAsync(string title, string message) => Task.CompletedTask;
    public Task ShowWarningAsync(string title, string message) => Task.CompletedTask;
    public Task ShowErrorAsync(string title, string message) => Task.CompletedTask;
    public Task<bool> ShowConfirmationAsync(string title, string message)
    {
        Confirmed.Add(message);
        return Task.FromResult(true);
    }
    public List<string> OpenedUrls { get; } = [];
    public Task OpenUrlAsync(string url)
    {
        OpenedUrls.Add(url);
        return Task.CompletedTask;
    }
    public Task<bool> OpenFileAsync(string path) => Task.FromResult(false);
    public Task ShowPreferencesAsync(PreferencesViewModel preferences) => Task.CompletedTask;
}
