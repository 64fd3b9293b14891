/*
 * Turns sorted items into transfer units, clears unclaimed destination files, then writes each
 * unit to disk. PlanAsync builds the units and resolves their paths in order against a shared
 * claimed set, so a later unit never takes an earlier unit's path. Purge keeps whatever those
 * units list in Candidates, TargetPath or M3uPath, so it has to run after planning. TransferAsync
 * then sends zip units to WriteZipAsync, other units item by item to TransferItemAsync, and a
 * set's playlist to WritePlaylistAsync, and each finished write is recorded in the journal. The
 * CRC cache is read when checking for existing files and seeded after writes.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

// Planning target paths, the purge and the transfers of a run.
public sealed partial class SortProcessorService
{
    /// <summary>
    /// Gives each Valid item (and each isolated Unmatched one) its target, groups multi-disk sets,
    /// then resolves collisions unit by unit against the claimed paths and the disk. A unit whose
    /// files already sit at their targets with the same CRC is left as it is.
    /// </summary>
    private async Task<List<Unit>> PlanAsync(List<ProcessItem> items, SortConfig config, SortSelection? selection,
        Action<LogLevel, string, (string, object?)[]> log, CancellationToken cancellationToken)
    {
        var units = new List<Unit>();
        // Keyed by target folder plus generated playlist name, ignoring case, so disks that share
        // both end up in one set unit.
        var sets = new Dictionary<string, Unit>(StringComparer.OrdinalIgnoreCase);
        var zip = config.TransferMode == TransferMode.Zip;
        foreach (var item in items)
        {
            var fileName = FileNameOf(item);
            // Other statuses, and Valid items outside the budget, get null and are left out of
            // every unit.
            string? target = item.Status switch
            {
                // A set beyond the MAME size budget is kept in the plan but not written.
                FileStatus.Valid when !item.IsOutsideBudget => paths.BuildTargetPath(item.Parsed, fileName, config, item.IsMultiMedia),
                FileStatus.Unmatched when config.IsolateUnmatched =>
                    Path.Combine(config.DestinationDir, UnmatchedFolder, paths.SanitizePathSegment(fileName)),
                _ => null,
            };
            // Set before the null check, so an Unmatched item that is not isolated is still
            // flagged although it never joins a unit.
            item.IsNotIsolated = item.Status == FileStatus.Unmatched && !config.IsolateUnmatched;
            if (target is null) continue;
            // Later steps compare paths as strings, so every target is made absolute once here.
            target = Path.GetFullPath(target);
            item.TargetPath = target;
            // A whole archive keeps its own target even in Zip mode and is never wrapped in a
            // second zip.
            var asZip = zip && !item.IsWholeArchive;
            if (item.Status == FileStatus.Valid && item.IsMultiMedia)
            {
                var m3u = paths.GenerateM3uFilename(fileName);
                var key = Path.GetDirectoryName(target) + "|" + m3u;
                if (!sets.TryGetValue(key, out var set))
                {
                    sets[key] = set = new Unit { IsSet = true };
                    // A zipped set gets one zip named after the playlist and no playlist file.
                    // Otherwise a playlist is planned only when GenerateM3u is on.
                    if (asZip) set.ZipPath = Path.Combine(Path.GetDirectoryName(target)!, Path.ChangeExtension(m3u, ".zip"));
                    else if (config.GenerateM3u) set.M3uPath = PlaylistPath(target, m3u, config);
                    units.Add(set);
                }
                set.Items.Add(item);
            }
            else
            {
                var unit = new Unit();
                // A single item's zip sits beside its target and takes the item's name: "game.sfc"
                // gives "game.zip".
                if (asZip) unit.ZipPath = Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(fileName) + ".zip");
                unit.Items.Add(item);
                units.Add(unit);
            }
        }

        // Null when there is no selection, which selects every unit. Otherwise it holds both item
        // keys and unit keys.
        var selected = selection is null ? null
            : selection.Units.SelectMany(u => u.ExpectedItemKeys ?? (IEnumerable<string>)[]).Concat(selection.Units.Select(u => u.Key)).ToHashSet(StringComparer.Ordinal);
        // Paths already taken by earlier units of this plan. Because units resolve in list order,
        // the first unit wins a contested path.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var unit in units)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A set goes whole when any of its disks is selected.
            unit.Selected = selected is null || unit.Items.Any(i => selected.Contains(SortSelection.GetItemKey(i)));
            // A missing disk number counts as 0. Disk order makes resolved[k] match Items[k] below
            // and sets the playlist's line order.
            unit.Items.Sort((a, b) => (a.Parsed.DiskNumber ?? 0).CompareTo(b.Parsed.DiskNumber ?? 0));
            // One zip path for a zip unit, otherwise each item's target in disk order. The
            // playlist goes last, which is why resolved[^1] is read as the playlist.
            unit.Candidates.AddRange(unit.ZipPath is { } z ? [z] : unit.Items.Select(i => i.TargetPath!));
            // The playlist is resolved with its set, so a renamed set never writes over another's playlist.
            if (unit.M3uPath is not null) unit.Candidates.Add(unit.M3uPath);
            foreach (var i in unit.Items) i.IsOutsideSelection = !unit.Selected;
            var name = unit.Items[0].DisplayName;
            // A unit already in place still claims its paths, so no later unit can be renamed onto
            // them, and it skips collision resolution.
            if (await IsAlreadyThereAsync(unit, cancellationToken).ConfigureAwait(false))
            {
                unit.AlreadyThere = true;
                claimed.UnionWith(unit.Candidates);
                foreach (var i in unit.Items) i.IsAlreadyInDestination = true;
                log(LogLevel.Skip, "sort.already_in_destination", [("name", name), ("target", unit.Candidates[0])]);
                continue;
            }
            // Returns one path per candidate, in the same order, and whether any of them collided.
            var (resolved, collided) = paths.ResolveSetCollision(unit.Candidates, config.CollisionMode, claimed);
            // Clearing TargetPath leaves the purge and the transfer with no target for these
            // items.
            if (collided && config.CollisionMode == CollisionMode.Skip)
            {
                unit.Skipped = true;
                foreach (var i in unit.Items)
                {
                    i.StatusReason = LocalizedMessage.Create("reason.target_exists", ("path", i.TargetPath));
                    i.TargetPath = null;
                }
                log(LogLevel.Skip, "sort.collision_skipped", [("name", name), ("target", unit.Candidates[0])]);
                continue;
            }
            if (unit.ZipPath is not null) unit.ZipPath = resolved[0];
            if (unit.M3uPath is not null) unit.M3uPath = resolved[^1];
            // Every item of a zip unit points at the zip; otherwise item k takes resolved path k.
            for (var k = 0; k < unit.Items.Count; k++) unit.Items[k].TargetPath = unit.ZipPath ?? resolved[k];
            // Under Overwrite the first path stays equal to its candidate, which is logged as
            // overwritten. A changed first path means a rename.
            var key = !collided ? "sort.planned"
                : config.CollisionMode == CollisionMode.Overwrite && resolved[0] == unit.Candidates[0] ? "sort.collision_overwritten"
                : "sort.collision_renamed";
            foreach (var i in unit.Items)
                log(collided ? LogLevel.Warn : LogLevel.Planned, key, [("name", i.DisplayName), ("target", i.TargetPath)]);
            // Units outside the selection are still planned and claim their paths, but they are
            // logged as skipped.
            if (!unit.Selected) log(LogLevel.Skip, "sort.outside_selection", [("name", name)]);
            else if (unit.M3uPath is not null) log(LogLevel.Planned, "sort.playlist_planned", [("target", unit.M3uPath)]);
        }
        return units;
    }

    /// <summary>Parent and ParentHidden put the playlist above the set's own subfolder, Subfolder beside the disks.</summary>
    private static string PlaylistPath(string diskTarget, string m3uName, SortConfig config)
    {
        // Example with SubfolderMultidisk and Parent placement: a disk at /dest/Sys/Game/d1.cue
        // puts the playlist in /dest/Sys. With Subfolder placement it goes in /dest/Sys/Game.
        var diskDir = Path.GetDirectoryName(diskTarget)!;
        var dir = config.SubfolderMultidisk && config.M3uPlacement != M3uPlacementMode.Subfolder
            ? Path.GetDirectoryName(diskDir)! : diskDir;
        return Path.Combine(dir, m3uName);
    }

    /// <summary>
    /// Only the last path segment is kept, so folders inside an archive member are dropped.
    /// </summary>
    private static string FileNameOf(ProcessItem item) => item.IsWholeArchive || string.IsNullOrEmpty(item.ArchiveMember)
        ? Path.GetFileName(item.SourcePath)
        : Path.GetFileName(item.ArchiveMember);

    private async Task<bool> IsAlreadyThereAsync(Unit unit, CancellationToken cancellationToken)
    {
        // Without a known CRC a match cannot be proven, so the unit is never treated as already
        // there.
        if (unit.Items.Any(i => i.Crc32.Length == 0)) return false;
        if (unit.ZipPath is { } zip)
        {
            if (!File.Exists(zip)) return false;
            try
            {
                var members = checksums.GetArchiveMembers(zip);
                // Each item needs a member with its own file name and CRC. Extra members in the
                // zip do not count against it.
                return unit.Items.All(i => members.Any(m => m.MemberName == FileNameOf(i) && m.Crc32.Equals(i.Crc32, StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception e) when (e is IOException or InvalidDataException)
            {
                // An unreadable zip counts as absent and goes on to collision resolution.
                return false;
            }
        }
        // Zip pairs by position and stops at the shorter list, so a playlist candidate after the
        // last item is never checked.
        foreach (var (item, path) in unit.Items.Zip(unit.Candidates))
        {
            // A symbolic link is judged by the file it points to.
            if (!File.Exists(path) || (new FileInfo(path).ResolveLinkTarget(true) ?? new FileInfo(path)) is not FileInfo { Exists: true } file
                || file.Length != item.FileSize) return false;
            // The size test above runs first, so a file whose size differs is never hashed. A
            // cached CRC avoids rehashing.
            var crc = cache.Get(path) ?? await checksums.ComputeCrc32Async(path, null, cancellationToken).ConfigureAwait(false);
            cache.Set(path, crc);
            if (!crc.Equals(item.Crc32, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    /// <summary>
    /// Moves every destination file that no planned path (before or after collisions, zips and
    /// playlists included) claims into a time-stamped folder under <see cref="QuarantineFolder"/>.
    /// A dry run only logs them.
    /// </summary>
    private QuarantineInfo? Purge(SortConfig config, List<Unit> units, bool isDryRun, Action<LogLevel, string, (string, object?)[]> log)
    {
        // Returns null when purging is off, the same as for a dry run.
        if (!config.PurgeDestination) return null;
        // Both the original candidates and the resolved targets are kept, so a renamed unit
        // protects its new path and the path it gave up.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var u in units)
        {
            keep.UnionWith(u.Candidates);
            keep.UnionWith(u.Items.Where(i => i.TargetPath is not null).Select(i => i.TargetPath!));
            if (u.M3uPath is not null) keep.Add(u.M3uPath);
        }
        // A source folder inside the destination is never purged.
        var source = Path.GetFullPath(config.SourceDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The trailing separator keeps /dest/src2 from counting as inside /dest/src.
        var strays = DestinationFiles(config.DestinationDir)
            .Where(f => !keep.Contains(f) && !f.StartsWith(source, StringComparison.OrdinalIgnoreCase)).ToList();
        if (isDryRun)
        {
            foreach (var f in strays) log(LogLevel.Planned, "sort.purge_planned", [("path", f)]);
            return null;
        }
        var dest = Path.GetFullPath(config.DestinationDir);
        var root = Path.Combine(dest, QuarantineFolder);
        // One folder per run, named by local time to the second.
        var runDir = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        foreach (var f in strays)
        {
            // The relative layout is kept under the run folder: /dest/Sys/a.bin goes to the run
            // folder's Sys/a.bin.
            var to = Path.Combine(runDir, Path.GetRelativePath(dest, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Move(f, to);
            journal.Record(JournalOperationKind.Quarantine, f, to);
            log(LogLevel.Info, "sort.purged", [("path", f)]);
        }
        // Counts everything under the quarantine root, earlier runs included. AttributesToSkip of
        // 0 keeps hidden and system files in the count.
        var held = Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).Select(p => new FileInfo(p)).ToList()
            : [];
        log(LogLevel.Info, "sort.quarantine", [("count", strays.Count), ("path", root)]);
        return new QuarantineInfo(root, strays.Count, held.Count, held.Sum(f => f.Length));
    }

    /// <summary>Transfers the selected units in order; a failed item is marked Error and the run goes on.</summary>
    private async Task TransferAsync(List<Unit> units, SortConfig config, IProgress<SortProgress>? progress,
        Action<LogLevel, string, (string, object?)[]> log, IProgress<ProcessItem>? itemProcessed, Stopwatch clock,
        CancellationToken cancellationToken)
    {
        // Units that will not be transferred are reported at once, so the caller still gets every
        // item.
        var todo = units.Where(u => u.ToTransfer).ToList();
        foreach (var i in units.Where(u => !u.ToTransfer).SelectMany(u => u.Items)) itemProcessed?.Report(i);
        // Totals cover only the units being transferred. They drive the progress counts and the
        // ETA.
        var total = todo.Sum(u => u.Items.Count);
        var totalBytes = todo.Sum(u => u.Items.Sum(i => i.FileSize));
        var (done, bytes) = (0, 0L);
        foreach (var unit in todo)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reported before each unit, so done and bytes count only the units already finished.
            progress?.Report(new SortProgress(done, total, bytes, totalBytes, Eta(clock, bytes, totalBytes),
                LocalizedMessage.Create("sort.transferring", ("name", unit.Items[0].DisplayName))));
            // A zip is written as one piece, so a failure marks every item in the unit as Error.
            if (unit.ZipPath is not null) await Guard(unit.Items, () => WriteZipAsync(unit, config, cancellationToken)).ConfigureAwait(false);
            else
                foreach (var item in unit.Items)
                    await Guard([item], () => TransferItemAsync(item, config, cancellationToken)).ConfigureAwait(false);
            // Written only when at least one disk received a final path. A failure here marks no
            // item, since the list is empty.
            if (unit.M3uPath is not null && unit.Items.Any(i => i.FinalTargetPath is not null))
                await Guard([], () => WritePlaylistAsync(unit, cancellationToken)).ConfigureAwait(false);
            foreach (var item in unit.Items)
            {
                // Failed items are counted as well, so done reaches total by the end.
                done++;
                bytes += item.FileSize;
                if (item.Status != FileStatus.Error) log(LogLevel.Ok, "sort.transferred", [("name", item.DisplayName), ("target", item.FinalTargetPath)]);
                itemProcessed?.Report(item);
            }
        }

        // Only I/O-type errors are caught. Cancellation and any other exception stop the whole
        // run.
        async Task Guard(IReadOnlyList<ProcessItem> items, Func<Task> action)
        {
            try
            {
                await action().ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
            {
                foreach (var i in items)
                {
                    i.Status = FileStatus.Error;
                    i.ErrorMessage = e.Message;
                    i.StatusReason = LocalizedMessage.Create("reason.transfer_failed", ("error", e.Message));
                }
                // A playlist failure has no items, so its log line carries an empty name.
                log(LogLevel.Error, "sort.transfer_failed", [("name", items.Count > 0 ? items[0].DisplayName : string.Empty), ("error", e.Message)]);
            }
        }
    }

    /// <summary>
    /// One item by the transfer mode. An archive member is always extracted (a link or a move
    /// cannot take it out of its archive, which stays in place).
    /// </summary>
    private async Task TransferItemAsync(ProcessItem item, SortConfig config, CancellationToken cancellationToken)
    {
        var dst = item.TargetPath!;
        var io = IoPath(dst);
        Directory.CreateDirectory(Path.GetDirectoryName(io)!);
        // Overwrite deletes first because the move, copy, extract and link calls below throw when
        // the target exists.
        if (config.CollisionMode == CollisionMode.Overwrite && File.Exists(io)) File.Delete(io);
        JournalOperationKind kind;
        if (!item.IsWholeArchive && !string.IsNullOrEmpty(item.ArchiveMember))
        {
            using var archive = ZipFile.OpenRead(item.SourcePath);
            // A missing entry becomes FileNotFoundException, an IOException, so Guard marks the
            // item Error.
            var entry = archive.GetEntry(item.ArchiveMember) ?? throw new FileNotFoundException(item.ArchiveMember);
            entry.ExtractToFile(io);
            kind = JournalOperationKind.Extract;
        }
        else
        {
            var src = IoPath(item.SourcePath);
            switch (config.TransferMode)
            {
                case TransferMode.Move: File.Move(src, io); kind = JournalOperationKind.Move; break;
                case TransferMode.HardLink: CreateHardLink(src, io); kind = JournalOperationKind.HardLink; break;
                // The link stores the absolute source path, so it resolves no matter where the
                // link sits.
                case TransferMode.SymbolicLink: File.CreateSymbolicLink(io, Path.GetFullPath(item.SourcePath)); kind = JournalOperationKind.SymbolicLink; break;
                default: File.Copy(src, io); kind = JournalOperationKind.Copy; break;
            }
        }
        item.FinalTargetPath = dst;
        item.TargetFilename = Path.GetFileName(dst);
        // Read as VerifyCopies && (kind is Copy, Move or Extract) && CRC known. Links are not
        // rehashed.
        if (config.VerifyCopies && kind is JournalOperationKind.Copy or JournalOperationKind.Move or JournalOperationKind.Extract && item.Crc32.Length > 0)
        {
            var crc = await checksums.ComputeCrc32Async(dst, null, cancellationToken).ConfigureAwait(false);
            if (!crc.Equals(item.Crc32, StringComparison.OrdinalIgnoreCase)) MarkVerifyFailed(item, crc);
        }
        // Seeding the cache spares the journal and the next run a hash of the written file.
        if (kind != JournalOperationKind.SymbolicLink && item.Crc32.Length > 0 && item.Status != FileStatus.Error) cache.Set(dst, item.Crc32);
        // Recorded even after a failed check, because the file was written all the same.
        journal.Record(kind, item.SourcePath, dst);
    }

    /// <summary>One zip per unit, holding each item (or each disk of a set) under its own file name.</summary>
    private async Task WriteZipAsync(Unit unit, SortConfig config, CancellationToken cancellationToken)
    {
        var zipPath = unit.ZipPath!;
        var io = IoPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(io)!);
        if (config.CollisionMode == CollisionMode.Overwrite && File.Exists(io)) File.Delete(io);
        try
        {
            // CreateNew throws if a zip is still there, so an existing zip is never appended to or
            // replaced outside Overwrite.
            await using (var stream = new FileStream(io, FileMode.CreateNew))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var item in unit.Items)
                {
                    var entry = archive.CreateEntry(FileNameOf(item), CompressionLevel.Optimal);
                    await using var output = entry.Open();
                    if (!string.IsNullOrEmpty(item.ArchiveMember))
                    {
                        using var source = ZipFile.OpenRead(item.SourcePath);
                        await using var input = (source.GetEntry(item.ArchiveMember) ?? throw new FileNotFoundException(item.ArchiveMember)).Open();
                        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        await using var input = File.OpenRead(IoPath(item.SourcePath));
                        await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A stopped run leaves no cut-off zip that a later run would take for a sorted one.
            File.Delete(io);
            // The cancellation still propagates after the partial zip is deleted.
            throw;
        }
        // The zip is read back only when verifying, and members are matched to items by file name.
        var written = config.VerifyCopies ? checksums.GetArchiveMembers(zipPath) : null;
        foreach (var item in unit.Items)
        {
            item.FinalTargetPath = zipPath;
            item.TargetFilename = Path.GetFileName(zipPath);
            var member = written?.FirstOrDefault(m => m.MemberName == FileNameOf(item));
            if (member is not null && item.Crc32.Length > 0 && !member.Crc32.Equals(item.Crc32, StringComparison.OrdinalIgnoreCase))
                MarkVerifyFailed(item, member.Crc32);
            journal.Record(JournalOperationKind.ZipArchive, item.SourcePath, zipPath);
        }
    }

    /// <summary>
    /// The set's disks in order, each once by the file an emulator opens (its cue, gdi or ccd sheet,
    /// else its image), as paths relative to the playlist, with forward slashes.
    /// </summary>
    private async Task WritePlaylistAsync(Unit unit, CancellationToken cancellationToken)
    {
        var m3u = unit.M3uPath!;
        var dir = Path.GetDirectoryName(m3u)!;
        Directory.CreateDirectory(dir);
        // Disks with a number group by that number. Items without one form a group each, because
        // the item itself is the key.
        var lines = unit.Items.Where(i => i.FinalTargetPath is not null).GroupBy(i => (object?)i.Parsed.DiskNumber ?? i)
            .Select(d => d.FirstOrDefault(i => Path.GetExtension(i.FinalTargetPath!).ToLowerInvariant() is ".cue" or ".gdi" or ".ccd") ?? d.First())
            .Select(i => Path.GetRelativePath(dir, i.FinalTargetPath!).Replace('\\', '/'));
        await File.WriteAllLinesAsync(IoPath(m3u), lines, cancellationToken).ConfigureAwait(false);
        // The playlist is generated, so its journal entry has no source.
        journal.Record(JournalOperationKind.Playlist, string.Empty, m3u);
    }

    private static void MarkVerifyFailed(ProcessItem item, string actual)
    {
        item.Status = FileStatus.Error;
        item.StatusReason = LocalizedMessage.Create("reason.verify_failed", ("expected", item.Crc32), ("actual", actual));
        item.ErrorMessage = $"CRC {actual} != {item.Crc32}";
    }

    /// <summary>Long Windows paths go through the extended form; other systems take the path as it is.</summary>
    private string IoPath(string path) => OperatingSystem.IsWindows() ? paths.FormatWindowsExtendedPath(Path.GetFullPath(path)) : path;

    private static void CreateHardLink(string existing, string link)
    {
        // The two calls take their arguments in opposite order. CreateHardLinkW returns true on
        // success; libc link returns 0.
        var ok = OperatingSystem.IsWindows() ? CreateHardLinkW(link, existing, 0) : Link(existing, link) == 0;
        if (!ok) throw new IOException(Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));
    }

    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int Link(string existing, string link);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string link, string existing, nint securityAttributes);
}
