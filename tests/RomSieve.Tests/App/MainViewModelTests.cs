/*
 * Builds the main view model through the app's own factory over a config file in a temporary
 * folder, so each test starts with no saved settings. Persistence is checked by creating a second
 * instance on the same path. The tests cover saving and reloading settings, the fallback release
 * page, re-rendering after a language change, how the step indicator follows the folders, and
 * crash reports with their deduplication.
 */
using RomSieve.App;
using RomSieve.App.Services;
using RomSieve.App.ViewModels;
using RomSieve.Core.Models;
using RomSieve.Core.Services;

namespace RomSieve.Tests.App;

/// <summary>The window's view model as CreateMainViewModel builds it, over a temporary config folder.</summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// Each test gets a new class instance and so its own folder, which Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("romsieve-app-").FullName;

    private string ConfigPath => Path.Combine(_dir, "config.json");

    /// <summary>
    /// TestDialogs records the URLs it is asked to open, which the release-page test reads back.
    /// </summary>
    private MainViewModel Create() => AppServiceCollectionExtensions.CreateMainViewModel(new TestDialogs(), ConfigPath);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task SettingsWrittenOnSaveAreReadBackByANewInstance()
    {
        var first = Create();
        first.UiTheme = UiTheme.Dark;
        first.Language = "fr";
        first.WindowWidth = 1111;
        first.WindowHeight = 777;
        first.IsSimpleMode = true;
        first.Updates.CheckOnStartup = false;
        first.Directories.SourceDir = _dir;
        first.LoadDatFilePath(Path.Combine(_dir, "set.dat"));
        // Must finish before the second instance reads the same config path.
        await first.SaveConfigurationAsync();

        var second = Create();
        Assert.Equal(UiTheme.Dark, second.UiTheme);
        Assert.Equal("fr", second.Language);
        Assert.Equal((1111, 777), (second.WindowWidth, second.WindowHeight));
        Assert.True(second.IsSimpleMode);
        Assert.False(second.Updates.CheckOnStartup);
        Assert.Equal(_dir, second.Directories.SourceDir);
        // The dat path is saved even though no file exists there.
        Assert.Equal(Path.Combine(_dir, "set.dat"), second.Settings.DatFile);
    }

    [Fact]
    public async Task WithNoReleaseTheReleasePageIsTheCheckedRepositorys()
    {
        var dialogs = new TestDialogs();
        await AppServiceCollectionExtensions.CreateMainViewModel(dialogs, ConfigPath).Updates.OpenReleasePageAsync();
        // With no release known, the page opened is the releases list of the repository checked
        // for updates.
        Assert.Equal(["https://github.com/galrivio/romsieve/releases"], dialogs.OpenedUrls);
    }

    [Fact]
    public void LanguageSwitchReRendersTheLogAndTheUiStrings()
    {
        var vm = Create();
        vm.Language = "en";
        vm.Log.Append(LogLevel.Error, LocalizedMessage.Create("help.title"));
        var english = vm.Log.Entries[0].FormattedLine;
        var englishTab = vm.UiStrings["main.tab_scan"];

        // Switching after the entry was appended shows that entries are re-rendered, not frozen at
        // append time.
        vm.Language = "fr";

        Assert.NotEqual(english, vm.Log.Entries[0].FormattedLine);
        Assert.Equal("[ERROR] " + vm.Localization.Tr("help.title"), vm.Log.Entries[0].FormattedLine);
        Assert.NotEqual(englishTab, vm.UiStrings["main.tab_scan"]);
    }

    [Fact]
    public void StepIndicatorPointsAtTheFirstMissingFolder()
    {
        var vm = Create();
        vm.Directories.SourceDir = Path.Combine(_dir, "missing");
        // A missing source folder puts a warning on step 1. An empty destination lowers it to
        // info, and both folders set clear it.
        Assert.Equal((StepNames.Step1, StepIndicatorTone.Warning), (vm.Navigation.IndicatorStep, vm.Navigation.IndicatorTone));
        Assert.True(vm.Navigation.IsIndicatorOnStep1);

        vm.Directories.SourceDir = _dir;
        vm.Directories.DestinationDir = string.Empty;
        Assert.Equal(StepIndicatorTone.Info, vm.Navigation.IndicatorTone);

        vm.Directories.DestinationDir = Path.Combine(_dir, "out");
        Assert.Equal(StepIndicatorTone.None, vm.Navigation.IndicatorTone);
        Assert.False(vm.Navigation.IsIndicatorOnStep1);
        // SubWorkDir shows the last folder name of the source.
        Assert.Equal(Path.GetFileName(_dir), vm.Navigation.SubWorkDir);
    }

    [Fact]
    public void CrashBeforeTheWindowWritesAReportAndTheFallbackLine()
    {
        var fallback = new StringWriter();
        var handler = new CrashHandler(new CrashReportService(Path.Combine(_dir, "crashes")), fallback);

        var report = handler.Report(new InvalidOperationException("boom"));

        Assert.True(File.Exists(report));
        Assert.Contains("boom", File.ReadAllText(report!));
        Assert.Contains("boom", fallback.ToString());
    }

    [Fact]
    public void AnExceptionComingBackUnobservedInItsTaskIsReportedOnce()
    {
        var handler = new CrashHandler(new CrashReportService(Path.Combine(_dir, "crashes")), new StringWriter());
        var exception = new InvalidOperationException("boom");

        Assert.NotNull(handler.Report(exception));
        // An AggregateException wrapping an exception already reported returns null. One with a
        // new inner exception is reported, which makes two files.
        Assert.Null(handler.Report(new AggregateException(exception)));
        Assert.NotNull(handler.Report(new AggregateException(new InvalidOperationException("other"))));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_dir, "crashes")).Length);
    }
}
