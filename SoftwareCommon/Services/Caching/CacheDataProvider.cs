namespace SoftwareCommon.Services.Caching;

/// <summary>
/// Sizes used when computing cached data sizes.
/// </summary>
public static class CacheDataProvider
{
    public const int BitsPerByte = 8;
}
