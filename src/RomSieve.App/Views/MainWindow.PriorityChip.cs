/*
 * Builds one priority chip: a bordered row with a rank, a label followed by its code, and a remove
 * button, plus a context menu for reordering and removal. Plain bindings resolve against the
 * chip's own data context, which supplies the text, the enabled flags and the commands. Every
 * localized string is instead read through WindowBinding from the enclosing window's data context.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using RomSieve.App.ViewModels;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowContentBuilders
    {
        public static Border BuildPriorityChip()
        {
            var chip = new Border();
            chip.Classes.Add(PriorityChipClass);
            DragDrop.SetAllowDrop(chip, true);
            chip.Bind(ToolTip.TipProperty, WindowBinding("UiStrings[priority.chip_tooltip]"));

            var menu = new ContextMenu();
            chip.ContextMenu = menu;
            // Move to top and move up share the CanMoveUp flag, so they are enabled or disabled
            // together.
            menu.Items.Add(CreateMenuItem("UiStrings[priority.move_to_top]", "CanMoveUp", "MoveToTopCommand"));
            menu.Items.Add(CreateMenuItem("UiStrings[priority.move_up]", "CanMoveUp", "MoveUpCommand"));
            menu.Items.Add(CreateMenuItem("UiStrings[priority.move_down]", "CanMoveDown", "MoveDownCommand"));
            menu.Items.Add(new Separator());

            // Remove is built inline rather than through CreateMenuItem because it binds no
            // enabled flag.
            var removeItem = new MenuItem();
            removeItem.Bind(MenuItem.HeaderProperty, WindowBinding("UiStrings[priority.remove]"));
            removeItem.Bind(MenuItem.CommandProperty, new Binding("RemoveCommand"));
            menu.Items.Add(removeItem);

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5d
            };
            chip.Child = panel;

            var rankText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            rankText.Classes.Add("chip-rank");
            rankText.Bind(TextBlock.TextProperty, new Binding("RankIndex"));
            panel.Children.Add(rankText);

            // Label and code are Runs in one TextBlock, joined by a literal space, so they flow as
            // one line. The code run's brush is a dynamic resource, so it updates when that
            // resource changes.
            var nameRun = new Run();
            nameRun.Bind(Run.TextProperty, new Binding("Label"));

            var hintRun = new Run();
            hintRun.Bind(Run.TextProperty, new Binding("Code"));
            hintRun.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("HintForegroundBrush"));

            var labelText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            labelText.Inlines!.Add(nameRun);
            labelText.Inlines.Add(" ");
            labelText.Inlines.Add(hintRun);
            panel.Children.Add(labelText);

            // The × glyph gives screen readers nothing useful, so the same localized string serves
            // as both tooltip and automation name.
            var removeButton = new Button
            {
                Content = "×"
            };
            removeButton.Classes.Add("chip-remove");
            removeButton.Bind(ToolTip.TipProperty, WindowBinding("UiStrings[priority.remove_from_priority]"));
            removeButton.Bind(AutomationProperties.NameProperty, WindowBinding("UiStrings[priority.remove_from_priority]"));
            removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
            panel.Children.Add(removeButton);

            return chip;
        }

        /// <summary>
        /// The header comes from the window's data context, while the enabled flag and the command
        /// come from the chip's own.
        /// </summary>
        private static MenuItem CreateMenuItem(string headerPath, string enabledPath, string commandPath)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.HeaderProperty, WindowBinding(headerPath));
            item.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
            item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
            return item;
        }

        /// <summary>
        /// The relative source yields the Window control itself, so the path gets a DataContext
        /// prefix: "UiStrings[priority.remove]" becomes "DataContext.UiStrings[priority.remove]",
        /// read from the nearest Window ancestor.
        /// </summary>
        private static Binding WindowBinding(string path) =>
            new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                    // The chip's context menu sits in a popup, outside the window's visual tree.
                    Tree = TreeType.Logical
                }
            };
    }
}
