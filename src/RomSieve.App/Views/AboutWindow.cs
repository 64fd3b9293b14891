/*
 * Builds a fixed-size About window in code, centred over its owner: a bold title, the selectable
 * text of ProductVersion.Current, and an OK button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RomSieve.Core.Services;

namespace RomSieve.App.Views;

/// <summary>The About box: the product's name, its version and OK.</summary>
public sealed class AboutWindow : Window
{
    /// <summary>Builds the box.</summary>
    public AboutWindow()
    {
        Title = "RomSieve";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // OK is both the default and the cancel button, so Enter and Escape each close the box
        // with true.
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        ok.Click += (_, _) => Close(true);
        Content = new StackPanel
        {
            Margin = new Thickness(24, 16),
            Spacing = 8,
            MinWidth = 260,
            Children =
            {
                new TextBlock { Text = "RomSieve", FontSize = 20, FontWeight = FontWeight.Bold },
                new SelectableTextBlock { Text = ProductVersion.Current },
                ok,
            },
        };
    }
}
