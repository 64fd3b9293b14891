using System.ComponentModel;
using System.Globalization;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

public sealed class LocalizationService(string language) : ILocalizationService
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public static string LocaleOf(CultureInfo culture) => throw new NotImplementedException();

    public string Language => throw new NotImplementedException();
    public IReadOnlyList<string> Languages => throw new NotImplementedException();
    public void SetLanguage(string language) => throw new NotImplementedException();
    public string Tr(string key) => throw new NotImplementedException();
    public string Tr(string key, params (string Name, object? Value)[] args) => throw new NotImplementedException();
    public string Format(LocalizedMessage message) => throw new NotImplementedException();
}
