using CommunityToolkit.Mvvm.ComponentModel;
using RomSieve.Core.Abstractions;

namespace RomSieve.App.ViewModels;

/// <summary>
/// Indexer source for the XAML <c>{Binding UiStrings[some.key]}</c> usage: each key is looked up in the
/// localization service, and <see cref="NotifyUpdated"/> makes every bound key re-evaluate after a
/// language switch.
/// </summary>
public sealed class UiStringsIndexer : ObservableObject
{
	private readonly ILocalizationService _localization;

	public UiStringsIndexer(ILocalizationService localization)
	{
		_localization = localization;
	}

	public string? this[string key] => _localization.Tr(key);

	public void NotifyUpdated()
	{
		// An empty property name tells bindings that every property changed, covering all indexer
		// keys at once.
		OnPropertyChanged(string.Empty); // invalidate all indexer bindings
		// "Item" and "Item[]" are the names XAML bindings watch for indexer changes, so both are
		// raised.
		OnPropertyChanged("Item");
		OnPropertyChanged("Item[]");
	}
}
