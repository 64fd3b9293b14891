/*
 * Writes a file by streaming into a uniquely named hidden temporary file in the target's own
 * folder, then moving that file over the target in one step. WriteAllTextAsync encodes a string in
 * the given encoding and hands the bytes to WriteAsync.
 */
using System.Text;

namespace RomSieve.Core.Services;

/// <summary>
/// Writes a file through a temporary file beside it, then replaces the target, so a crash never
/// leaves a half-written file behind.
/// </summary>
public static class AtomicFile
{
    public static Task WriteAllTextAsync(string path, string contents, Encoding encoding, CancellationToken ct) =>
        WriteAsync(path, async (stream, token) =>
        {
            var bytes = encoding.GetBytes(contents);
            await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        }, ct);

    public static async Task WriteAsync(string path, Func<Stream, CancellationToken, Task> write, CancellationToken ct)
    {
        // Taking the full path first guarantees a directory part even for a bare file name, so the
        // temporary file always sits beside the target.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        // The GUID makes each temporary name distinct, so concurrent writes of one file do not
        // collide. CreateNew below fails rather than reuse an existing file.
        var temp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await write(stream, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }

            // The await using block has disposed the stream before this move, so the file is
            // complete and released.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temporary file is still present here only when writing, flushing or moving
            // failed or was cancelled. After a successful move there is nothing to delete.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
