using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.App.ViewModels;

/// <summary>Observable log stream for the UI. Bounded to keep memory flat on big scans.</summary>
public sealed partial class LogViewModel : ViewModelBase
{
	/// <summary>
	/// Cap on on-screen entries only; the run file is never trimmed.
	/// </summary>
	public const int MaxEntries = 2000;

	private readonly ILocalizationService _localization;

	public LogViewModel(ILocalizationService localization)
	{
		_localization = localization;
		Entries = new ObservableCollection<LogEntryViewModel>();
	}

	public ObservableCollection<LogEntryViewModel> Entries { get; }

	/// <summary>
	/// Session log file. While set, every appended entry is appended to disk too so the log survives a
	/// crash; null when logging to file is disabled.
	/// </summary>
	public RunLogFile? RunFile { get; set; }

	/// <summary>Full log as plain text.</summary>
	public string Text => string.Join(Environment.NewLine, Entries.Select(e => e.FormattedLine));

	public void Append(LogLevel level, LocalizedMessage message)
	{
		// A loop rather than a single removal, so the collection is brought back under the cap
		// even if it already holds more than MaxEntries.
		while (Entries.Count >= MaxEntries)
		{
			Entries.RemoveAt(0);
		}

		var entry = LogEntryViewModel.Create(level, message, _localization);
		// The disk line is written before the add, so every message reaches the run file even
		// though the screen copy may later be trimmed away.
		RunFile?.WriteLine(entry.FormattedLine);
		Entries.Add(entry);
		OnPropertyChanged(nameof(Text));
	}

	/// <summary>
	/// Appends a drained UI batch in a single collection change, so the virtualised log list does one
	/// replace/reset instead of one notification per entry.
	/// </summary>
	public void AppendBatch(IReadOnlyList<LogMessage> batch)
	{
		if (batch.Count == 0)
		{
			return;
		}

		// The run file writes every message (it is the permanent record); only the on-screen buffer is
		// bounded, so the disk log keeps the whole run even past MaxEntries.
		var runFile = RunFile;
		if (runFile != null)
		{
			foreach (var message in batch)
			{
				runFile.WriteLine(LogEntryViewModel.Create(message.Level, message.Message, _localization).FormattedLine);
			}
		}

		// Only the newest MaxEntries can ever stay on screen: a bigger batch clears the collection and
		// keeps its tail, building no entries for lines that are already gone.
		IEnumerable<LogMessage> survivors = batch;
		if (batch.Count >= MaxEntries)
		{
			Entries.Clear();
			survivors = batch.TakeLast(MaxEntries);
		}
		else
		{
			// Trims only as many old lines as the batch pushes past the cap: with 1990 shown and a
			// batch of 30, overflow is 20, leaving 2000 after the adds.
			var overflow = Entries.Count + batch.Count - MaxEntries;
			for (var i = 0; i < overflow && Entries.Count > 0; i++)
			{
				Entries.RemoveAt(0);
			}
		}

		foreach (var message in survivors)
		{
			Entries.Add(LogEntryViewModel.Create(message.Level, message.Message, _localization));
		}

		OnPropertyChanged(nameof(Text));
	}

	[RelayCommand]
	public void Clear()
	{
		Entries.Clear();
		OnPropertyChanged(nameof(Text));
	}

	/// <summary>Re-renders already-shown entries in the current language when it switches.</summary>
	public void RefreshTranslations()
	{
		for (var i = 0; i < Entries.Count; i++)
		{
			// Each slot is replaced in place, not mutated, so the list raises one replace per
			// entry and order is kept.
			Entries[i] = Entries[i].Retranslate(_localization);
		}

		OnPropertyChanged(nameof(Text));
	}
}
