/*
 * Builds in code a small stacked block describing one related file: a selectable line with the
 * file name and a muted size suffix, then two indented lines for a target and CHD text. All text
 * and visibility come from bindings resolved against the DataContext the panel inherits, and the
 * muted colour comes from the TextMutedBrush dynamic resource, so it follows resource changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowContentBuilders
    {
        /// <summary>
        /// Each call returns a new panel; binding paths are plain strings, so renaming a source
        /// property breaks them without a compile error.
        /// </summary>
        public static StackPanel BuildRelatedFileBlock()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 2)
            };

            // File name followed by its size suffix
            var fileText = new SelectableTextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(fileText);

            var fileNameRun = new Run();
            fileNameRun[!Run.TextProperty] = new Binding("RelatedFileName") { Mode = BindingMode.OneWay };
            fileText.Inlines!.Add(fileNameRun);

            var sizeRun = new Run();
            sizeRun[!Run.TextProperty] = new Binding("SizeSuffix") { Mode = BindingMode.OneWay };
            // The brush is set on this run only, so just the suffix is muted and the name keeps
            // the block's default foreground.
            sizeRun[!TextElement.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush");
            fileText.Inlines.Add(sizeRun);

            // Target line, shown only when a target exists
            var targetText = new SelectableTextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 0, 0, 0)
            };
            panel.Children.Add(targetText);
            targetText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush");
            targetText[!TextBlock.TextProperty] = new Binding("TargetText")
            {
                Mode = BindingMode.OneWay,
                StringFormat = "→ {0}"
            };
            // A hidden child takes no space in the StackPanel, so the block shrinks when there is
            // no target.
            targetText[!Visual.IsVisibleProperty] = new Binding("HasTarget");

            // CHD line, shown only when there is CHD text
            var chdText = new SelectableTextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 0, 0, 0)
            };
            panel.Children.Add(chdText);
            chdText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextMutedBrush");
            chdText[!TextBlock.TextProperty] = new Binding("ChdText") { Mode = BindingMode.OneWay };
            chdText[!Visual.IsVisibleProperty] = new Binding("HasChdText");

            // The panel sets no DataContext itself, so its bindings resolve only once it is placed
            // under a parent that supplies one.
            return panel;
        }
    }
}
