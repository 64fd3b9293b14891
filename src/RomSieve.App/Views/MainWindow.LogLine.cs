using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one log line: a bold level label whose brush is picked from the
    /// current theme by level, followed by the message text.
    /// </summary>
    private TextBlock BuildLogLine()
    {
        var line = new TextBlock
        {
            FontFamily = new FontFamily("Monospace"),
            FontSize = 11,
            TextWrapping = TextWrapping.NoWrap,
        };
        line.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("LogTextBrush"));

        var levelRun = new Run { FontWeight = FontWeight.Bold };
        levelRun.Bind(Run.TextProperty, new Binding("LevelTag"));

        // The converter is fetched once with FindResource when the line is built, so ThemeResource
        // must already be reachable from this window; a missing resource leaves Converter null.
        var levelBrush = new MultiBinding
        {
            Converter = (IMultiValueConverter?)this.FindResource("ThemeResource"),
            ConverterParameter = "LogLevel*Brush|LogLevelDefaultBrush",
        };
        levelBrush.Bindings.Add(new Binding("Level"));
        // Passing the TextBlock's ActualThemeVariant as a second input makes the multi-binding
        // re-evaluate when the theme variant changes, so the level brush is looked up again; the
        // Level binding alone would keep the old brush.
        levelBrush.Bindings.Add(new Binding("ActualThemeVariant")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(TextBlock),
                // A Run is no visual: its TextBlock is found up the logical tree.
                Tree = TreeType.Logical,
            },
        });
        levelRun.Bind(TextElement.ForegroundProperty, levelBrush);
        line.Inlines!.Add(levelRun);

        var messageRun = new Run();
        messageRun.Bind(Run.TextProperty, new Binding("SpacedCleanMessage"));
        // The message run binds the same brush as the line, so the message keeps the theme text
        // colour beside the coloured label.
        messageRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("LogTextBrush"));
        line.Inlines.Add(messageRun);

        return line;
    }
}
