/*
 * Checks that LocalizationService maps a culture to a language, fills named arguments into
 * translated text, and keeps its embedded English and French tables in step. It also checks that
 * lookups fall back from French to English and then to the key itself, and that changing language
 * raises property-change events. Each test builds its own service, so no state is shared between
 * tests.
 */
using System.ComponentModel;
using System.Globalization;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.Services;

public class LocalizationServiceTests
{
    [Fact]
    public void French_text_gets_its_arguments()
    {
        // LocaleOf reduces the regional culture fr-CA to its bare language, which is why Language
        // reads "fr" rather than "fr-CA".
        var service = new LocalizationService(LocalizationService.LocaleOf(CultureInfo.GetCultureInfo("fr-CA")));
        Assert.Equal("fr", service.Language);
        Assert.Equal("RomSieve 2.1.0 est disponible.", service.Tr("update.notification_message", ("version", "2.1.0")));
        Assert.Equal("Le serveur a répondu HTTP 503.",
            service.Format(LocalizedMessage.Create("update.error_http", ("status", 503))));
        // A verbatim message skips table lookup, so its text comes back exactly as given.
        Assert.Equal("disk full", service.Format(LocalizedMessage.Verbatim("disk full")));
    }

    [Fact]
    public void English_and_French_tables_hold_the_same_keys()
    {
        var tables = LocalizationService.EmbeddedTables;
        Assert.Equal(["en", "fr"], new LocalizationService("en").Languages);
        // Both key sets are sorted before comparing, so order inside the tables does not matter,
        // but a key added to only one language fails here.
        Assert.Equal(tables["en"].Keys.Order(), tables["fr"].Keys.Order());
        Assert.Contains("config.newer_version", tables["en"].Keys);
    }

    [Fact]
    public void Missing_French_falls_back_to_English_then_to_the_key()
    {
        // Tables passed to the constructor take the place of the embedded ones, so the fallback
        // can be tested on a tiny known set.
        var service = new LocalizationService("fr", new()
        {
            ["en"] = new() { ["a.only_en"] = "English {n}", ["a.both"] = "Both" },
            ["fr"] = new() { ["a.both"] = "Les deux" },
        });
        Assert.Equal("English 3", service.Tr("a.only_en", ("n", 3)));
        // A key found in neither table is returned unchanged.
        Assert.Equal("a.nowhere", service.Tr("a.nowhere"));
        Assert.Equal("Les deux", service.Tr("a.both"));
    }

    [Fact]
    public void Switching_language_notifies_and_unknown_codes_mean_English()
    {
        // There is no "de" table, so the service settles on English; the invariant culture maps to
        // English too.
        var service = new LocalizationService("de");
        Assert.Equal("en", service.Language);
        Assert.Equal("en", LocalizationService.LocaleOf(CultureInfo.InvariantCulture));
        var changed = new List<string?>();
        service.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        service.SetLanguage("fr");
        Assert.Equal("À jour", service.Tr("update.up_to_date_title"));
        // "Item[]" is the property name for the indexer, so bindings that go through the indexer
        // refresh every translated string.
        Assert.Equal(["Language", "Item[]"], changed);
        // Setting the language it already has raises no events, so the count stays at 2.
        service.SetLanguage("fr");
        Assert.Equal(2, changed.Count);
    }
}
