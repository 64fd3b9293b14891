/*
 * Represents one entry of a priority list, with a fixed code, an editable label and a rank index,
 * where 0 means unranked and 1 upward is the position. The commands do nothing themselves and pass
 * this item to the owner list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RomSieve.App.ViewModels;

public sealed partial class PriorityItemViewModel : ViewModelBase
{
    public PriorityItemViewModel(string code, string label, int rankIndex = 0, PriorityListViewModel? owner = null)
    {
        Code = code;
        _label = label;
        _rankIndex = rankIndex;
        Owner = owner;
    }

    public string Code { get; }

    public PriorityListViewModel? Owner { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RankedDisplayText))]
    private string _label;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RankedDisplayText))]
    [NotifyPropertyChangedFor(nameof(CanMoveUp))]
    private int _rankIndex;

    /// <summary>
    /// A rank of 3 gives "3. CODE - Label", while an unranked item (rank 0) omits the number.
    /// </summary>
    public string RankedDisplayText => RankIndex > 0
        ? $"{RankIndex}. {Code} - {Label}"
        : $"{Code} - {Label}";

    public bool CanMoveUp => RankIndex > 1;

    /// <summary>
    /// Depends on the owner's item count, which RankIndex changes do not signal. With 4 ranked
    /// items, rank 4 and rank 0 both give false.
    /// </summary>
    public bool CanMoveDown => Owner is not null && RankIndex > 0 && RankIndex < Owner.PriorityItems.Count;

    [ObservableProperty]
    private bool _isSelected;

    public override string ToString() => RankedDisplayText;

    [RelayCommand]
    private void Add() => Owner?.AddSelected(this);

    [RelayCommand]
    private void Remove() => Owner?.RemoveSelected(this);

    [RelayCommand]
    private void MoveToTop() => Owner?.MoveToTop(this);

    [RelayCommand]
    private void MoveUp() => Owner?.MoveUp(this);

    [RelayCommand]
    private void MoveDown() => Owner?.MoveDown(this);

    /// <summary>
    /// Call this after the owner's list changes, so bound controls re-read both move flags.
    /// </summary>
    internal void RefreshPosition()
    {
        OnPropertyChanged(nameof(CanMoveUp));
        OnPropertyChanged(nameof(CanMoveDown));
    }
}
