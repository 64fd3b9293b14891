/*
 * Implements the app's dialog contract on Avalonia. It asks the owner callback for the current
 * window on every call and sends each request through that window's storage provider, its launcher
 * or a modal window. The folder, open and save pickers share StartAt for an optional start folder
 * and ToFileTypes for filters, and they return the chosen item's local path. Info, warning, error
 * and confirmation all go through one ShowMessageAsync box, which builds its buttons in code and
 * labels them from the main view model's localization when the window carries one. With no window,
 * pickers answer null, confirmations and file launches answer false, and nothing is shown.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using RomSieve.App.Abstractions;
using RomSieve.App.ViewModels;
using RomSieve.App.Views;
using FileDialogFilter = RomSieve.App.Abstractions.FileDialogFilter;

namespace RomSieve.App.Services;

/// <summary>
/// Dialogs over the owner window: storage-provider pickers, message boxes, the launcher and the
/// preferences dialog. With no owner window yet, pickers answer null and messages are not shown.
/// </summary>
public sealed class AvaloniaDialogService(Func<Window?> owner) : IDialogService
{
    /// <inheritdoc />
    public async Task<string?> PickFolderAsync(string title, string? initialDirectory = null)
    {
        // The owner is read on each call, so a window created after this service is still used.
        // Before a window exists the picker is skipped and null is returned.
        if (owner() is not { } window) return null;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = await StartAt(window, initialDirectory),
        });
        // A cancelled picker gives an empty list. TryGetLocalPath yields null for an item with no
        // local file-system path, so the caller gets null in that case too.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <inheritdoc />
    public async Task<string?> PickOpenFileAsync(string title, IReadOnlyList<FileDialogFilter>? filters = null, string? initialDirectory = null)
    {
        if (owner() is not { } window) return null;
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = ToFileTypes(filters),
            SuggestedStartLocation = await StartAt(window, initialDirectory),
        });
        // Only the first file matters because AllowMultiple is false. The same null rules apply as
        // for the folder picker.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <inheritdoc />
    public async Task<string?> PickSaveFileAsync(string title, string defaultFileName, IReadOnlyList<FileDialogFilter>? filters = null, string? initialDirectory = null)
    {
        if (owner() is not { } window) return null;
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = defaultFileName,
            FileTypeChoices = ToFileTypes(filters),
            SuggestedStartLocation = await StartAt(window, initialDirectory),
        });
        // The save picker answers one file, or null when cancelled, so a null-conditional replaces
        // the count check used above.
        return file?.TryGetLocalPath();
    }

    /// <inheritdoc />
    public Task ShowInfoAsync(string title, string message) => ShowMessageAsync(title, message, confirm: false);

    /// <inheritdoc />
    public Task ShowWarningAsync(string title, string message) => ShowMessageAsync(title, message, confirm: false);

    /// <inheritdoc />
    public Task ShowErrorAsync(string title, string message) => ShowMessageAsync(title, message, confirm: false);

    /// <inheritdoc />
    public Task<bool> ShowConfirmationAsync(string title, string message) => ShowMessageAsync(title, message, confirm: true);

    /// <inheritdoc />
    public async Task OpenUrlAsync(string url)
    {
        // A machine with no browser answers false: that is the host's answer, not a fault.
        if (owner() is { } window && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // Only absolute URIs are launched. A relative or malformed string does nothing and
            // raises no error.
            await window.Launcher.LaunchUriAsync(uri);
        }
    }

    /// <inheritdoc />
    public async Task<bool> OpenFileAsync(string path) =>
        owner() is { } window && (Directory.Exists(path)
            ? await window.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path))
            : await window.Launcher.LaunchFileInfoAsync(new FileInfo(path)));

    /// <inheritdoc />
    public async Task ShowPreferencesAsync(PreferencesViewModel preferences)
    {
        if (owner() is { } window)
        {
            // The preferences view model becomes the window's DataContext. The await lasts until
            // the modal window closes, so the caller continues only after the user is done.
            await new PreferencesWindow { DataContext = preferences }.ShowDialog(window);
        }
    }

    /// <summary>
    /// Null means no suggested start. An empty path, or one that is not an existing directory, is
    /// never passed to the storage provider.
    /// </summary>
    private static async Task<IStorageFolder?> StartAt(Window window, string? directory) =>
        string.IsNullOrEmpty(directory) || !Directory.Exists(directory) ? null : await window.StorageProvider.TryGetFolderFromPathAsync(directory);

    /// <summary>
    /// Maps each filter's name and patterns onto Avalonia's file type. A null filter list stays
    /// null rather than becoming an empty list.
    /// </summary>
    private static List<FilePickerFileType>? ToFileTypes(IReadOnlyList<FileDialogFilter>? filters) =>
        filters?.Select(f => new FilePickerFileType(f.Name) { Patterns = f.Patterns }).ToList();

    /// <summary>A modal message box: OK, or Yes/No when <paramref name="confirm"/> (true for Yes).</summary>
    private async Task<bool> ShowMessageAsync(string title, string message, bool confirm)
    {
        // No window means no dialog, and a confirmation then counts as No.
        if (owner() is not { } window) return false;
        var strings = (window.DataContext as MainViewModel)?.Localization;
        // A Tr result equal to the key itself is taken as a missing translation, so the English
        // text is used. The English text is also used when the window's DataContext is not a
        // MainViewModel. For example, if Tr("dialog.yes") returns "dialog.yes", the button reads
        // "Yes".
        string Text(string key, string english) => strings?.Tr(key) is { } t && t != key ? t : english;

        // SizeToContent with a MaxWidth of 640 lets a short message make a small box, while a long
        // one wraps instead of widening it.
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 640,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // The first button is OK or Yes and is the default, so Enter chooses it and the dialog
        // result is true.
        var yes = new Button { Content = confirm ? Text("dialog.yes", "Yes") : Text("dialog.ok", "OK"), IsDefault = true };
        yes.Click += (_, _) => dialog.Close(true);
        buttons.Children.Add(yes);
        if (confirm)
        {
            // Only confirmations get a No button. IsCancel makes Escape choose it, which gives
            // false.
            var no = new Button { Content = Text("dialog.no", "No"), IsCancel = true };
            no.Click += (_, _) => dialog.Close(false);
            buttons.Children.Add(no);
        }

        // SelectableTextBlock lets the user copy the message text.
        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 16,
            Children = { new SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, buttons },
        };
        // The result is the value the clicked button passed to Close.
        return await dialog.ShowDialog<bool>(window);
    }
}
