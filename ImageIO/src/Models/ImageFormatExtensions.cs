/*
 * Lists the compression methods each output format accepts and keeps an immutable list of all
 * formats for enumeration.
 */
using System.Collections.Immutable;

namespace ImageIO.Models;

public static class ImageFormatExtensions
{
    public static readonly IImmutableList<ImageFormat> AllFormats = Enum.GetValues<ImageFormat>().ToArray().ToImmutableList();
    
    public static IImmutableList<CompressionMethod> GetSupportedCompressionMethods(this ImageFormat format)
    {
        var builder = ImmutableArray.CreateBuilder<CompressionMethod>();
        // None always comes first, so a format the switch does not name still gets a one-entry
        // list.
        builder.Add(CompressionMethod.None);

        switch (format)
        {
            // Entries are returned in the order added. OMETiffStack also offers LZW and Jetraw,
            // while BralelorTiff adds only the ZSTD levels.
            case ImageFormat.OMETiffStack:
                builder.Add(CompressionMethod.LZW);
                builder.Add(CompressionMethod.Jetraw);
                builder.Add(CompressionMethod.ZSTD_LOW);
                builder.Add(CompressionMethod.ZSTD_MEDIUM);
                builder.Add(CompressionMethod.ZSTD_HIGH);
                break;
            case ImageFormat.BralelorTiff:
                builder.Add(CompressionMethod.ZSTD_LOW);
                builder.Add(CompressionMethod.ZSTD_MEDIUM);
                builder.Add(CompressionMethod.ZSTD_HIGH);
                break;
        }

        return builder.ToImmutable();
    }
}
