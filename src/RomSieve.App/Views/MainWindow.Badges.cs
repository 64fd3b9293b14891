/*
 * Builds a horizontal row of three badges in code: a status badge, a forced badge and a required
 * badge. The status badge takes its text from StatusLabel, and its colours from a multi-binding
 * that passes Status and the badge's own theme variant to a converter found in the window's
 * resources. The forced and required badges show only while their flags are true, and they take
 * their brushes from dynamic resources. Their localized text binds through the ancestor Window's
 * DataContext, so it resolves only after the panel is attached to a window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Plain bindings here read from the DataContext the panel inherits, which needs to expose
    /// Status, StatusLabel, IsForcedWinner and IsRequiredSet. Each call returns a new panel with
    /// new badges.
    /// </summary>
    private StackPanel BuildBadgePanel()
    {
        // A fresh scope for each panel lets the same three badge names be registered again for
        // every panel built, apart from the window's own names.
        var nameScope = new NameScope();
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        NameScope.SetNameScope(panel, nameScope);

        // If the resource is missing or is not an IMultiValueConverter, this is null, and the null
        // is handed on to both status bindings.
        var themeConverter = this.FindResource("ThemeResource") as IMultiValueConverter;

        var statusBadge = new Border
        {
            Name = "StatusBadge",
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(3, 3, 3, 3)
        };
        nameScope.Register("StatusBadge", statusBadge);
        // The star pattern goes to the converter as its parameter, so background and foreground
        // share one converter and differ only by pattern.
        statusBadge.Bind(Border.BackgroundProperty, StatusBrushBinding(themeConverter, "Status*BadgeBackgroundBrush"));
        var statusText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        statusText.Bind(TextBlock.ForegroundProperty, StatusBrushBinding(themeConverter, "Status*BadgeForegroundBrush"));
        statusBadge.Child = statusText;
        panel.Children.Add(statusBadge);

        var forcedBadge = new Border
        {
            Name = "ForcedBadge",
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(3, 3, 3, 3)
        };
        nameScope.Register("ForcedBadge", forcedBadge);
        // The forced badge only shows while the bound IsForcedWinner value is true.
        forcedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsForcedWinner"));
        // A dynamic resource reference re-reads the brush whenever the resource changes, such as
        // on a theme switch, without rebuilding the badge.
        forcedBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("ForcedBadgeBackgroundBrush"));
        var forcedText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        forcedText.Bind(TextBlock.TextProperty, WindowLocalizationBinding("preview.forced_badge"));
        forcedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ForcedBadgeForegroundBrush"));
        forcedBadge.Child = forcedText;
        panel.Children.Add(forcedBadge);

        var requiredBadge = new Border
        {
            Name = "RequiredBadge",
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
            CornerRadius = new CornerRadius(3, 3, 3, 3)
        };
        nameScope.Register("RequiredBadge", requiredBadge);
        // The required badge only shows while IsRequiredSet is true. Its tooltip comes from the
        // window's localization, like its text.
        requiredBadge.Bind(Visual.IsVisibleProperty, new Binding("IsRequiredSet"));
        requiredBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("RequiredBadgeBackgroundBrush"));
        requiredBadge.Bind(ToolTip.TipProperty, WindowLocalizationBinding("preview.required_badge_tooltip"));
        var requiredText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        // For example, this key becomes the path DataContext.UiStrings[preview.required_badge],
        // evaluated on the nearest ancestor Window.
        requiredText.Bind(TextBlock.TextProperty, WindowLocalizationBinding("preview.required_badge"));
        requiredText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("RequiredBadgeForegroundBrush"));
        requiredBadge.Child = requiredText;
        panel.Children.Add(requiredBadge);

        return panel;
    }

    /// <summary>
    /// Each call creates a separate MultiBinding. It recomputes the brush when either the
    /// DataContext's Status or the target element's own ActualThemeVariant changes.
    /// </summary>
    private static MultiBinding StatusBrushBinding(IMultiValueConverter? converter, string resourcePattern) => new MultiBinding
    {
        Converter = converter,
        ConverterParameter = resourcePattern,
        Bindings =
        {
            new Binding("Status"),
            new Binding("ActualThemeVariant") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) }
        }
    };

    /// <summary>
    /// The path runs through the enclosing Window's DataContext rather than the badge's own,
    /// because the badge DataContext holds Status, IsForcedWinner and IsRequiredSet, not the Localization
    /// object. Until the panel is attached to a Window, this binding has no source.
    /// </summary>
    private static Binding WindowLocalizationBinding(string path) => new Binding("DataContext.UiStrings[" + path + "]")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };
}
