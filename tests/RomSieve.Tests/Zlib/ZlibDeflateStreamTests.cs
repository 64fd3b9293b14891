/*
 * Verifies ZlibDeflateStream by inflating its output with the framework's ZLibStream and comparing
 * the result with the input. The tests pin the exact bytes for empty input, write 3 MiB
 * synchronously through both the array and span overloads, and write 2 MiB asynchronously before
 * finishing the frame explicitly. leaveOpen keeps the MemoryStream readable after the deflate
 * stream ends.
 */
using System.IO.Compression;
using RomSieve.Zlib;

namespace RomSieve.Tests.Zlib;

public class ZlibDeflateStreamTests
{
    // Half random (output larger than the 64 KiB step buffer), half repetitive text.
    private static byte[] Sample(int size)
    {
        // The random half comes from a fixed seed so failures repeat. The rest cycles the
        // 10-character text.
        var data = new byte[size];
        new Random(7).NextBytes(data.AsSpan(0, size / 2));
        for (int i = size / 2; i < size; i++)
            data[i] = (byte)"ROM sieve "[i % 10];
        return data;
    }

    private static byte[] Inflate(byte[] compressed)
    {
        // Decompressing checks the zlib header and trailing checksum, so broken framing throws
        // here rather than passing.
        using var zlib = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress);
        var result = new MemoryStream();
        zlib.CopyTo(result);
        return result.ToArray();
    }

    [Fact]
    public void Dispose_with_nothing_written_gives_the_zlib_stream_of_empty_input()
    {
        var output = new MemoryStream();
        new ZlibDeflateStream(output, leaveOpen: true).Dispose();
        // Disposing with no writes must still produce a complete stream with exactly these bytes.
        Assert.Equal(new byte[] { 0x78, 0xDA, 0x03, 0x00, 0x00, 0x00, 0x00, 0x01 }, output.ToArray());
    }

    [Theory]
    [InlineData(3 << 20)]
    public void Write_then_dispose_gives_a_zlib_stream_of_the_input(int size)
    {
        byte[] input = Sample(size);
        var output = new MemoryStream();
        using (var deflate = new ZlibDeflateStream(output, leaveOpen: true))
        {
            // The first 1000 bytes go through the array overload and the rest through the span
            // overload.
            deflate.Write(input, 0, Math.Min(size, 1000));
            if (size > 1000)
                deflate.Write(input.AsSpan(1000));
        }

        Assert.Equal(input, Inflate(output.ToArray()));
    }

    [Fact]
    public async Task WriteAsync_then_FinishAsync_ends_the_frame_and_refuses_more()
    {
        byte[] input = Sample(2 << 20);
        var output = new MemoryStream();
        await using var deflate = new ZlibDeflateStream(output, leaveOpen: true);
        // 2 MiB in 300,000-byte chunks gives six full writes and a last one of 297,152 bytes.
        for (int offset = 0; offset < input.Length; offset += 300_000)
            await deflate.WriteAsync(input.AsMemory(offset, Math.Min(300_000, input.Length - offset)));
        // FinishAsync ends the frame without disposing. After it, CanWrite is false and further
        // writes throw InvalidOperationException.
        await deflate.FinishAsync();

        Assert.Equal(input, Inflate(output.ToArray()));
        Assert.False(deflate.CanWrite);
        await Assert.ThrowsAsync<InvalidOperationException>(() => deflate.WriteAsync(input, 0, 1));
    }
}
