using System.ComponentModel;
using RomSieve.Core.Models;

namespace RomSieve.Core.Abstractions;

/// <summary>UI text by dotted key in the current language; raises PropertyChanged on a switch.</summary>
public interface ILocalizationService : INotifyPropertyChanged
{
    /// <summary>Current language code ("en", "fr").</summary>
    string Language { get; }

    /// <summary>Every language that has a string table.</summary>
    IReadOnlyList<string> Languages { get; }

    /// <summary>Switches the language; unknown codes fall back to English.</summary>
    void SetLanguage(string language);

    /// <summary>The text for a key: current language, else English, else the key itself.</summary>
    string Tr(string key);

    /// <summary>The text for a key with its <c>{name}</c> placeholders filled.</summary>
    string Tr(string key, params (string Name, object? Value)[] args);

    /// <summary>A message in the current language (verbatim text as it stands).</summary>
    string Format(LocalizedMessage message);
}
