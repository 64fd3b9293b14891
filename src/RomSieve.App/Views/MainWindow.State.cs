/*
 * Holds the window's state: the view models it is subscribed to, the log autoscroll flag, the
 * priority-chip drag state and the close-when-idle flags.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using RomSieve.App.ViewModels;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    internal const int RelatedColumnDisplayIndex = 4;

    private readonly MainViewModel _initialViewModel;
    private ListBox? _logViewerList;
    private MainViewModel? _subscribedViewModel;
    private MainViewModel? _themedViewModel;
    /// <summary>
    /// Set to 1 while a log autoscroll is posted, so a burst of added entries queues only one
    /// scroll.
    /// </summary>
    private int _logScrollPending;
    private DispatcherTimer? _previewTooltipResumeTimer;

    // Priority chip drag-to-reorder state.
    private PriorityItemViewModel? _pressedChipItem;
    private Point _pressedChipPoint;
    private const string PriorityChipClass = "priority-chip";
    private PriorityItemViewModel? _draggedChipItem;
    private const double PriorityChipDragThreshold = 4d;

    private bool _isClosingWhenIdle;
    /// <summary>
    /// Set once pending writes have settled, so the next Closing event goes through.
    /// </summary>
    private bool _isIdleForClosing;

    private static Action<object>? _sharedCallback;
}
