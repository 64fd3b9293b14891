using System.IO.Compression;

namespace RomSieve.Zlib;

/// <summary>
/// A zlib-style step-by-step compressor over the framework's ZLibStream: each Deflate call takes
/// input from InputBuffer and hands compressed bytes out into OutputBuffer as room allows.
/// </summary>
internal sealed class ZlibCodec
{
    // ZLibStream writes its output here; bytes from _sent on are still to be handed out.
    private readonly MemoryStream _pending = new();
    private int _sent;
    private ZLibStream? _zlib;
    private bool _ended;
    private bool _tookInput;

    /// <summary>Text of the last error, if any.</summary>
    public string? Message { get; private set; }

    /// <summary>The array compressed bytes are written into, from NextOut.</summary>
    public byte[] OutputBuffer { private get; set; } = [];

    /// <summary>The array input is read from, from NextIn.</summary>
    public byte[] InputBuffer { private get; set; } = [];

    /// <summary>Index of the next input byte.</summary>
    public int NextIn { private get; set; }

    /// <summary>Input bytes not yet taken.</summary>
    public int AvailableBytesIn { get; set; }

    /// <summary>Index the next output byte goes to.</summary>
    public int NextOut { private get; set; }

    /// <summary>Room left in OutputBuffer.</summary>
    public int AvailableBytesOut { get; set; }

    /// <summary>Starts a zlib stream at the given level (0-9); only the 15-bit window is supported.</summary>
    public int InitializeDeflate(CompressionLevel level, int windowBits)
    {
        if (windowBits != ZlibConstants.WindowBitsMax)
            return Fail("Only a window of 15 bits is supported.");
        var options = new ZLibCompressionOptions { CompressionLevel = (int)level };
        _zlib = new ZLibStream(_pending, options, leaveOpen: true);
        return ZlibConstants.Z_OK;
    }

    /// <summary>
    /// Takes input and hands out output until the input is taken or the output is full.
    /// Finish ends the stream; Z_STREAM_END comes once all of it, trailer included, was handed out.
    /// Other flush types act like None.
    /// </summary>
    public int Deflate(FlushType flush)
    {
        if (_zlib is null || (_ended && AvailableBytesIn > 0))
            return Fail("The compressor is not initialized or has already ended.");
        while (true)
        {
            Drain();
            if (AvailableBytesOut == 0)
                return ZlibConstants.Z_OK;
            if (AvailableBytesIn > 0)
            {
                // Input is fed in slices so that pending output stays small.
                int n = Math.Min(AvailableBytesIn, ZlibConstants.WorkingBufferSizeDefault);
                _zlib.Write(InputBuffer, NextIn, n);
                NextIn += n;
                _tookInput = true;
                AvailableBytesIn -= n;
            }
            else if (flush == FlushType.Finish && !_ended)
            {
                _zlib.Dispose(); // writes the final block and the Adler-32 trailer
                // ZLibStream writes nothing for empty input: the header, an empty final block and
                // the Adler-32 of nothing are written here (the header's level field is informative).
                if (!_tookInput)
                    _pending.Write([0x78, 0xDA, 0x03, 0x00, 0x00, 0x00, 0x00, 0x01]);
                _ended = true;
            }
            else
                return _ended ? ZlibConstants.Z_STREAM_END : ZlibConstants.Z_OK;
        }
    }

    /// <summary>Releases the compressor.</summary>
    public int EndDeflate()
    {
        _zlib?.Dispose();
        _ended = true;
        _pending.SetLength(0);
        _sent = 0;
        return ZlibConstants.Z_OK;
    }

    private void Drain()
    {
        int n = (int)Math.Min(AvailableBytesOut, _pending.Length - _sent);
        Buffer.BlockCopy(_pending.GetBuffer(), _sent, OutputBuffer, NextOut, n);
        _sent += n;
        NextOut += n;
        AvailableBytesOut -= n;
        if (_sent == _pending.Length)
        {
            _pending.SetLength(0);
            _sent = 0;
        }
    }

    private int Fail(string message)
    {
        Message = message;
        return ZlibConstants.Z_STREAM_ERROR;
    }
}
