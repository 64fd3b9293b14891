/*
 * Shared numbers for the codec and the stream: status codes where Z_OK is zero and errors are
 * negative, window sizes in bits, and buffer sizes in bytes.
 */
namespace RomSieve.Zlib;

internal static class ZlibConstants
{
    public const int WindowBitsMax = 15;
    public const int WindowBitsDefault = 15;
    public const int Z_OK = 0;
    public const int Z_STREAM_END = 1;
    public const int Z_NEED_DICT = 2;
    public const int Z_STREAM_ERROR = -2;
    public const int Z_DATA_ERROR = -3;
    public const int Z_BUF_ERROR = -5;
    /// <summary>
    /// ZlibCodec feeds input to ZLibStream in slices of at most this many bytes.
    /// </summary>
    public const int WorkingBufferSizeDefault = 16384;
    public const int WorkingBufferSizeMin = 1024;
}

internal enum FlushType
{
    None,
    Partial,
    Sync,
    Full,
    Finish
}

internal enum CompressionLevel
{
    None = 0,
    Level0 = 0,
    BestSpeed = 1,
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4,
    Level5 = 5,
    Default = 6,
    Level6 = 6,
    Level7 = 7,
    Level8 = 8,
    BestCompression = 9,
    Level9 = 9
}

internal enum CompressionStrategy
{
    Default = 0,
    Filtered = 1,
    HuffmanOnly = 2
}
