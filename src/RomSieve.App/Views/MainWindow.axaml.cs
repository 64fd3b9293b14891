using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RomSieve.App.Abstractions;
using RomSieve.App.Services;
using RomSieve.App.ViewModels;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;


namespace RomSieve.App.Views;

/// <summary>
/// Main window of RomSieve: configuration, actions, preview and log.
/// Contains no business logic: it only uses its <see cref="MainViewModel"/>.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Format of the data exchanged when dragging a chip: its code.</summary>
    private static readonly DataFormat<string> PriorityChipDataFormat = DataFormat.CreateStringApplicationFormat("romsieve.priority-chip");

    /// <summary>Delay after the last wheel notch before the grid's tooltips are enabled again.</summary>
    internal static readonly TimeSpan PreviewTooltipResumeDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>Creates the window under the <see cref="ViewModel"/> the <see cref="AppServiceCollectionExtensions.AddRomSieveApp"/> registered.</summary>
    public MainWindow() : this(viewModel: null)
    { }

    /// <summary>
    /// Creates the window under the view model built from the given configuration file.
    /// <c>null</c> keeps the default configuration file.
    /// </summary>
    public MainWindow(string? configFilePath, IDialogService? dialogService = null, ILocalizationService? localization = null)
        : this(viewModel: null, configFilePath, dialogService, localization)
    { }

    /// <summary>
    /// Creates the window under the given view model; by default one is built by
    /// <see cref="AppServiceCollectionExtensions.CreateMainViewModel"/>, with an
    /// <see cref="AvaloniaDialogService"/> hosting its message boxes over this window
    /// when no <see cref="IDialogService"/> is given.
    /// </summary>
    public MainWindow(MainViewModel? viewModel, string? configFilePath = null, IDialogService? dialogService = null, ILocalizationService? localization = null)
    {
        InitializeComponent();

        // The dialog service resolves the window lazily, since this instance is still under
        // construction.
        _initialViewModel = viewModel ?? AppServiceCollectionExtensions.CreateMainViewModel(
            dialogService ?? new AvaloniaDialogService(() => this), configFilePath, localization: localization);
        // Handlers are wired before DataContext is set, so the first OnDataContextChanged already
        // finds the log list.
        WireControlEvents();
        DataContext = _initialViewModel;
    }

    /// <summary>The current <see cref="MainViewModel"/> (with its dependency injection, if <see cref="AppServiceCollectionExtensions.AddRomSieveApp"/> is configured).</summary>
    public MainViewModel ViewModel => DataContext as MainViewModel ?? _initialViewModel;

    /// <inheritdoc />
    /// <remarks>
    /// The log viewer hook tracks the entries collection even when the VM is injected at runtime,
    /// the subscription being attached and removed on each change.
    /// </remarks>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var viewModel = DataContext as MainViewModel;
        SubscribeToLogEntries(viewModel);
        SubscribeToTheme(viewModel);
        var contextMenu = this.FindControl<DataGrid>("TablePreview")?.ContextMenu;
        if (contextMenu is not null)
        {
            // Not a logical child of the grid: the preview menu needs the view model explicitly.
            contextMenu.DataContext = viewModel;
        }
    }

    /// <summary>Tracks the view model's <see cref="MainViewModel.UiTheme"/> coherent with its <see cref="Application.RequestedThemeVariant"/>.</summary>
    private void SubscribeToTheme(MainViewModel? vm)
    {
        // The previous view model is unsubscribed first, so a replaced view model no longer drives
        // the theme or sort headers.
        if (_themedViewModel is not null)
        {
            _themedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }
        _themedViewModel = vm;
        if (vm is not null)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // Applied once on subscription, because no change notification arrives for the current
            // value.
            ApplyTheme(vm.UiTheme);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.UiTheme)
            && sender is MainViewModel themedVm)
        {
            ApplyTheme(themedVm.UiTheme);
        }
        else if (e.PropertyName is nameof(PreviewTableViewModel.CurrentSortColumn) or nameof(PreviewTableViewModel.IsSortAscending))
        {
            UpdatePreviewSortIndicators();
        }
    }

    /// <summary>Maps the <see cref="UiTheme"/> onto the <see cref="Application"/>'s requested theme variant.</summary>
    internal static void ApplyTheme(UiTheme theme)
    {
        if (Application.Current is { } app)
        {
            // Any value other than Dark or Default maps to Light.
            app.RequestedThemeVariant = theme switch
            {
                UiTheme.Dark => Avalonia.Styling.ThemeVariant.Dark,
                UiTheme.System => Avalonia.Styling.ThemeVariant.Default,
                _ => Avalonia.Styling.ThemeVariant.Light,
            };
        }
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void WireControlEvents()
    {
        _logViewerList = this.FindControl<ListBox>("LogViewerList");
        if (_logViewerList is not null)
        {
            // The log-line builder is the list's item template.
            _logViewerList.ItemTemplate = new FuncDataTemplate<LogEntryViewModel>((_, _) => BuildLogLine());
        }

        AddHandler(PointerPressedEvent, OnPriorityChipPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(PointerMovedEvent, OnPriorityChipPointerMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        // Cleared on any release, so that no drag starts afterwards.
        AddHandler(PointerReleasedEvent, (_, _) => _pressedChipItem = null, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DragOverEvent, OnPriorityChipDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, OnPriorityChipDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        // Tunnel routing lets chip shortcuts run before focused descendants handle the keys.
        AddHandler(KeyDownEvent, OnPriorityChipKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);

        var tablePreview = this.FindControl<DataGrid>("TablePreview");
        if (tablePreview is not null)
        {
            // Moves only the display position of column 10; Columns keeps its order, so sort indices
            // from Columns.IndexOf still use the declared positions.
            tablePreview.Columns[10].DisplayIndex = RelatedColumnDisplayIndex;
            // The badge panel is the status column's cell.
            ((DataGridTemplateColumn)tablePreview.Columns[1]).CellTemplate = new FuncDataTemplate<PreviewRowViewModel>((_, _) => BuildBadgePanel());
            // Tunnel: the grid's own ContextMenu opens on the bubble, after the row is selected here.
            tablePreview.AddHandler(ContextRequestedEvent, OnTablePreviewContextRequested, RoutingStrategies.Tunnel);
            tablePreview.Sorting += OnTablePreviewSorting;
            // Posted at Loaded priority because the column headers exist as visual descendants
            // only after layout.
            tablePreview.TemplateApplied += (_, _) => Dispatcher.UIThread.Post(UpdatePreviewSortIndicators, DispatcherPriority.Loaded);
            tablePreview.AddHandler(KeyDownEvent, OnTablePreviewKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
            // The MVVM layer holds the rows, so the selected ones are pushed to it.
            tablePreview.SelectionChanged += (_, _) => ViewModel.PartialSort.SetGridSelection(tablePreview.SelectedItems.OfType<PreviewRowViewModel>());
            tablePreview.AddHandler(PointerWheelChangedEvent, OnTablePreviewPointerWheelChanged, RoutingStrategies.Tunnel, handledEventsToo: true);
            if (tablePreview.ContextMenu is { } contextMenu)
            {
                contextMenu.DataContext = ViewModel;
                // Pin and unpin rebuild the entries, so the chosen item has left the menu, which then
                // no longer closes by itself.
                contextMenu.AddHandler(MenuItem.ClickEvent, (_, _) => contextMenu.Close(), handledEventsToo: true);
            }
        }

        if (this.FindControl<ItemsControl>("RelatedFilesList") is { } relatedFiles)
        {
            // The related-file block is the related list's item template.
            relatedFiles.ItemTemplate = new FuncDataTemplate<RelatedFileViewModel>((_, _) => MainWindowContentBuilders.BuildRelatedFileBlock());
        }

        var editPattern = this.FindControl<TextBox>("EditPattern");
        if (editPattern is not null)
        {
            // The variable list inserts at the caret, so its position is kept in the view model.
            editPattern.PropertyChanged += (_, e) =>
            {
                // Only caret moves made while the box is focused are recorded, so programmatic
                // text changes elsewhere do not move the insertion point.
                if (e.Property == TextBox.CaretIndexProperty && editPattern.IsFocused)
                {
                    ViewModel.Directories.PatternCaretIndex = editPattern.CaretIndex;
                }
            };
            // Once the variable list closes, typing goes on at the insertion place.
            if (this.FindControl<DropDownButton>("BtnInsertVariable")?.Flyout is { } insertFlyout)
            {
                // Posted so the focus is applied after the flyout has finished closing and
                // restoring its own focus.
                insertFlyout.Closed += (_, _) => Dispatcher.UIThread.Post(() => FocusPatternAtCaret(editPattern));
            }
        }

        WireStep1Lists();
        Closing += OnWindowClosing;

        // Back from a file manager: a path may have changed.
        Activated += (_, _) => ViewModel.Navigation.RefreshIndicators();
    }

    /// <summary>
    /// Step 1's lists take their item templates from the builders: the chip for the priorities, the
    /// option check box for the MAME lists, a wrap panel for both; the pattern variables fill the
    /// insert list and the tie-break flyout shows the left-out criteria.
    /// </summary>
    private void WireStep1Lists()
    {
        var chip = new FuncDataTemplate<PriorityItemViewModel>((_, _) => MainWindowContentBuilders.BuildPriorityChip());
        foreach (var name in new[] { "ListPriorityLanguages", "ListPriorityCountries" })
        {
            if (this.FindControl<ItemsControl>(name) is { } list)
            {
                list.ItemTemplate = chip;
                list.ItemsPanel = new FuncTemplate<Panel?>(() => MainWindowContentBuilders.BuildHorizontalWrapPanel());
            }
        }

        var option = new FuncDataTemplate<SelectOptionItem<string>>((_, _) => MainWindowContentBuilders.BuildOptionCheckBox());
        foreach (var name in new[] { "ListMameCabinet", "ListMameCategories", "ListMameRatings" })
        {
            if (this.FindControl<ItemsControl>(name) is { } list)
            {
                list.ItemTemplate = option;
                list.ItemsPanel = new FuncTemplate<Panel?>(() => MainWindowContentBuilders.BuildHorizontalWrapPanel());
            }
        }

        if (this.FindControl<DropDownButton>("BtnInsertVariable")?.Flyout is MenuFlyout variables)
        {
            var directories = ViewModel.Directories;
            variables.ItemsSource = directories.Variables
                .Select(v => new MenuItem { Header = v, Command = directories.InsertVariableCommand, CommandParameter = v })
                .ToList();
        }

        if (this.FindControl<ContentControl>("TiebreakLeftOut") is { } leftOut)
        {
            leftOut.ContentTemplate = TiebreakLeftOutTemplate;
        }
    }

    /// <summary>Puts the text caret where the pattern said it was, once the variable list is gone.</summary>
    /// <remarks>
    /// Skipped when no caret position is known or when the pattern box is not enabled.
    /// </remarks>
    internal void FocusPatternAtCaret(TextBox editPattern)
    {
        int position = ViewModel.Directories.PatternCaretIndex;
        // A negative index means no caret position was recorded.
        if (position < 0 || !editPattern.IsEffectivelyEnabled)
        {
            return;
        }
        editPattern.Focus();
        // Clamped, since the text may have become shorter than the recorded position.
        editPattern.CaretIndex = Math.Min(position, editPattern.Text?.Length ?? 0);
        editPattern.ClearSelection();
    }

    private void OnTablePreviewContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is DataGrid grid && grid.ContextMenu is { } contextMenu)
        {
            contextMenu.DataContext = ViewModel;
        }
        // Only right-clicks on a row open the menu; the row is selected first so the menu commands
        // act on it. Clicks on headers or empty space are suppressed.
        if (e.Source is Visual source
            && (source as DataGridRow ?? source.FindAncestorOfType<DataGridRow>(includeSelf: false)) is { DataContext: PreviewRowViewModel row })
        {
            ViewModel.PreviewTable.SelectedRow = row;
            if (!ViewModel.CanOpenPreviewContextMenu)
            {
                e.Handled = true;
            }
            return;
        }
        e.Handled = true;
    }

    private void OnTablePreviewSorting(object? sender, DataGridColumnEventArgs e)
    {
        e.Handled = true; // The ViewModel reorders the rows itself; the DataGrid does not sort.
        // Columns.IndexOf gives the declared position, unaffected by DisplayIndex.
        if (sender is DataGrid grid)
        {
            ViewModel.PreviewTable.SortPreviewByColumn(grid.Columns.IndexOf(e.Column));
        }
    }

    /// <summary>
    /// Shows the current sort on the column headers through their
    /// "sort-ascending" and "sort-descending" style classes.
    /// </summary>
    internal void UpdatePreviewSortIndicators()
    {
        var grid = this.FindControl<DataGrid>("TablePreview");
        if (grid is null)
        {
            return;
        }

        PreviewTableViewModel table = ViewModel.PreviewTable;
        foreach (var header in grid.GetVisualDescendants().OfType<DataGridColumnHeader>())
        {
            // Headers are matched to columns by header content, so two columns with equal headers
            // would map to the first one.
            DataGridColumn? column = header.Content is null ? null : grid.Columns.FirstOrDefault(c => Equals(c.Header, header.Content));
            // CurrentSortColumn is compared with declared column indexes, matching the value
            // passed in OnTablePreviewSorting.
            bool sorted = column is not null && grid.Columns.IndexOf(column) == table.CurrentSortColumn;
            header.Classes.Set("sort-ascending", sorted && table.IsSortAscending);
            header.Classes.Set("sort-descending", sorted && !table.IsSortAscending);
        }
    }

    private void OnTablePreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier leaves the key to the grid's own handling, such as Shift-Space range
        // selection.
        if (e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        PreviewGroupHeaderViewModel? group = ViewModel.PreviewTable.SelectedGroupHeader;
        if (group is null)
        {
            if (e.Key == Key.Space)
            {
                ViewModel.PartialSort.ToggleGridSelection();
                e.Handled = true;
            }
            return;
        }
        // On a group header, Left collapses, Right expands and Space toggles; other keys fall
        // through to the grid.
        bool? expand = e.Key switch
        {
            Key.Left => false,
            Key.Right => true,
            Key.Space => !group.IsExpanded,
            _ => null,
        };
        if (expand is { } isExpanded)
        {
            ViewModel.PreviewTable.SetGroupExpanded(group, isExpanded);
            e.Handled = true;
        }
    }

    private void OnTablePreviewPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is DataGrid grid)
        {
            SuspendPreviewTooltips(grid);
        }
    }

    /// <summary>
    /// Disables the tooltip service of the grid while it is being scrolled, and re-enables it
    /// once the last scroll notch is older than <see cref="PreviewTooltipResumeDelay"/>.
    /// A tooltip still open is closed: its control was discarded and would show elsewhere.
    /// </summary>
    internal void SuspendPreviewTooltips(DataGrid grid)
    {
        // Tooltips are closed only on the first notch of a scroll; later notches just restart the
        // timer.
        if (ToolTip.GetServiceEnabled(grid))
        {
            ToolTip.SetServiceEnabled(grid, false);
            foreach (Control control in grid.GetVisualDescendants().OfType<Control>())
            {
                if (ToolTip.GetIsOpen(control))
                {
                    ToolTip.SetIsOpen(control, false);
                }
            }
        }

        // One timer is created lazily and reused; it captures the first grid it was given.
        if (_previewTooltipResumeTimer is null)
        {
            _previewTooltipResumeTimer = new DispatcherTimer { Interval = PreviewTooltipResumeDelay };
            _previewTooltipResumeTimer.Tick += (_, _) =>
            {
                _previewTooltipResumeTimer!.Stop();
                ToolTip.SetServiceEnabled(grid, true);
            };
        }
        // Stop then Start restarts the countdown, so tooltips resume 200 ms after the last notch,
        // not the first.
        _previewTooltipResumeTimer.Stop();
        _previewTooltipResumeTimer.Start();
    }

    /// <summary>
    /// Tracks the entries collection of the current view model for autoscroll and re-subscribes
    /// if it is replaced (e.g. on an injected view model provided after construction).
    /// </summary>
    private void SubscribeToLogEntries(MainViewModel? newVm)
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.Log.Entries.CollectionChanged -= OnLogEntriesCollectionChanged;
        }

        _subscribedViewModel = newVm;

        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.Log.Entries.CollectionChanged += OnLogEntriesCollectionChanged;
        }
    }

    private void OnLogEntriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add || _logViewerList is null)
        {
            return;
        }

        // Interlocked.Exchange collapses a burst of Add notifications into one posted scroll; only
        // the call that finds the flag at 0 posts, and the flag is reset inside the posted action
        // so the next burst can post again.
        if (System.Threading.Interlocked.Exchange(ref _logScrollPending, 1) == 0)
        {
            // Only the latest added entry gets the autoscroll, deferred past Avalonia's layout.
            Dispatcher.UIThread.Post(() =>
            {
                // Reset before reading the entries, so an entry added while this action runs posts
                // a new scroll instead of being missed.
                System.Threading.Volatile.Write(ref _logScrollPending, 0);

                if (_logViewerList is not null && ViewModel.Log.Entries.Count > 0)
                {
                    // Reads the collection at run time rather than the event's new items, so the
                    // scroll targets the last entry after the whole burst; Count > 0 guards a
                    // collection cleared between post and run.
                    _logViewerList.ScrollIntoView(ViewModel.Log.Entries[^1]);
                }
            }, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The priority chip holding the visual source of a pointer event, or null:
    /// priority chips are the <see cref="PriorityChipClass"/> controls of the view.
    /// </summary>
    private static Border? FindPriorityChip(object? source) => (source as Visual)?
        .GetSelfAndVisualAncestors()
        .OfType<Border>()
        .FirstOrDefault(border => border.Classes.Contains(PriorityChipClass));

    private static PriorityItemViewModel? PriorityChipItem(object? source) => FindPriorityChip(source)?.DataContext as PriorityItemViewModel;

    /// <summary>
    /// Records the chip under the press of the left button. The drag does not start at the
    /// press, only once the pointer has moved.
    /// </summary>
    private void OnPriorityChipPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Reset on every press so a drag cannot start from a chip recorded by an earlier press.
        _pressedChipItem = null;
        // A press on a button inside a chip (such as its remove button) must not begin a drag.
        bool pressedOnButton = (e.Source as Visual)
            ?.GetSelfAndVisualAncestors()
            .OfType<Avalonia.Controls.Button>()
            .Any() ?? false;
        if (pressedOnButton
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || FindPriorityChip(e.Source) is not { } chip)
        {
            return;
        }
        // Focused so that the keyboard handlers of the chips apply.
        chip.Focus();
        _pressedChipItem = chip.DataContext as PriorityItemViewModel;
        _pressedChipPoint = e.GetPosition(this);
    }

    /// <summary>Starts the drag once the pointer has moved past the drag threshold.</summary>
    private async void OnPriorityChipPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedChipItem is not { } item || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }
        Point moved = e.GetPosition(this) - _pressedChipPoint;
        // Movements under the drag threshold on both axes count as a click, so pressing a chip to
        // focus it does not start a drag.
        if (Math.Abs(moved.X) < PriorityChipDragThreshold && Math.Abs(moved.Y) < PriorityChipDragThreshold)
        {
            return;
        }
        // Cleared before the await so further move events during the drag cannot start another
        // one.
        _pressedChipItem = null;

        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(PriorityChipDataFormat, item.Code));
        _draggedChipItem = item;
        try
        {
            await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Move);
        }
        finally
        {
            // Cleared in finally so a cancelled or failed drag leaves no stale dragged chip for
            // later drag-over checks.
            _draggedChipItem = null;
        }
    }

    /// <summary>
    /// Both chips of a drag over or onto a chip, when it carries one of this list and
    /// if the target is a chip of this same list.
    /// </summary>
    private (PriorityItemViewModel Dragged, PriorityItemViewModel Target)? PriorityChipDrop(DragEventArgs e)
    {
        // Accepts a drop only when this window started the drag, the payload code matches the
        // dragged chip, and both chips share a non-null Owner; anything else, including drags from
        // another window, gives null.
        if (_draggedChipItem is not { Owner: not null and var owner } dragged
            || e.DataTransfer.TryGetValue(PriorityChipDataFormat) != dragged.Code
            || PriorityChipItem(e.Source) is not { } target
            || owner != target.Owner)
        {
            return null;
        }
        return (dragged, target);
    }

    /// <summary>Accepts the move only above a chip of the dragged chip's own list.</summary>
    private void OnPriorityChipDragOver(object? sender, DragEventArgs e)
    {
        // Payloads without the chip format are left unhandled for other drop targets.
        if (!e.DataTransfer.Contains(PriorityChipDataFormat))
        {
            return;
        }
        // Handled with None over foreign targets, so the cursor shows the move as refused instead
        // of falling to other handlers.
        e.DragEffects = PriorityChipDrop(e) is null ? DragDropEffects.None : DragDropEffects.Move;
        e.Handled = true;
    }

    /// <summary>Moves the chip where the chip it has been dropped onto is.</summary>
    private void OnPriorityChipDrop(object? sender, DragEventArgs e)
    {
        if (PriorityChipDrop(e) is not (var dragged, var target))
        {
            return;
        }
        PriorityListViewModel owner = dragged.Owner!;
        // The indexes are read at drop time, because the list may have changed during the drag.
        owner.MovePriorityItem(owner.PriorityItems.IndexOf(dragged), owner.PriorityItems.IndexOf(target));
        e.Handled = true;
    }

    /// <summary>
    /// Keyboard alternative to the drag: the chip being focused, Ctrl with the arrow keys moves it
    /// within its list, Ctrl-Home moves it back to the top and Delete or Backspace removes it.
    /// </summary>
    private void OnPriorityChipKeyDown(object? sender, KeyEventArgs e)
    {
        if (PriorityChipItem(e.Source) is not { } item)
        {
            return;
        }
        var modifiers = e.KeyModifiers;
        // Delete and Backspace remove the chip with or without modifiers.
        if (e.Key is Key.Delete or Key.Back)
        {
            item.RemoveCommand.Execute(null);
        }
        else if (modifiers.HasFlag(KeyModifiers.Control) && e.Key is Key.Left or Key.Up)
        {
            item.MoveUpCommand.Execute(null);
        }
        else if (modifiers.HasFlag(KeyModifiers.Control) && e.Key is Key.Right or Key.Down)
        {
            item.MoveDownCommand.Execute(null);
        }
        else if (modifiers.HasFlag(KeyModifiers.Control) && e.Key == Key.Home)
        {
            item.MoveToTopCommand.Execute(null);
        }
        else
        {
            return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// A click on the "Decided games" checkbox closes the flyout of the tiebreak order button.
    /// </summary>
    private void OnDecidedGamesClick(object? sender, RoutedEventArgs e)
    {
        // Posted to run after the checkbox's toggle.
        Dispatcher.UIThread.Post(() => this.FindControl<Avalonia.Controls.Button>("BtnTiebreakOrder")?.Flyout?.Hide());
    }

    /// <summary>
    /// Closing during a run stops it first; closing while a run is still writing to disk asks
    /// first (not on an OS shutdown) and closes once the writes have settled.
    /// </summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // While writes are pending the close is cancelled and retried later by CloseWhenIdle;
        // _isIdleForClosing lets that second Close pass straight through to the save below.
        if (!_isIdleForClosing && ViewModel.Execution.IsWritingToDisk)
        {
            e.Cancel = true;
            // Guards against a second close request starting a second prompt and wait while one is
            // already in progress.
            if (!_isClosingWhenIdle)
            {
                // An OS shutdown gets no prompt; the close still waits for the writes to settle.
                CloseWhenIdle(ask: e.CloseReason != WindowCloseReason.OSShutdown);
            }
            return;
        }

        // Detached first, so stopping the run cannot trigger autoscroll posts on a closing window.
        SubscribeToLogEntries(null);
        if (ViewModel.Execution.IsRunning)
        {
            ViewModel.Execution.Stop();
        }
        // Size is saved only when positive, so a zero or unset size never overwrites the stored
        // one.
        if (Width > 0)
        {
            ViewModel.WindowWidth = (int)Width;
        }
        if (Height > 0)
        {
            ViewModel.WindowHeight = (int)Height;
        }
        // Final write of the configuration.
        ViewModel.SaveConfigurationAsync().GetAwaiter().GetResult();
    }

    /// <summary>Asks if requested, and closes once the pending writes have settled.</summary>
    private async void CloseWhenIdle(bool ask)
    {
        _isClosingWhenIdle = true;
        try
        {
            // A refusal leaves the window open; the finally still clears the flag so a later close
            // can ask again.
            if (!await ViewModel.Execution.ConfirmCloseWhileWritingAsync(ask))
            {
                return;
            }
            await ViewModel.Execution.WhenIdleAsync();
            // Set before Close so OnWindowClosing skips the writing check even if IsWritingToDisk
            // has not yet turned false.
            _isIdleForClosing = true;
            Close();
        }
        finally
        {
            _isClosingWhenIdle = false;
        }
    }
}
