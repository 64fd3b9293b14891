using System.Collections.ObjectModel;

namespace RomSieve.App.ViewModels;

/// <summary>An ordered list of language or country codes (chips).</summary>
public sealed class PriorityListViewModel : ViewModelBase
{
    /// <summary>The ranked items.</summary>
    public ObservableCollection<PriorityItemViewModel> PriorityItems { get; } = [];

    /// <summary>Adds an item at the end.</summary>
    public void AddSelected(PriorityItemViewModel item) => PriorityItems.Add(item);

    /// <summary>Removes an item.</summary>
    public void RemoveSelected(PriorityItemViewModel item) => PriorityItems.Remove(item);

    /// <summary>Moves an item first.</summary>
    public void MoveToTop(PriorityItemViewModel item) => MovePriorityItem(PriorityItems.IndexOf(item), 0);

    /// <summary>Moves an item one up.</summary>
    public void MoveUp(PriorityItemViewModel item) => MovePriorityItem(PriorityItems.IndexOf(item), PriorityItems.IndexOf(item) - 1);

    /// <summary>Moves an item one down.</summary>
    public void MoveDown(PriorityItemViewModel item) => MovePriorityItem(PriorityItems.IndexOf(item), PriorityItems.IndexOf(item) + 1);

    /// <summary>Moves the item at <paramref name="fromIndex"/> to <paramref name="toIndex"/>.</summary>
    public void MovePriorityItem(int fromIndex, int toIndex)
    {
        if (fromIndex >= 0 && toIndex >= 0 && fromIndex < PriorityItems.Count && toIndex < PriorityItems.Count && fromIndex != toIndex)
        {
            PriorityItems.Move(fromIndex, toIndex);
        }
    }
}
