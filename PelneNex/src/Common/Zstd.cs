using ZstdSharp;
using ZstdSharp.Unsafe;

namespace PelneNex.Common;

/// <summary>
/// Zstandard one-shot codec over the ZstdSharp port of libzstd. The results are byte counts, or a negative
/// <see cref="ZSTD_ErrorCode"/> that <see cref="IsError"/> detects.
/// </summary>
public static class Zstd
{
    /// <summary>
    /// Gets the largest compressed size of <paramref name="srcSize"/> bytes.
    /// </summary>
    public static int GetCompressBound(int srcSize) => Compressor.GetCompressBound(srcSize);

    /// <summary>
    /// Compresses at <paramref name="level"/> (negative levels are faster) with up to <paramref name="threads"/> workers.
    /// </summary>
    public static int Compress(ReadOnlySpan<byte> src, Span<byte> dst, int level, int threads = 0)
    {
        try
        {
            using var compressor = new Compressor(level);
            if (threads > 1) compressor.SetParameter(ZSTD_cParameter.ZSTD_c_nbWorkers, threads);
            return compressor.Wrap(src, dst);
        }
        catch (ZstdException e)
        {
            return -(int)e.Code;
        }
    }

    /// <summary>
    /// Decompresses one frame into <paramref name="dst"/>.
    /// </summary>
    public static int Decompress(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        try
        {
            using var decompressor = new Decompressor();
            return decompressor.Unwrap(src, dst);
        }
        catch (ZstdException e)
        {
            return -(int)e.Code;
        }
    }

    /// <summary>
    /// Decompresses one frame of any size.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> src)
    {
        using var decompressor = new Decompressor();
        return decompressor.Unwrap(src).ToArray();
    }

    /// <summary>
    /// True when <paramref name="result"/> is an error code.
    /// </summary>
    public static bool IsError(long result) => result < 0;

    /// <summary>
    /// Throws when <paramref name="result"/> is an error code or not <paramref name="expectedSize"/> bytes.
    /// </summary>
    public static void ThrowIfError(long result, long expectedSize)
    {
        if (IsError(result))
            throw new InvalidDataException($"Zstandard error {(ZSTD_ErrorCode)(-result)}.");
        if (result != expectedSize)
            throw new InvalidDataException($"Zstandard produced {result} bytes instead of {expectedSize}.");
    }

    /// <summary>
    /// Decompresses <paramref name="data"/> into <paramref name="buffer"/> when it is compressed, otherwise compresses it there;
    /// returns the used part of the buffer.
    /// </summary>
    public static ReadOnlySpan<byte> UpdateCompression(this ReadOnlySpan<byte> data, bool isCompressed, int level, int threads, byte[] buffer)
    {
        var result = isCompressed ? Decompress(data, buffer) : Compress(data, buffer, level, threads);
        if (IsError(result))
            throw new InvalidDataException($"Zstandard error {(ZSTD_ErrorCode)(-result)}.");
        return buffer.AsSpan(0, result);
    }
}
