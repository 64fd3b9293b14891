/*
 * Computes CRC32 and SHA1 for plain files or single zip members, lists zip contents, re-checks zip
 * members against their stored CRCs, and reads CHD details by running chdman. Both hash methods
 * run on the thread pool through Read, which opens either the file or the named zip entry. Read
 * hands the stream to Pump, which feeds it to the hash in 1 MiB blocks and checks cancellation
 * between blocks. CRCs are upper-case eight-digit hex, the same form used for zip entry CRCs, so
 * FindDamagedMembers can compare them as strings. SHA1 is written as lower-case hex.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>CRC32/SHA1 of files and zip members, zip directories, damaged members and CHD headers (via chdman).</summary>
public sealed class ChecksumService : IChecksumService
{
    // IEEE 802.3 polynomial (reflected), the CRC32 that zip and DAT files use.
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        // Each table entry is byte n run through eight shift steps of the reflected polynomial,
        // which lets Crc32 process a whole byte per lookup.
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <inheritdoc/>
    public Task<string> ComputeCrc32Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default) =>
        Task.Run(() => Read(path, archiveMember, s => Crc32(s, cancellationToken)), cancellationToken);

    /// <inheritdoc/>
    public Task<string> ComputeSha1Async(string path, string? archiveMember = null, CancellationToken cancellationToken = default) =>
        Task.Run(() => Read(path, archiveMember, s =>
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            Pump(s, cancellationToken, (buffer, n) => sha.AppendData(buffer, 0, n));
            // GetHashAndReset returns the 20-byte digest, which is written out as 40 lower-case
            // hex digits.
            return Convert.ToHexStringLower(sha.GetHashAndReset());
        }), cancellationToken);

    /// <inheritdoc/>
    public IReadOnlyList<ArchiveMember> GetArchiveMembers(string archivePath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(archivePath);
            // Names ending in '/' are folder entries and are skipped. The CRC comes from the zip
            // directory, so listing reads no member data.
            return zip.Entries.Where(e => !e.FullName.EndsWith('/'))
                .Select(e => new ArchiveMember(archivePath, e.FullName, e.Length, e.Crc32.ToString("X8")))
                .ToList();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Not a readable zip: the scanner then lists it as a plain file.
            return [];
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<DamagedArchiveMember> FindDamagedMembers(string archivePath, CancellationToken cancellationToken)
    {
        var damaged = new List<DamagedArchiveMember>();
        // Unlike GetArchiveMembers, a file that cannot be opened as a zip is not caught here, and
        // the exception reaches the caller.
        using var zip = ZipFile.OpenRead(archivePath);
        foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
        {
            var expected = entry.Crc32.ToString("X8");
            try
            {
                using var stream = entry.Open();
                var actual = Crc32(stream, cancellationToken);
                // Both strings are upper-case X8, so equal CRCs compare equal as text.
                if (actual != expected) damaged.Add(new DamagedArchiveMember(entry.FullName, expected, actual, null));
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                // A member that cannot be read or decompressed is reported with an empty actual
                // CRC and the exception's message. Cancellation is not caught and stops the scan.
                damaged.Add(new DamagedArchiveMember(entry.FullName, expected, string.Empty, ex.Message));
            }
        }
        return damaged;
    }

    /// <inheritdoc/>
    public ChdInfo? ReadChdInfo(string path)
    {
        try
        {
            var start = new ProcessStartInfo("chdman")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // -v prints each metadata entry in full (the short form cuts it at 60 characters).
            foreach (var arg in new[] { "info", "-i", path, "-v" }) start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Standard error is drained asynchronously while standard output is read to the end,
            // so a full error pipe cannot stall chdman before it exits.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Waits for the standard-error read to finish. Its text is not used.
            _ = error.Result;
            // A non-zero exit code gives null, the same answer as when chdman is missing.
            return process.ExitCode == 0 ? ParseChdInfo(output) : null;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            // chdman is not installed or could not be started.
            return null;
        }
    }

    /// <summary>Reads the text of <c>chdman info</c>; null when it names no CHD version.</summary>
    private static ChdInfo? ParseChdInfo(string text)
    {
        int version = 0;
        long logical = 0;
        string? sha1 = null, rawSha1 = null, parentSha1 = null;
        var kind = ChdMediaKind.Unknown;
        var tracks = new List<ChdTrack>();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            // Example: the line TRACK:1 TYPE:MODE1_RAW SUBTYPE:NONE FRAMES:1000 gives track 1 of
            // type MODE1_RAW with 1000 frames. Track lines are tried before the key and value
            // split because they hold several colons.
            var track = Regex.Match(line, @"^TRACK:(\d+) TYPE:(\S+).*?\bFRAMES:(\d+)");
            if (track.Success)
            {
                tracks.Add(new ChdTrack(int.Parse(track.Groups[1].Value, CultureInfo.InvariantCulture), track.Groups[2].Value,
                    int.Parse(track.Groups[3].Value, CultureInfo.InvariantCulture)));
                continue;
            }
            var colon = line.IndexOf(':');
            // A line with no colon, or one that starts with a colon, has no key and is skipped.
            if (colon <= 0) continue;
            var value = line[(colon + 1)..].Trim();
            switch (line[..colon])
            {
                case "File Version": int.TryParse(value, CultureInfo.InvariantCulture, out version); break;
                // "65,536 bytes": the digits alone.
                case "Logical size": long.TryParse(new string(value.Where(char.IsAsciiDigit).ToArray()), CultureInfo.InvariantCulture, out logical); break;
                case "SHA1": sha1 = value; break;
                case "Data SHA1": rawSha1 = value; break;
                case "Parent SHA1": parentSha1 = value; break;
                // Each Metadata line is tried until one yields a known media kind. Once one does,
                // later tags are ignored.
                case "Metadata" when kind == ChdMediaKind.Unknown:
                    kind = Regex.Match(value, "Tag='(.{4})'").Groups[1].Value switch
                    {
                        "CHCD" or "CHTR" or "CHT2" => ChdMediaKind.Cd,
                        "CHGD" => ChdMediaKind.GdRom,
                        "DVD " => ChdMediaKind.Dvd,
                        "GDDD" => ChdMediaKind.HardDisk,
                        _ => ChdMediaKind.Unknown,
                    };
                    break;
            }
        }
        // File Version is the only required field. Without it, the text is not treated as a CHD
        // description.
        return version == 0 ? null : new ChdInfo(version, logical, sha1, rawSha1, parentSha1, kind, tracks);
    }

    private static T Read<T>(string path, string? member, Func<Stream, T> read)
    {
        if (member is null)
        {
            // The plain-file case uses a 64 KiB buffer and the sequential-scan hint.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.SequentialScan);
            return read(file);
        }
        using var zip = ZipFile.OpenRead(path);
        // A member missing from the zip throws FileNotFoundException naming both the member and
        // the archive.
        using var stream = (zip.GetEntry(member) ?? throw new FileNotFoundException(member, path)).Open();
        return read(stream);
    }

    private static string Crc32(Stream stream, CancellationToken cancellationToken)
    {
        // The CRC starts from all ones and is complemented at the end. An empty stream therefore
        // gives 00000000.
        var crc = 0xFFFFFFFFu;
        Pump(stream, cancellationToken, (buffer, n) =>
        {
            for (var i = 0; i < n; i++) crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
        });
        return (~crc).ToString("X8");
    }

    private static void Pump(Stream stream, CancellationToken cancellationToken, Action<byte[], int> block)
    {
        var buffer = new byte[1 << 20];
        int n;
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked after each read, so a cancelled hash stops within one block.
            cancellationToken.ThrowIfCancellationRequested();
            block(buffer, n);
        }
    }
}
