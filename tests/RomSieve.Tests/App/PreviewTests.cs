/*
 * Drives the main window's view model end to end over real temporary folders. Each test writes
 * ROM-like files into a source folder, runs the preview, and inspects the grouped preview table;
 * some then run the real sort and check the destination. Every test instance gets its own temp
 * directory, created with the instance and deleted in Dispose, and its own config file inside it,
 * so tests share no state. TestDialogs answers every confirmation with yes and records it, which
 * lets the partial-sort test count its confirmation.
 */
using System.IO.Compression;
using System.Text;
using RomSieve.App;
using RomSieve.App.ViewModels;
using RomSieve.Core.Models;

namespace RomSieve.Tests.App;

/// <summary>Preview, partial sort and pins through MainViewModel, over a folder of TOSEC-named files the tests write.</summary>
public sealed class PreviewTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own tree under this folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("romsieve-preview-").FullName;
    private readonly TestDialogs _dialogs = new();

    private string Src => Path.Combine(_dir, "src");
    private string Dst => Path.Combine(_dir, "dst");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private void Write(params string[] names)
    {
        Directory.CreateDirectory(Src);
        foreach (var name in names)
        {
            // The content is the name repeated twenty times, so every file is non-empty and has
            // its own content and a size that follows its name length.
            File.WriteAllText(Path.Combine(Src, name), string.Concat(Enumerable.Repeat(name, 20)));
        }
    }

    private MainViewModel Create()
    {
        // The config lives inside the temp folder, so nothing saved or loaded here reaches another
        // test's file.
        var vm = AppServiceCollectionExtensions.CreateMainViewModel(_dialogs, Path.Combine(_dir, "config.json"));
        vm.Directories.SourceDir = Src;
        vm.Directories.DestinationDir = Dst;
        // Publisher folder, then title folder. The target paths checked after the run follow this
        // pattern.
        vm.Directories.Pattern = "{publisher}/{title}/";
        vm.Settings.NamingConvention = NamingConvention.Tosec;
        return vm;
    }

    /// <summary>
    /// Single throws unless exactly one group has the title, so a missing or duplicated group fails
    /// the test here.
    /// </summary>
    private static PreviewGroupHeaderViewModel Game(MainViewModel vm, string title) => vm.PreviewTable.Groups.Single(g => g.TitleDisplay == title);

    [Fact]
    public async Task PreviewGroupsSortsAndMarksTheRowsThenTheRunPutsFilesWhereItSaid()
    {
        Write("Alpha (1990)(Acme).adf", "Beta (1991)(Zeta)(Disk 1 of 2).adf", "Beta (1991)(Zeta)(Disk 2 of 2).adf");
        var vm = Create();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await vm.Execution.PreviewCommand.ExecuteAsync(null);

        // Preview only plans, so the destination folder must not exist yet.
        Assert.False(Directory.Exists(Dst));
        Assert.Equal(["Alpha", "Beta"], vm.PreviewTable.Groups.Select(g => g.TitleDisplay));
        // Five rows works out as two group headers plus three files. Collapsing Beta later leaves
        // three.
        Assert.Equal(5, vm.PreviewTable.Rows.Count);
        Assert.Equal(2, Game(vm, "Beta").Files.Count);
        // A first preview has nothing earlier to compare with, so no row is marked as changed.
        Assert.All(vm.PreviewTable.Rows, r => Assert.Equal(PreviewRowChange.None, r.Change));

        // A language switch writes the rows and the counts again.
        vm.Language = "en";
        // Capture the English texts, switch to French and expect both the group status and the
        // stats to be rewritten, then switch back.
        var (status, stats) = (Game(vm, "Alpha").StatusLabel, vm.Execution.StatsText);
        vm.Language = "fr";
        Assert.NotEqual(status, Game(vm, "Alpha").StatusLabel);
        Assert.NotEqual(stats, vm.Execution.StatsText);
        vm.Language = "en";

        // Sorting the same column twice flips it to descending, after which Beta leads the rows.
        vm.PreviewTable.SortPreviewByColumn(5);
        vm.PreviewTable.SortPreviewByColumn(5);
        Assert.False(vm.PreviewTable.IsSortAscending);
        Assert.Equal("Beta", vm.PreviewTable.Rows[0].TitleDisplay);
        Assert.Contains(nameof(PreviewTableViewModel.CurrentSortColumn), changed);

        vm.PreviewTable.SetGroupExpanded(Game(vm, "Beta"), false);
        Assert.Equal(3, vm.PreviewTable.Rows.Count);

        // A new file plus a second preview is compared with the first preview. Only the new game's
        // row is Added, and the untouched Alpha stays None.
        Write("Gamma (1992)(Acme).adf");
        await vm.Execution.PreviewCommand.ExecuteAsync(null);
        var gamma = Game(vm, "Gamma");
        Assert.Equal(PreviewRowChange.Added, gamma.Files[0].Change);
        Assert.Equal(PreviewRowChange.None, Game(vm, "Alpha").Change);

        // Target paths are relative to the destination. They are captured before the run, so the
        // run is checked against what the table promised.
        var planned = vm.PreviewTable.Groups.SelectMany(g => g.Files).Select(f => Path.Combine(Dst, f.TargetPathDisplay)).ToList();
        Assert.Equal(4, planned.Count);
        await vm.Execution.ExecuteCommand.ExecuteAsync(null);
        Assert.All(planned, p => Assert.True(File.Exists(p), p));
        // After the run the command is no longer running and has written to the log.
        Assert.False(vm.Execution.IsRunning);
        Assert.NotEmpty(vm.Log.Entries);
    }

    [Fact]
    public async Task PartialRunMovesOnlyTheCheckedGameAfterConfirmingItsSummary()
    {
        Write("Alpha (1990)(Acme).adf", "Beta (1991)(Zeta).adf");
        var vm = Create();
        // Move mode makes a processed file leave the source, so the test can tell which files the
        // run touched.
        vm.Settings.TransferMode = TransferMode.Move;
        await vm.Execution.PreviewCommand.ExecuteAsync(null);
        // Nothing is checked yet, so the partial sort cannot run.
        Assert.False(vm.PartialSort.SortCheckedCommand.CanExecute(null));

        var alpha = Game(vm, "Alpha");
        alpha.IsSortChecked = true;
        // The toggle command, given the group header, carries the group's check down to its files.
        vm.PartialSort.ToggleSortSelectionCommand.Execute(alpha);
        Assert.True(alpha.Files[0].IsSortChecked);
        var target = Path.Combine(Dst, alpha.Files[0].TargetPathDisplay);
        await vm.PartialSort.SortCheckedCommand.ExecuteAsync(null);

        // The one recorded confirmation is the summary shown before the partial run, which
        // TestDialogs accepts.
        Assert.Single(_dialogs.Confirmed);
        Assert.True(File.Exists(target));
        Assert.False(File.Exists(Path.Combine(Src, "Alpha (1990)(Acme).adf")));
        Assert.True(File.Exists(Path.Combine(Src, "Beta (1991)(Zeta).adf")));
        // Only Alpha moved: Beta is still in the source and the destination holds a single file.
        Assert.Single(Directory.GetFiles(Dst, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task ASplitCloneNeedsItsParentAndABiosGameItsBiosAndAPartialSortOfTheCloneTakesTheParentAlong()
    {
        // Each set: its attributes, the ROMs its zip holds, and the ROMs it merges from the set it is romof.
        (string Name, string Attrs, string[] Roms, string[] Merged)[] sets =
            [("pacman", "", ["pacman.6e", "pacman.6f"], []), ("puckman", " cloneof=\"pacman\" romof=\"pacman\"", ["pm1.6e"], ["pacman.6f"]),
             ("neogeo", " isbios=\"yes\"", ["sp-s2.sp1"], []), ("mslug", " romof=\"neogeo\"", ["201-p1.p1"], ["sp-s2.sp1"])];
        Directory.CreateDirectory(Src);
        var crcs = new Dictionary<string, uint>();
        foreach (var set in sets)
        {
            // Each zip holds one entry per ROM whose bytes are the ROM name in ASCII, so the entry
            // size equals the name length the DAT states.
            using (var zip = ZipFile.Open(Path.Combine(Src, set.Name + ".zip"), ZipArchiveMode.Create))
                foreach (var rom in set.Roms)
                    using (var entry = zip.CreateEntry(rom).Open()) entry.Write(Encoding.ASCII.GetBytes(rom));
            // The archive is reopened after the creating one is disposed, and each entry's CRC is
            // read back so the DAT's crc attributes match the zips.
            using var read = ZipFile.OpenRead(Path.Combine(Src, set.Name + ".zip"));
            foreach (var entry in read.Entries) crcs[entry.Name] = entry.Crc32;
        }
        // Builds a DAT rom element with the CRC as eight lowercase hex digits. A merge attribute
        // names a ROM taken from the romof set.
        string Rom(string r, string merge = "") => $"<rom name=\"{r}\"{merge} size=\"{r.Length}\" crc=\"{crcs[r]:x8}\"/>";
        File.WriteAllText(Path.Combine(_dir, "mame.xml"), "<mame>" + string.Concat(sets.Select(m => $"<machine name=\"{m.Name}\"{m.Attrs}><description>{m.Name}</description>"
            + string.Concat(m.Roms.Select(r => Rom(r))) + string.Concat(m.Merged.Select(r => Rom(r, $" merge=\"{r}\""))) + "</machine>")) + "</mame>");
        var vm = Create();
        (vm.Directories.DatFile, vm.Settings.NamingConvention) = (Path.Combine(_dir, "mame.xml"), NamingConvention.Auto);
        await vm.Execution.PreviewCommand.ExecuteAsync(null);

        var files = vm.PreviewTable.Groups.SelectMany(g => g.Files).ToDictionary(f => Path.GetFileNameWithoutExtension(f.Item.SourcePath));
        // puckman's zip lacks pacman.6f but merges it from pacman, so it needs pacman, and with
        // pacman present no ROM is missing.
        Assert.Equal(("pacman", 0), (files["puckman"].Item.MameSet!.RequiredSet, files["puckman"].Item.MameSet!.MissingRoms));
        // mslug's missing ROM comes from a BIOS set. It needs neogeo as its BIOS, not as a
        // required parent set.
        Assert.Equal((true, "neogeo", null), (files["mslug"].Item.MameSet!.RequiresBios, files["mslug"].Item.MameSet!.BiosSet, files["mslug"].Item.MameSet!.RequiredSet));
        files["puckman"].IsSortChecked = true;
        vm.PartialSort.ToggleSortSelectionCommand.Execute(files["puckman"]);
        // Checking only puckman still yields exactly one required-set unit, pacman, and that unit
        // expects pacman's own file.
        var required = Assert.Single(vm.PartialSort.BuildRequest()!.Selection.Units, u => u.IsRequiredSet);
        Assert.Equal("pacman", required.Label);
        Assert.Equal([files["pacman"].Key], required.ExpectedItemKeys!);
    }

    [Fact]
    public async Task PinnedLoserBecomesTheWinnerAndStaysPinnedOnTheNextPreview()
    {
        Write("Alpha (1990)(Acme)(US).adf", "Alpha (1990)(Acme)(DE).adf");
        var vm = Create();
        // One-game-one-rom makes the US and DE releases compete, so exactly one of them is
        // excluded.
        vm.Settings.OneGameOneRom = true;
        await vm.Execution.PreviewCommand.ExecuteAsync(null);
        var loser = Assert.Single(Game(vm, "Alpha").Files, f => f.Status == FileStatus.Excluded);

        vm.PreviewTable.SelectedRow = loser;
        // Selecting a row enables the context menu, whose pin action forces that release to win.
        Assert.True(vm.CanOpenPreviewContextMenu);
        vm.PreviewTable.ContextMenuActions.Single(a => a.Name == "pin").Trigger();

        Assert.True(loser.IsForcedWinner);
        Assert.Equal(FileStatus.Valid, loser.Status);
        Assert.NotEmpty(loser.TargetPathDisplay);
        // The pin swaps the outcome: the former winner is now excluded, and the group shows it
        // holds a forced winner.
        Assert.Equal(FileStatus.Excluded, Assert.Single(Game(vm, "Alpha").Files, f => f != loser).Status);
        Assert.True(Game(vm, "Alpha").IsForcedWinner);
        Assert.Contains(vm.PreviewTable.ContextMenuActions, a => a.Name == "unpin");

        // The pin is found again by the row's Key and survives a fresh preview.
        await vm.Execution.PreviewCommand.ExecuteAsync(null);
        var again = Game(vm, "Alpha").Files.Single(f => f.Key == loser.Key);
        Assert.True(again.IsForcedWinner);
        Assert.Equal(FileStatus.Valid, again.Status);

        // The real run sorts the pinned release, as the table said.
        await vm.Execution.ExecuteCommand.ExecuteAsync(null);
        // Exactly one file reaches the destination, and it has the pinned release's source file
        // name.
        Assert.Equal(Path.GetFileName(again.Item.SourcePath),
            Path.GetFileName(Assert.Single(Directory.GetFiles(Dst, "*", SearchOption.AllDirectories))));
    }
}
