namespace RomSieve.App.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

public partial class MainWindow : Window {
    private partial class MainWindowContentBuilders {
        /// <summary>
        /// Builds one option entry; both bindings read from the checkbox's DataContext, so each
        /// item needs Label and IsKept (SelectOptionItem).
        /// </summary>
        public static CheckBox BuildOptionCheckBox() {
            var checkBox = new CheckBox {
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 2)
            };
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
            // TwoWay writes each toggle back into IsKept.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsKept") { Mode = BindingMode.TwoWay });
            return checkBox;
        }

        /// <summary>The items panel of the priority chip lists and the MAME option lists.</summary>
        public static WrapPanel BuildHorizontalWrapPanel() {
            var panel = new WrapPanel();
            // Template priority outranks style setters, while a local value set later still wins.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }
    }
}
