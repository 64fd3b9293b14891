/*
 * Builds the visual tree of one row of the main window in code. The row is a Grid whose three
 * columns hold a trimmed status text, a tiebreak-preference ComboBox and a Button that wraps a
 * count TextBlock, each wired to its data through compiled bindings. Both builders make a
 * MainWindow context from the service provider and return an initialized Grid, and Build_13's Grid
 * has no children. Each element is created inside a BeginInit/EndInit pair and pushed onto the
 * context's parent stack while its bindings are resolved. Before each ProvideValue call the
 * context's target property is set, and it is cleared right after.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;
using RomSieve.App.ViewModels;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_3
    {
        /// <summary>
        /// Returns the finished row Grid. The context's parent stack gets five pushes (grid, status
        /// label, combo box, button, button label) and exactly five pops, nested like the elements,
        /// so the stack is empty again on return.
        /// </summary>
        public static object Build_12(IServiceProvider serviceProvider)
        {
            // The context is typed to MainWindow, so context.RootObject is the window, which the
            // Click handler further down relies on.
            XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Grid();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            var grid = (Grid)root;
            context.PushParent(grid);

            // Capacity matches the three definitions added. The star column takes whatever the two
            // Auto columns leave: in a 600-wide row with a 196-wide combo box (190 width plus 6
            // left margin) and an 80-wide button, the status text gets 324.
            var columnDefinitions = new ColumnDefinitions { Capacity = 3 };
            columnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            columnDefinitions.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columnDefinitions;
            // The uint is read as ARGB with a zero alpha byte, so the row looks transparent. A
            // non-null background still makes the empty areas of the Grid hit-testable, so the row
            // tooltip shows anywhere over it.
            grid.Background = new ImmutableSolidColorBrush(16777215U);

            // The path has one step, dji, read off the row's data context through
            // INotifyPropertyChanged, so the tooltip updates whenever the source raises
            // PropertyChanged for it.
            var gridTipBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.dji(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // ProvideValue reads the target from the context. Clearing it afterwards keeps a later
            // ProvideValue from seeing a stale target.
            context.ProvideTargetProperty = ToolTip.TipProperty;
            IBinding gridTip = gridTipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            grid.Bind(ToolTip.TipProperty, gridTip);

            // Status text in the first column
            var label = new TextBlock();
            ((ISupportInitialize)label).BeginInit();
            // The label is never given a column, so it stays in column 0, the star column.
            grid.Children.Add(label);
            context.PushParent(label);

            var labelTextBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.djl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding labelText = labelTextBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            label.Bind(TextBlock.TextProperty, labelText);
            label.VerticalAlignment = VerticalAlignment.Center;
            // When the window narrows, the star column shrinks first, and the text is cut with an
            // ellipsis instead of running under the combo box.
            label.TextTrimming = TextTrimming.CharacterEllipsis;

            var noEffectBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.djn(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // Class bindings have no AvaloniaProperty, so the target is named by a "class:" string
            // instead.
            context.ProvideTargetProperty = "class:no-effect";
            IBinding noEffect = noEffectBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // BindClass adds "no-effect" to the label while djn is true and removes it when it
            // turns false, so any style that selects that class follows the value.
            label.BindClass("no-effect", noEffect, null);

            context.PopParent();
            ((ISupportInitialize)label).EndInit();

            // Tiebreak preference selector in the second column
            var comboTiebreakPreference = new ComboBox();
            ((ISupportInitialize)comboTiebreakPreference).BeginInit();
            grid.Children.Add(comboTiebreakPreference);
            context.PushParent(comboTiebreakPreference);
            // Setting Name alone does not make the control findable. Registering it in the name
            // scope is what lets code-behind look it up as ComboTiebreakPreference.
            comboTiebreakPreference.Name = "ComboTiebreakPreference";
            context.AvaloniaNameScope.Register("ComboTiebreakPreference", comboTiebreakPreference);
            Grid.SetColumn(comboTiebreakPreference, 1);
            comboTiebreakPreference.Width = 190.0;
            comboTiebreakPreference.MinHeight = 22.0;
            comboTiebreakPreference.Margin = new Avalonia.Thickness(6.0, 0.0, 0.0, 0.0);
            comboTiebreakPreference.Padding = new Avalonia.Thickness(6.0, 0.0, 6.0, 0.0);
            comboTiebreakPreference.FontSize = 11.0;
            comboTiebreakPreference.VerticalAlignment = VerticalAlignment.Center;

            var comboVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.djp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
            IBinding comboVisible = comboVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            comboTiebreakPreference.Bind(Avalonia.Visual.IsVisibleProperty, comboVisible);

            // The path has two steps: dju is read from the object that djr returns. When the path
            // cannot finish, for example while djr is null, the binding falls back to the string
            // "False", which becomes false for IsEnabled. The combo box is then disabled instead
            // of left at its default of enabled.
            var comboEnabledBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.djr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Property(XamlIlHelpers.dju(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())
            {
                FallbackValue = "False"
            };
            context.ProvideTargetProperty = InputElement.IsEnabledProperty;
            IBinding comboEnabled = comboEnabledBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            comboTiebreakPreference.Bind(InputElement.IsEnabledProperty, comboEnabled);

            // The tooltip, items and selection below all start from the same djr object as the
            // enabled state, so they follow that object when djr changes.
            var comboTipBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.djr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Property(XamlIlHelpers.djx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = ToolTip.TipProperty;
            IBinding comboTip = comboTipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            comboTiebreakPreference.Bind(ToolTip.TipProperty, comboTip);

            var comboItemsBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.djr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Property(XamlIlHelpers.djz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = ItemsControl.ItemsSourceProperty;
            IBinding comboItems = comboItemsBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            comboTiebreakPreference.Bind(ItemsControl.ItemsSourceProperty, comboItems);

            var comboSelectedBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.djr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Property(XamlIlHelpers.dkc(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())
            {
                // TwoWay writes the user's pick back to djr.dkc, and it also moves the selection
                // when the source changes that property.
                Mode = BindingMode.TwoWay
            };
            context.ProvideTargetProperty = SelectingItemsControl.SelectedItemProperty;
            IBinding comboSelected = comboSelectedBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            comboTiebreakPreference.Bind(SelectingItemsControl.SelectedItemProperty, comboSelected);

            var comboDisplayBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.dkf(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The binding is still resolved against the DisplayMemberBinding target, but it is
            // assigned as a value instead of bound. The combo box applies the path dkf to each
            // item in turn to get that item's text, not to the row's data context.
            context.ProvideTargetProperty = ItemsControl.DisplayMemberBindingProperty;
            IBinding comboDisplay = comboDisplayBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            comboTiebreakPreference.DisplayMemberBinding = comboDisplay;

            context.PopParent();
            ((ISupportInitialize)comboTiebreakPreference).EndInit();

            // Decided games button in the third column
            var btnDecidedGames = new Button();
            ((ISupportInitialize)btnDecidedGames).BeginInit();
            grid.Children.Add(btnDecidedGames);
            context.PushParent(btnDecidedGames);
            btnDecidedGames.Name = "BtnDecidedGames";
            context.AvaloniaNameScope.Register("BtnDecidedGames", btnDecidedGames);
            // Column 2 is Auto, so the button takes only the width its content needs.
            Grid.SetColumn(btnDecidedGames, 2);
            // The same "decided-count" class is put on the button and on its inner label.
            btnDecidedGames.Classes.Add("decided-count");

            var buttonVisibleBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.dkh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Avalonia.Visual.IsVisibleProperty;
            IBinding buttonVisible = buttonVisibleBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            btnDecidedGames.Bind(Avalonia.Visual.IsVisibleProperty, buttonVisible);

            var buttonCommandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.dkj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            IBinding buttonCommand = buttonCommandBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The command and the Click handler added next both respond to one click.
            btnDecidedGames.Bind(Button.CommandProperty, buttonCommand);

            // Direct plus Bubble routing with handledEventsToo false means OnDecidedGamesClick is
            // skipped if an earlier handler has already marked the click handled.
            btnDecidedGames.AddHandler(
                Button.ClickEvent,
                new EventHandler<RoutedEventArgs>(context.RootObject.OnDecidedGamesClick),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                false);

            // Unlike the other bindings, this path climbs to the nearest Window ancestor (index
            // 0), reads its DataContext, casts it to MainViewModel and then reads bre and dkl. The
            // tooltip therefore comes from the window's view model, and it cannot resolve until
            // the button sits under a Window whose DataContext is a MainViewModel.
            var buttonTipBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Ancestor(typeof(Window), 0)
                .Property(Avalonia.StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<MainViewModel>()
                .Property(XamlIlHelpers.bre(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Property(XamlIlHelpers.dkl(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = ToolTip.TipProperty;
            IBinding buttonTip = buttonTipBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            btnDecidedGames.Bind(ToolTip.TipProperty, buttonTip);

            var lblDecidedGames = new TextBlock();
            ((ISupportInitialize)lblDecidedGames).BeginInit();
            // The label becomes the button's content, so it is pushed as a child of the button on
            // the parent stack.
            btnDecidedGames.Content = lblDecidedGames;
            context.PushParent(lblDecidedGames);
            lblDecidedGames.Name = "LblDecidedGames";
            context.AvaloniaNameScope.Register("LblDecidedGames", lblDecidedGames);
            lblDecidedGames.Classes.Add("decided-count");

            var decidedNothingBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.dkn(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = "class:decided-nothing";
            IBinding decidedNothing = decidedNothingBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // "decided-nothing" is switched on the label by dkn, separately from the fixed
            // "decided-count" class.
            lblDecidedGames.BindClass("decided-nothing", decidedNothing, null);

            var decidedTextBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(XamlIlHelpers.dkq(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            IBinding decidedText = decidedTextBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            lblDecidedGames.Bind(TextBlock.TextProperty, decidedText);

            // The label, the button and then the Grid are popped and end their initialization in
            // reverse order of creation, so each child is finished before its parent.
            context.PopParent();
            ((ISupportInitialize)lblDecidedGames).EndInit();
            context.PopParent();
            ((ISupportInitialize)btnDecidedGames).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Makes a Grid with no columns, children or bindings, and begins and ends its
        /// initialization at once before returning it.
        /// </summary>
        public static object Build_13(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<MainWindow> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Grid();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
