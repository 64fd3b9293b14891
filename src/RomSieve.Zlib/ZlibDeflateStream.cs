/*
 * Compresses bytes written to it into a zlib stream on an underlying writable stream, through
 * ZlibCodec at level 9 with a 15-bit window. Each write points the codec at the caller's bytes,
 * then repeats a Deflate step into one 64 KiB buffer and writes what that step produced, until all
 * input is taken. Finish, FinishAsync or disposal sends the final block and trailer. After that,
 * or after any exception while compressing, further writes throw.
 */
using System.Runtime.InteropServices;

namespace RomSieve.Zlib;

/// <summary>
/// A forward-only managed Deflate stream with final zlib Adler-32 framing.
/// </summary>
public sealed class ZlibDeflateStream : Stream
{
    private const int OutputBufferSize = 64 * 1024;

    private readonly Stream _output;
    private readonly bool _leaveOpen;
    private readonly ZlibCodec _codec = new ZlibCodec();
    private readonly byte[] _outputBuffer = new byte[OutputBufferSize];
    /// <summary>
    /// _finished is set only once a Finish pass completes, _faulted on any exception while
    /// compressing; SetInput refuses input after either.
    /// </summary>
    private bool _finished;
    private bool _faulted;
    private bool _disposed;

    public ZlibDeflateStream(Stream output, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (!output.CanWrite)
            throw new ArgumentException("The output stream must be writable.", nameof(output));

        _output = output;
        _leaveOpen = leaveOpen;
        // Any window other than 15 bits makes InitializeDeflate fail, which surfaces here as an
        // exception.
        if (_codec.InitializeDeflate(CompressionLevel.BestCompression, ZlibConstants.WindowBitsDefault) != ZlibConstants.Z_OK)
            throw new InvalidOperationException(
                "The Deflate compressor could not be initialized: " + _codec.Message);
        // The codec always writes into this one buffer; DeflateStep resets its position and room
        // before each call.
        _codec.OutputBuffer = _outputBuffer;
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_disposed && !_finished;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        if (count > 0)
            Compress(buffer, offset, count, FlushType.None);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (buffer.IsEmpty)
            return;
        // The codec reads only arrays, so span input is copied once per call.
        byte[] copy = buffer.ToArray();
        Compress(copy, 0, copy.Length, FlushType.None);
    }

    public override Task WriteAsync(
        byte[] buffer,
        int offset,
        int count,
        CancellationToken cancellationToken)
    {
        ValidateBufferArguments(buffer, offset, count);
        return WriteAsync(new ReadOnlyMemory<byte>(buffer, offset, count), cancellationToken).AsTask();
    }

    public override async ValueTask WriteAsync(
        ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        if (buffer.IsEmpty)
            return;
        byte[] input;
        int offset, count;
        // Array-backed memory is passed through without copying; any other memory is copied into a
        // new array.
        if (MemoryMarshal.TryGetArray(buffer, out ArraySegment<byte> segment))
        {
            input = segment.Array!;
            offset = segment.Offset;
            count = segment.Count;
        }
        else
        {
            count = buffer.Length;
            offset = 0;
            input = buffer.ToArray();
        }
        await CompressAsync(input, offset, count, FlushType.None, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Finishes the Deflate and zlib frames while leaving the output stream open.
    /// </summary>
    public async Task FinishAsync(CancellationToken cancellationToken = default)
    {
        if (_finished)
            return;
        // Empty input with Finish makes the codec end the stream and hand out everything still
        // pending.
        await CompressAsync(Array.Empty<byte>(), 0, 0, FlushType.Finish, cancellationToken)
            .ConfigureAwait(false);
        _finished = true;
    }

    public void Finish()
    {
        if (_finished)
            return;
        Compress(Array.Empty<byte>(), 0, 0, FlushType.Finish);
        _finished = true;
    }

    /// <summary>
    /// Nothing is forced out here: compressed bytes reach the output only as steps produce them,
    /// and the end of the stream only on Finish or disposal.
    /// </summary>
    public override void Flush()
    {
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override int Read(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) =>
        throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    private void Compress(byte[] input, int offset, int count, FlushType flush)
    {
        SetInput(input, offset, count);
        try
        {
            bool done;
            do
            {
                done = DeflateStep(flush, out int produced);
                _output.Write(_outputBuffer, 0, produced);
            }
            while (!done);
        }
        catch
        {
            // Marking the stream faulted makes later writes throw and keeps Dispose from calling
            // Finish.
            _faulted = true;
            throw;
        }
    }

    private async Task CompressAsync(
        byte[] input,
        int offset,
        int count,
        FlushType flush,
        CancellationToken cancellationToken)
    {
        SetInput(input, offset, count);
        try
        {
            bool done;
            do
            {
                done = DeflateStep(flush, out int produced);
                await _output.WriteAsync(
                    new ReadOnlyMemory<byte>(_outputBuffer, 0, produced),
                    cancellationToken).ConfigureAwait(false);
            }
            while (!done);
        }
        catch
        {
            _faulted = true;
            throw;
        }
    }

    private void SetInput(byte[] input, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished || _faulted)
            throw new InvalidOperationException("The Deflate stream has ended.");
        // The caller's array is read in place; a pass does not return normally until
        // AvailableBytesIn is zero, so nothing of it is read after the call.
        _codec.InputBuffer = input;
        _codec.NextIn = offset;
        _codec.AvailableBytesIn = count;
    }

    private bool DeflateStep(FlushType flush, out int produced)
    {
        // The buffer is free again because the previous step's bytes were already written to the
        // output.
        _codec.NextOut = 0;
        _codec.AvailableBytesOut = _outputBuffer.Length;
        int status = _codec.Deflate(flush);
        if (status != ZlibConstants.Z_OK && status != ZlibConstants.Z_STREAM_END)
            throw new InvalidOperationException("Deflate compression failed: " + _codec.Message);

        produced = _outputBuffer.Length - _codec.AvailableBytesOut;
        if (flush == FlushType.Finish)
        {
            // A Finish step that neither ends the stream nor produces bytes would loop forever, so
            // it is an error; a step that fills the buffer without ending just leads to another
            // round.
            if (status != ZlibConstants.Z_STREAM_END && produced == 0)
                throw new InvalidOperationException("Deflate compression did not end.");
            return status == ZlibConstants.Z_STREAM_END;
        }
        // A completely full buffer may mean more output is pending, so another step runs: with
        // input taken and 65536 bytes produced, done is false and the next step drains the rest,
        // possibly zero bytes.
        return _codec.AvailableBytesIn == 0 && _codec.AvailableBytesOut != 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // The finally block still ends the codec and closes the output when finishing throws,
            // and the exception then propagates.
            try
            {
                if (!_faulted)
                    Finish();
            }
            finally
            {
                _disposed = true;
                _codec.EndDeflate();
                if (!_leaveOpen)
                    _output.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            try
            {
                if (!_faulted)
                    await FinishAsync().ConfigureAwait(false);
            }
            finally
            {
                _disposed = true;
                _codec.EndDeflate();
                if (!_leaveOpen)
                    await _output.DisposeAsync().ConfigureAwait(false);
            }
        }
        // The async path repeats the Dispose steps itself rather than calling Dispose(true).
        GC.SuppressFinalize(this);
    }
}
