namespace ImageIO.Models;

/// <summary>
/// Compression of written images. Settings files store it by name.
/// </summary>
public enum CompressionMethod
{
    None,
    LZW,
    Jetraw,
    ZSTD_LOW,
    ZSTD_MEDIUM,
    ZSTD_HIGH,
}
