using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>UI text from the string tables embedded in Core (<c>RomSieve.Core.Strings.&lt;lang&gt;.json</c>).</summary>
public sealed class LocalizationService : ILocalizationService
{
    private const string ResourcePrefix = "RomSieve.Core.Strings.";
    private const string English = "en";

    internal static readonly Dictionary<string, Dictionary<string, string>> EmbeddedTables = LoadTables();

    private readonly Dictionary<string, Dictionary<string, string>> _tables;
    private string _language;

    /// <summary>Starts in the given language ("en", "fr"); unknown codes fall back to English.</summary>
    public LocalizationService(string language) : this(language, EmbeddedTables)
    {
    }

    /// <summary>Over the given tables (language → key → text), for tests.</summary>
    internal LocalizationService(string language, Dictionary<string, Dictionary<string, string>> tables)
    {
        _tables = tables;
        Languages = tables.Keys.Order(StringComparer.Ordinal).ToList();
        _language = Resolve(language);
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The table language for a culture: "fr" for any French culture, otherwise "en".</summary>
    public static string LocaleOf(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "fr" ? "fr" : English;

    /// <inheritdoc />
    public string Language => _language;

    /// <inheritdoc />
    public IReadOnlyList<string> Languages { get; }

    /// <inheritdoc />
    public void SetLanguage(string language)
    {
        var resolved = Resolve(language);
        if (resolved == _language) return;
        _language = resolved;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        // Bindings on the indexer (UiStrings[key]) listen for "Item[]".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <inheritdoc />
    public string Tr(string key) =>
        _tables.TryGetValue(_language, out var table) && table.TryGetValue(key, out var text) ? text
        : _tables.TryGetValue(English, out var en) && en.TryGetValue(key, out var fallback) ? fallback
        : key;

    /// <inheritdoc />
    public string Tr(string key, params (string Name, object? Value)[] args)
    {
        var text = Tr(key);
        // Invariant formatting: the arguments are paths, versions, counts and checksums; a nested
        // message (an item's reason) is rendered in the current language.
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}",
                value is LocalizedMessage nested ? Format(nested) : Convert.ToString(value, CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
        return text;
    }

    /// <inheritdoc />
    public string Format(LocalizedMessage message) =>
        message.Text ?? Tr(message.Key, [.. message.Args]);

    private string Resolve(string language) =>
        _tables.ContainsKey(language ?? string.Empty) ? language! : English;

    private static Dictionary<string, Dictionary<string, string>> LoadTables()
    {
        var assembly = typeof(LocalizationService).Assembly;
        var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal) || !name.EndsWith(".json", StringComparison.Ordinal))
                continue;
            using var stream = assembly.GetManifestResourceStream(name)!;
            tables[name[ResourcePrefix.Length..^".json".Length]] =
                JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        }
        return tables;
    }
}
