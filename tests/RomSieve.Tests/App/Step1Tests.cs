/*
 * Checks the first step of the window, the settings choices, through the view model that
 * CreateMainViewModel builds. It verifies that each choice reaches SortSettings and its cloned
 * snapshot, that linked options update together, and that choices survive a save and a rebuild.
 * Each test uses a config file in its own temp folder, and creating a second view model on that
 * same path acts as a restart.
 */
using RomSieve.App;
using RomSieve.App.ViewModels;
using RomSieve.Core.Models;

namespace RomSieve.Tests.App;

/// <summary>Step 1 through the window's view model, as CreateMainViewModel builds it.</summary>
public sealed class Step1Tests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("romsieve-step1-").FullName;

    /// <summary>
    /// Each call builds a new view model on the same config path, so a later Create reads what an
    /// earlier one saved.
    /// </summary>
    private MainViewModel Create() => AppServiceCollectionExtensions.CreateMainViewModel(new TestDialogs(), Path.Combine(_dir, "config.json"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Picks the option whose Value is the enum cast to int. Single fails on a missing or
    /// duplicated option.
    /// </summary>
    private static void Choose(OptionChoiceViewModel choice, int value) => choice.Selected = choice.Options.Single(o => o.Value == value);

    [Fact]
    public async Task StepOneChoicesReachTheRunSnapshotAndComeBackAfterARestart()
    {
        var vm = Create();
        Choose(vm.Directories.Convention, (int)NamingConvention.NoIntro);
        Choose(vm.Directories.Transfer, (int)TransferMode.Move);
        vm.Filters.KeepPirate = true;
        vm.Filters.Cabinet.Options.Single(o => o.Value == "vertical").IsKept = false;
        vm.Filters.Cabinet.Options.Single(o => o.Value == "Trackball").IsKept = false;
        vm.Directories.PatternCaretIndex = 0;
        vm.Directories.InsertVariableCommand.Execute("{year}");

        // The filters follow the convention, and the run's snapshot holds every choice.
        Assert.True(vm.Filters.IsNoIntroShown);
        var run = vm.Settings.Clone();
        // KeepPirate set to true shows up inverted, as NoIntroExcludePirate false.
        Assert.Equal((NamingConvention.NoIntro, TransferMode.Move, false), (run.NamingConvention, run.TransferMode, run.NoIntroExcludePirate));
        // With vertical unchecked, only horizontal remains allowed, and the unchecked Trackball
        // becomes an excluded control.
        Assert.Equal((MameOrientationRequirement.Horizontal, MameControls.Trackball), (run.MameOrientation, run.MameExcludedControls));
        // The variable is inserted at the caret, index 0, ahead of the default pattern.
        Assert.StartsWith("{year}" + SortSettings.DefaultPattern, run.Pattern);
        // The caret moves past the inserted text: 0 plus the six characters of {year} gives 6.
        Assert.Equal(6, vm.Directories.PatternCaretIndex);

        await vm.SaveConfigurationAsync();
        // A fresh view model on the same config file must read back every saved choice.
        var again = Create();
        Assert.Equal(NamingConvention.NoIntro, (NamingConvention)again.Directories.Convention.Selected!.Value);
        Assert.Equal((TransferMode.Move, run.Pattern), (again.Settings.TransferMode, again.Directories.Pattern));
        Assert.True(again.Filters.KeepPirate);
        Assert.False(again.Filters.Cabinet.Options.Single(o => o.Value == "vertical").IsKept);
        // Horizontal was never touched, so it stays kept.
        Assert.True(again.Filters.Cabinet.Options.Single(o => o.Value == "horizontal").IsKept);
    }

    [Fact]
    public void EditsToTheHiddenSectionRefreshTheOptionsThatAlwaysReadIt()
    {
        var filters = Create().Filters;
        List<string?> changed = [];
        filters.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // With TOSEC shown, the No-Intro section is hidden, yet editing it must still raise
        // KeepPirate.
        filters.IsTosecShown = true;
        filters.NoIntro.ExcludePirate = !filters.NoIntro.ExcludePirate;
        Assert.Contains(nameof(FiltersViewModel.KeepPirate), changed);
        filters.IsNoIntroShown = true;
        // The list is cleared after the switch, so only notifications from the TOSEC edit are
        // checked.
        changed.Clear();
        filters.Tosec.ExcludeFreePd = !filters.Tosec.ExcludeFreePd;
        Assert.Contains(nameof(FiltersViewModel.KeepPublicDomain), changed);
    }

    [Fact]
    public void UncheckingBothOrientationsKeepsEither()
    {
        var cabinet = Create().Filters.Cabinet;
        cabinet.Options.Single(o => o.Value == "vertical").IsKept = false;
        cabinet.Options.Single(o => o.Value == "horizontal").IsKept = false;
        // Unchecking the second orientation while the first is already off leaves both kept.
        // Take(2) relies on the two orientations being the first options.
        Assert.All(cabinet.Options.Take(2), o => Assert.True(o.IsKept));
    }

    [Fact]
    public async Task PriorityCodesAreNormalizedAndTheirOrderIsWhatTheRunReads()
    {
        var vm = Create();
        // The input is split on commas and spaces, trimmed, lowercased, and the repeated fr
        // dropped, so " FR, en ,fr" gives fr, en.
        vm.LanguagePriorities.NewCode = " FR, en ,fr";
        vm.LanguagePriorities.AddCodeCommand.Execute(null);
        // Country codes are uppercased, and uk becomes GB.
        vm.CountryPriorities.NewCode = "uk us";
        vm.CountryPriorities.AddCodeCommand.Execute(null);
        Assert.Equal(["fr", "en"], vm.Settings.PriorityLanguages);
        Assert.Equal(["GB", "US"], vm.Settings.PriorityCountries);

        var english = vm.LanguagePriorities.PriorityItems[1];
        english.MoveToTopCommand.Execute(null);
        vm.CountryPriorities.MovePriorityItem(1, 0); // a drop of US onto GB
        Assert.Equal(["en", "fr"], vm.Settings.Clone().PriorityLanguages);
        Assert.Equal(["US", "GB"], vm.Settings.Clone().PriorityCountries);
        // Rank indexes count from 1, in list order.
        Assert.Equal([1, 2], vm.LanguagePriorities.PriorityItems.Select(i => i.RankIndex));
        // At the top of the list, English can move up no further.
        Assert.False(english.CanMoveUp);

        english.RemoveCommand.Execute(null);
        await vm.SaveConfigurationAsync();
        // After English is removed and the config saved, a rebuilt view model holds only fr.
        Assert.Equal(["fr"], Create().LanguagePriorities.PriorityItems.Select(i => i.Code));
    }

    [Fact]
    public void RegionModeSwitchPutsCountryFirstInEveryOrderAndAMoveAcrossSwitchesBack()
    {
        var vm = Create();
        var tiebreaks = vm.Tiebreaks;
        // Language rank leads by default.
        Assert.Equal(TiebreakCriterion.LanguageRank, tiebreaks.Criteria[0].Criterion);

        tiebreaks.IsCountryFirst = true;

        // Country first puts country rank ahead of language rank in the shown list and in both the
        // TOSEC and No-Intro orders the run reads.
        Assert.Equal(RegionPriorityMode.CountryFirst, vm.Settings.RegionPriorityMode);
        Assert.Equal(TiebreakCriterion.CountryRank, tiebreaks.Criteria[0].Criterion);
        Assert.Equal(TiebreakCriterion.CountryRank, vm.Settings.TosecTiebreakOrder[0]);
        Assert.True(vm.Settings.NoIntroTiebreakOrder.IndexOf(TiebreakCriterion.CountryRank) < vm.Settings.NoIntroTiebreakOrder.IndexOf(TiebreakCriterion.LanguageRank));

        // Moving language rank above country rank is the other mode.
        tiebreaks.MoveUpCommand.Execute(tiebreaks.Criteria[1]);
        // After the switch, Criteria[1] is language rank, so moving it up clears IsCountryFirst.
        Assert.False(tiebreaks.IsCountryFirst);
        Assert.Equal(RegionPriorityMode.LanguageFirst, vm.Settings.RegionPriorityMode);
        Assert.Equal(TiebreakCriterion.LanguageRank, vm.Settings.TosecTiebreakOrder[0]);
    }

    [Fact]
    public void PreferenceAndDatDecideWhichCriteriaHaveNoEffectAndPreviewCountsShow()
    {
        var tiebreaks = Create().Tiebreaks;
        var video = tiebreaks.Criteria.Single(c => c.Criterion == TiebreakCriterion.VideoStandard);
        // Video standard has no effect until a preferred standard is chosen.
        Assert.True(video.HasNoEffect);
        video.Preference!.Selected = video.Preference.Options.Single(o => o.Value == (int)VideoPreference.Pal);
        Assert.False(video.HasNoEffect);
        Assert.True(tiebreaks.HasTiebreakLeftOut); // TOSEC leaves out driver status and parent/clone

        // The two disks of a set that lost to "a" count as one game.
        tiebreaks.ShowDecidedCounts([Item(TiebreakCriterion.VideoStandard, "a"), Item(TiebreakCriterion.VideoStandard, "a"),
            Item(TiebreakCriterion.VideoStandard, "b"), Item(TiebreakCriterion.None, "c")]);
        // The two losers to "a" count once and the loser to "b" once, giving 2. The item
        // eliminated by None counts for no criterion.
        Assert.Equal(2, video.DecidedGames);
        // No item was decided by version.
        Assert.True(tiebreaks.Criteria.Single(c => c.Criterion == TiebreakCriterion.Version).DecidedNothing);
    }

    /// <summary>
    /// A minimal item. Only the criterion it lost by and its winner reference feed the counts.
    /// </summary>
    private static ProcessItem Item(TiebreakCriterion by, string winner) =>
        new() { SourcePath = "a.zip", FileSize = 1, Parsed = new ParsedRomName(), EliminatedBy = by, WinnerReference = winner };
}
