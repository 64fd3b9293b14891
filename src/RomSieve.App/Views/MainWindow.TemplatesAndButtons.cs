/*
 * Builds the main window's code-only item templates and its About and Browse button handlers. Each
 * template creates controls that bind by property name to whatever item it displays, so any item
 * exposing those names can use it. The templates are static, so one instance of each is shared by
 * every window. The Browse handler opens a single-file picker for DAT files and passes the chosen
 * local path to the main view model's LoadDatFilePath.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RomSieve.App.ViewModels;
using RomSieve.Core;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registering the label in the template's name scope lets it be looked up by the name
    /// LblTiebreakLeftOut.
    /// </summary>
    private static readonly FuncDataTemplate<object> TiebreakLeftOutTemplate = new FuncDataTemplate<object>((_, scope) =>
    {
        var label = new TextBlock
        {
            Name = "LblTiebreakLeftOut",
            MaxWidth = 470,
            HorizontalAlignment = HorizontalAlignment.Left,
            [!TextBlock.TextProperty] = new Binding("TiebreakLeftOutText"),
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        scope.Register("LblTiebreakLeftOut", label);
        // BoolConverters.Not inverts the flag, so the reserved-hidden class is set while
        // HasTiebreakLeftOut is false.
        label.BindClass("reserved-hidden", new Binding("HasTiebreakLeftOut") { Converter = BoolConverters.Not }, null);
        // Binding to the resource observable, not a fixed brush, updates the colour whenever the
        // TextMutedBrush resource changes.
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMutedBrush"));
        return label;
    });

    private static readonly FuncDataTemplate<object> TitleWithDescriptionTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var description = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Description"),
            FontSize = 11
        };
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("HintForegroundBrush"));

        return new StackPanel
        {
            Spacing = 1,
            [!ToolTip.TipProperty] = new Binding("ToolTipText"),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Title"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                },
                description
            }
        };
    });

    private static readonly FuncDataTemplate<object> TitleTemplate = new FuncDataTemplate<object>((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
            FontSize = 11
        });

    /// <summary>
    /// Leading-ellipsis trimming cuts the start of a long path so the file name stays visible, and
    /// the tooltip shows the full path.
    /// </summary>
    private static readonly FuncDataTemplate<object> PathTemplate = new FuncDataTemplate<object>((_, _) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayPath"),
            [!ToolTip.TipProperty] = new Binding("FullPath"),
            FontSize = 11,
            TextTrimming = TextTrimming.LeadingCharacterEllipsis
        });

    private async void AboutButton_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new AboutWindow();
        // The dialog's bool result is awaited but ignored.
        await dlg.ShowDialog<bool>(this);
    }

    private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = GetTopLevel(this);
        // GetTopLevel returns null while the window has no top level, and the handler then does
        // nothing.
        if (topLevel is null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = ViewModel.Localization.Tr("step1.pick_dat"),
            AllowMultiple = false,
            FileTypeFilter = new List<Avalonia.Platform.Storage.FilePickerFileType>
            {
                new("DAT") { Patterns = new[] { "*.dat", "*.xml" } }
            }
        });

        // A cancelled picker returns an empty list, so nothing is loaded.
        if (files.Count > 0 && DataContext is MainViewModel vm)
        {
            vm.LoadDatFilePath(files[0].Path.LocalPath);
        }
    }
}
